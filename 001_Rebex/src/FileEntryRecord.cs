/// <summary>
/// Wraps a FileEntry as an Attrs record, either given or read from the stream; Write just calls the
/// entry's WriteFields.
/// </summary>
internal class FileEntryRecord : RecordBase
{
	private readonly FileEntry entry;

	public override void Write(BigEndianWriter writer)
	{
		this.entry.WriteFields(writer);
	}

	public FileEntryRecord(FileEntry entry) : base(SftpPacketType.Attrs)
	{
		this.entry = entry;
	}

	public FileEntryRecord(BigEndianWriter reader, int version) : base(SftpPacketType.Attrs)
	{
		this.entry = new FileEntry(reader, version);
	}
}
