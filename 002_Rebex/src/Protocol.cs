/*
 * Defines the records exchanged by the file transfer protocol. Each one carries its PacketType in
 * the base class and writes its own body through Write. The version record holds a protocol
 * version and a list of extension strings, the blob record a name and raw bytes, the status record
 * a code and text, the name record a counted list of Entry objects, and the attributes record a
 * single FileHeader. Constructors that read from a PacketWriter take the protocol version as an
 * argument because entry and header layouts depend on it.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Defines a record sent over the file transfer protocol.
/// </summary>
internal abstract class Record
{
    /// <summary>
    /// write the content of the record to the stream.
    /// </summary>
    public abstract void Write(PacketWriter writer);

    /// <summary>
    /// Gets the type of the record.
    /// </summary>
    public PacketType Kind
    {
        get { return kind; }
    }

    /// <summary>
    /// Each subclass sets the type through its base call, and it cannot change after that.
    /// </summary>
    public Record(PacketType kind)
    {
        this.kind = kind;
    }


    #region Private Members

    private readonly PacketType kind;

    #endregion
}

internal class ExtensionsRecord : Record
{
    /// <summary>
    /// Writes the version, then every extension string in array order; the constructor has already
    /// required an even count.
    /// </summary>
    public override void Write(PacketWriter writer)
    {
        writer.WriteInt32(version);

        for (int i = 0; i < extensions.Length; i++)
        {
            string item = extensions[i];
            // A null element is written as an empty string, so every slot still produces one
            // string.
            if (item == null)
                writer.WriteString("");
            else
                writer.WriteString(item);
        }
    }

    /// <summary>
    /// Gets the protocol version.
    /// </summary>
    public int Version
    {
        get { return version; }
    }

    public ExtensionsRecord(int version, string[] extensions)
        : base(PacketType.Version)
    {
        this.version = version;
        // An odd count is rejected; for example, three strings throw ArgumentException.
        if (extensions.Length % 2 != 0)
            throw new ArgumentException("Invalid extensions", "extensions");
        this.extensions = extensions;
    }

    public ExtensionsRecord(PacketWriter reader)
        : base(PacketType.Version)
    {
        // Only the version is read from the stream.
        this.version = reader.ReadInt32();
    }


    #region Private Members

    private readonly int version;
    private readonly string[] extensions;

    #endregion
}

internal class BlobRecord : Record
{
    public BlobRecord(string name, byte[] data)
        : base(PacketType.ExtendedReply)
    {
        this.name = name;
        this.data = data;
    }

    public override void Write(PacketWriter writer)
    {
        writer.WriteString(name);
        writer.WriteBinary(data);
    }


    #region Private Members

    private readonly string name;
    private readonly byte[] data;

    #endregion
}

internal class TypedStringRecord : Record
{
    public override void Write(PacketWriter writer)
    {
        // Writes the status code, the text, then a constant int32 of 0.
        writer.WriteInt32((int)category);
        writer.WriteString(text);
        writer.WriteInt32(0);
    }

    /// <summary>
    /// Gets the status code of the record.
    /// </summary>
    public StatusCode2 Category
    {
        get { return category; }
    }

    /// <summary>
    /// Gets the message text.
    /// </summary>
    public string Text
    {
        get { return text; }
    }

    public TypedStringRecord(StatusCode2 category, string text)
        : base(PacketType.Status)
    {
        this.category = category;
        this.text = text;
    }


    #region Private Members

    private readonly StatusCode2 category;
    private readonly string text;

    #endregion
}

internal class EntryListRecord : Record
{
    public override void Write(PacketWriter writer)
    {
        // The count comes first so the reader knows how many entry blocks follow; each entry then
        // writes itself using its own version.
        writer.WriteInt32(entries.Count);

        for (int i = 0; i < entries.Count; i++)
        {
            entries[i].Write(writer);
        }
    }

    public EntryListRecord(List<Entry> entries)
        : base(PacketType.Name)
    {
        this.entries = entries;
    }

    public EntryListRecord(Entry entry)
        : base(PacketType.Name)
    {
        this.entries = new List<Entry>(1);
        this.entries.Add(entry);
    }

    public EntryListRecord(PacketWriter reader, int version)
        : base(PacketType.Name)
    {
        // A negative count is rejected before any entry is read; a count of 0 yields an empty
        // list.
        int count = reader.ReadInt32();
        if (count < 0)
            throw new ArgumentOutOfRangeException("reader", "Invalid entry count");
        this.entries = new List<Entry>();

        for (int i = 0; i < count; i++)
        {
            // Each entry consumes its bytes from the shared reader, so entries must be read in
            // sequence with the same version.
            Entry entry = new Entry(reader, version);
            this.entries.Add(entry);
        }
    }


    #region Private Members

    private readonly List<Entry> entries;

    #endregion
}

internal class InfoRecord : Record
{
    public override void Write(PacketWriter writer)
    {
        // The body is the header block alone, with no name before it.
        header.WriteTo(writer);
    }

    public InfoRecord(FileHeader header)
        : base(PacketType.Attrs)
    {
        this.header = header;
    }

    public InfoRecord(PacketWriter reader, int version)
        : base(PacketType.Attrs)
    {
        this.header = new FileHeader(reader, version);
    }


    #region Private Members

    private readonly FileHeader header;

    #endregion
}
