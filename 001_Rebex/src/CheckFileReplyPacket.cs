/// <summary>
/// Extended reply to a check-file request: the hash algorithm name followed by the hash bytes.
/// </summary>
internal class CheckFileReplyPacket : RecordBase
{
	private readonly string name;
	private readonly byte[] data;

	public CheckFileReplyPacket(string name, byte[] data) : base(SftpPacketType.ExtendedReply)
	{
		this.name = name;
		this.data = data;
	}

	public override void Write(BigEndianWriter writer)
	{
		writer.WriteString(this.name);
		writer.WriteBinary(this.data);
	}
}
