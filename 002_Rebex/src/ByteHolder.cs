/// <summary>
/// Keeps a one-byte buffer built from Value once at construction, so later Value changes leave
/// Buffer's contents as they were.
/// </summary>
internal class ByteHolder
{
	public ByteHolder()
	{
		this.Value = 1;
		this.buffer = (DataBuffer<byte>)new byte[] { Value };
	}

	public static readonly ByteHolder Default = new ByteHolder();

	public byte Value { get => this.value; set => this.value = value; }

	public DataBuffer<byte> Buffer
	{
		get => this.buffer;
	}

	private readonly DataBuffer<byte> buffer;
	private byte value;
}
