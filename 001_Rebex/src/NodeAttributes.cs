using System.IO;

/// <summary>
/// The file attributes of a node (ReadOnly, Hidden, ...).
/// </summary>
internal class NodeAttributes
{
    public NodeAttributes(FileAttributes fileAttributes)
    {
        FileAttributes = fileAttributes;
    }

    public FileAttributes FileAttributes { get; private set; }

    /// <summary>
    /// True whenever ReadOnly is set, whatever other flags are present.
    /// </summary>
    public bool IsReadOnly => (FileAttributes & FileAttributes.ReadOnly) != 0;

    /// <summary>
    /// Equality and hash follow the flags alone, so instances with the same flags work as the same
    /// key.
    /// </summary>
    public override bool Equals(object obj) => obj is NodeAttributes other && other.FileAttributes == FileAttributes;

    public override int GetHashCode() => FileAttributes.GetHashCode();

    public override string ToString() => FileAttributes.ToString();
}
