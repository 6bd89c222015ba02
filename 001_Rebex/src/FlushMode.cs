/// <summary>
/// How much of the input fed so far an engine must turn into output.
/// </summary>
internal enum FlushMode
{
	None = 0,
	Sync = 1,
	Block = 2,
	FullFlush = 3,
	Finish = 4,
}
