/// <summary>
/// A node that takes items of type <typeparamref name="T"/>: the name the data flow's builders
/// give the node a source is linked to (see <see cref="ITargetNode{T}"/>).
/// </summary>
internal interface Hook<in T> : ITargetNode<T>
{
}
