/// <summary>
/// The sequence number of the next record of one direction, which the record nonce is built from
/// (RFC 8446 section 5.3).
/// </summary>
internal interface IRecordCounterSplit
{
	ulong Current { get; }
}
