/// <summary>
/// Makes the big-endian readers the TLS extension and message parsers read their bytes with.
/// </summary>
internal class ReaderFactory
{
	private static readonly ReaderFactory instance = new ReaderFactory();

	public static ReaderFactory Instance => instance;

	public static ReaderFactory Default => instance;

	/// <summary>A reader over the segment's bytes, positioned at its start.</summary>
	public BigEndianReader Create(Segment<byte> data) => new BigEndianReader(data);

	public BigEndianReader CreateReader(Segment<byte> data) => Create(data);
}
