/// <summary>
/// The read side's record counter: Current numbers the next record received, Increment moves past
/// it.
/// </summary>
internal abstract class RecordCounter
{
	public abstract ulong Current { get; }

	public abstract void Increment();
}
