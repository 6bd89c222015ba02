/// <summary>
/// The write side's record counter: Current numbers the next record sent, Increment moves past it.
/// </summary>
internal interface IWriteRecordCounter : IRecordCounterSplit
{
	void Increment();
}
