/// <summary>
/// A node that takes <typeparamref name="TIn"/> items and passes the <typeparamref name="TOut"/>
/// items it makes of them to the nodes linked to it.
/// </summary>
internal interface DataFlowBlock<in TIn, out TOut> : Hook<TIn>
{
	void LinkTo(Hook<TOut> target);

	void Link(Hook<TOut> target) => LinkTo(target);
}
