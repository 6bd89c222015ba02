/// <summary>
/// A Status record holding a code and some text; Write emits the code as an int32, then the text,
/// then a constant int32 zero.
/// </summary>
internal class TaggedStringRecord : RecordBase
{
	private readonly SftpStatusCode tag;

	private readonly string text;

	public override void Write(BigEndianWriter writer)
	{
		writer.WriteInt32((int)this.tag);
		writer.WriteString(this.text);
		writer.WriteInt32(0);
	}

	public SftpStatusCode Tag
	{
		get { return this.tag; }
	}

	public string Text
	{
		get { return this.text; }
	}

	public TaggedStringRecord(SftpStatusCode tag, string text) : base(SftpPacketType.Status)
	{
		this.tag = tag;
		this.text = text;
	}
}
