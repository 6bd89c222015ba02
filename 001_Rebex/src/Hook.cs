using System.Threading.Tasks;

/// <summary>
/// A node that takes items of type <typeparamref name="T"/>, each with the call options of the
/// request it belongs to. Offer tells whether the node takes the item (its filter), without
/// queueing it; SendAsync and Post queue it.
/// </summary>
internal interface Hook<in T> : IDataFlowNode
{
	Task SendAsync(T item, CallOptions options);

	void Post(T item, CallOptions options);

	bool Offer(T item, CallOptions options);
}
