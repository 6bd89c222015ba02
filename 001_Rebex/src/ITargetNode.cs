using System.Threading.Tasks;

/// <summary>
/// A node that takes items of type <typeparamref name="T"/>, each with the call options of the
/// request it belongs to. Offer (and Accepts) tells whether the node takes the item (its filter),
/// without queueing it; SendAsync and Post queue it. The nodes of this data flow start with their
/// first item, so Start has nothing to do.
/// </summary>
internal interface ITargetNode<in T> : IDataFlowNode
{
	Task SendAsync(T item, CallOptions options);

	void Post(T item, CallOptions options);

	bool Offer(T item, CallOptions options);

	void Start()
	{
	}

	bool Accepts(T item, CallOptions options) => Offer(item, options);

	bool TryReceive(T item, CallOptions options) => Offer(item, options);

	Task ProcessAsync(T item, CallOptions options) => SendAsync(item, options);
}
