/// <summary>
/// A compression or decompression engine: input is fed while <see cref="State"/> is NewInput and
/// output is read while it is Error2 (more output), until it reaches FinishPending.
/// </summary>
internal interface ICompressor
{
	CompressorState State { get; }

	void SetInput(byte[] buffer, int offset, int count, FlushMode flush);

	int Process(byte[] buffer, int offset, int count);

	int Finish();
}
