/// <summary>
/// A node the TLS channel sends its items to; the channel starts it before the first item.
/// </summary>
internal interface ITargetNode<in T> : Hook<T>
{
	void Start();

	bool Accepts(T item, CallOptions options) => Offer(item, options);
}
