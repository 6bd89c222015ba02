/// <summary>
/// Base for protocol records; each subclass writes its own body through Write and carries a fixed
/// kind.
/// </summary>
internal abstract class RecordBase
{
    private readonly RecordKind kind;

    public abstract void Write(
        BigEndianWriter writer);

    public RecordKind Kind => this.kind;

    public RecordBase(RecordKind kind)
    {
        this.kind = kind;
    }
}
