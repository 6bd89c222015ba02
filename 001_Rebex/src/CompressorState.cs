/// <summary>
/// State of a compression or decompression engine (<see cref="ICompressor"/>).
/// </summary>
internal enum CompressorState
{
	/// <summary>The engine waits for input (SetInput).</summary>
	NewInput = 0,
	/// <summary>The engine holds output to be read (Process); the messages call it MoreOutput.</summary>
	Error2 = 1,
	/// <summary>The data has ended and all output has been read; the messages call it Finish.</summary>
	FinishPending = 2,
}
