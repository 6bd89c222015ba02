/// <summary>
/// Base for records: the packet kind is fixed at construction, and each subclass supplies the body
/// of Write.
/// </summary>
internal abstract class RecordBase
{
    private readonly SftpPacketType kind;

    public abstract void Write(
        BigEndianWriter writer);

    public SftpPacketType Kind => this.kind;

    public RecordBase(SftpPacketType kind)
    {
        this.kind = kind;
    }
}
