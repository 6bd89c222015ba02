/// <summary>
/// Base for <see cref="IInstanceFactory"/>.
/// </summary>
internal abstract class TypedBase : IInstanceFactory
{
    /// <inheritdoc />
    public virtual T Create<T>() where T : class
    {
        // Returns this instance only when it already is a T; for any other T the result is null,
        // not a new object.
        return this as T;
    }
}
