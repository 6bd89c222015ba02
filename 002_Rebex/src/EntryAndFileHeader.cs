/*
 * Encodes and decodes directory entries and their attribute blocks for a versioned packet layout,
 * where version 4 and above change which fields appear and how wide they are. An Entry holds a
 * name, a second long name for versions below 4, and a FileHeader; its Write emits these in order
 * and hands the attribute block to FileHeader.WriteTo. A FileHeader is built either from values,
 * with each DateTime turned into Unix seconds plus nanoseconds, or by reading from a PacketWriter
 * in the same order WriteTo emits. Each optional field is present only when its bit is set in the
 * leading flags word, so reading and writing must stay in step field for field, or every later
 * field in the packet is misread.
 */
using System;

internal class Entry
{
    /// <summary>
    /// Writes the name, then the long name below version 4, then either the header's attribute
    /// block or a placeholder block.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteString(name);

        if (version < 4)
        {
            writer.WriteString(longName);
        }

        if (header != null)
        {
            header.WriteTo(writer);
            return;
        }

        // With no header, a zero flags word stands for an attribute block with no optional fields;
        // from version 4 FileHeader always reads a type byte after the flags, so one is written
        // here with the fixed value 5.
        writer.WriteUInt32(0u);
        if (version >= 4)
        {
            writer.WriteByte(5);
        }
    }

    /// <summary>
    /// Gets the estimated size of the entry.
    /// </summary>
    public int Size
    {
        get
        {
            // Sums string character counts and the header's constant 48, so the result is an
            // estimate rather than the exact number of bytes written.
            int size = name.Length + header.FixedSize;
            if (version < 4)
            {
                size += longName.Length;
            }
            return size;
        }
    }

    public Entry(string name, string longName, FileHeader header)
    {
        // The version comes from the header, so Write and the header's WriteTo agree on the
        // layout.
        this.version = header.Version;
        this.name = name;
        this.longName = longName;
        this.header = header;
    }

    public Entry(int version, string name)
    {
        this.version = version;
        this.name = name;
        // The name doubles as the long name; the header stays null, so Write emits the placeholder
        // block.
        this.longName = name;
    }

    /// <summary>
    /// Reads in the same order Write emits; from version 4 the long name is absent from the stream
    /// and stays null.
    /// </summary>
    public Entry(PacketWriter reader, int version)
    {
        this.version = version;
        this.name = reader.ReadString();
        if (version < 4)
        {
            this.longName = reader.ReadString();
        }
        this.header = new FileHeader(reader, version);
    }


    #region Private Members

    private readonly int version;
    private readonly string name;
    private readonly string longName;
    private readonly FileHeader header;

    #endregion
}

internal class FileHeader
{
    /// <summary>
    /// The flags word goes first because the reader uses it to decide which fields follow; after it
    /// come the type byte (version 4 and above), size, ownership, permissions and times, each only
    /// when its bit is set.
    /// </summary>
    public void WriteTo(PacketWriter writer)
    {
        writer.WriteUInt32((uint)flags);

        if (version >= 4)
        {
            writer.WriteByte((byte)kind);
        }

        if ((flags & FieldFlags.HasSize) != 0)
            writer.WriteInt64(size);

        if ((flags & FieldFlags.HasOwner) != 0)
        {
            // Below version 4 ownership is two numeric ids; from version 4 it is two strings.
            if (version < 4)
            {
                writer.WriteInt32(userId);
                writer.WriteInt32(groupId);
            }
            else
            {
                writer.WriteString(owner);
                writer.WriteString(group);
            }
        }

        if ((flags & FieldFlags.HasPermissions) != 0)
            writer.WriteUInt32(permissions);

        // Below version 4 the HasAccessTime bit covers both the access and modify times as 32-bit
        // seconds; no create time and no nanoseconds are written.
        if (version < 4)
        {
            if ((flags & FieldFlags.HasAccessTime) == 0)
                return;

            // Clamps to the UInt32 range before the cast, so -5 is written as 0 and 5000000000 as
            // 4294967295 instead of wrapping.
            writer.WriteUInt32((uint)Math.Min(4294967295L, Math.Max(0L, accessTime)));
            writer.WriteUInt32((uint)Math.Min(4294967295L, Math.Max(0L, modifyTime)));
            return;
        }

        if ((flags & FieldFlags.HasAccessTime) != 0)
        {
            // Negative seconds are clamped before the unsigned cast, so -10 is written as 0.
            writer.WriteUInt64((ulong)Math.Max(0L, accessTime));
            // Nanoseconds follow each time only when HasSubseconds is set, and the reader expects
            // them at exactly this spot.
            if ((flags & FieldFlags.HasSubseconds) != 0)
                writer.WriteInt32(accessNanoseconds);
        }

        if ((flags & FieldFlags.HasCreateTime) != 0)
        {
            writer.WriteUInt64((ulong)Math.Max(0L, createTime));
            if ((flags & FieldFlags.HasSubseconds) != 0)
                writer.WriteInt32(createNanoseconds);
        }

        if ((flags & FieldFlags.HasModifyTime) == 0)
            return;

        writer.WriteUInt64((ulong)Math.Max(0L, modifyTime));
        if ((flags & FieldFlags.HasSubseconds) != 0)
            writer.WriteInt32(modifyNanoseconds);
    }

    /// <summary>
    /// Gets the protocol version the header is encoded for.
    /// </summary>
    public int Version
    {
        get { return version; }
    }

    /// <summary>
    /// Constant used by Entry.Size; it does not vary with the flags or with which fields are
    /// written.
    /// </summary>
    public int FixedSize
    {
        get { return 48; }
    }

    public FieldFlags Flags
    {
        get { return flags; }
    }

    public FileTimeKind Method
    {
        get { return kind; }
    }

    public long CompressedSize
    {
        get { return size; }
    }

    /// <summary>
    /// DiskStart and InternalAttributes return the numeric user and group ids, which reading fills
    /// only below version 4.
    /// </summary>
    public int DiskStart
    {
        get { return userId; }
    }

    public int InternalAttributes
    {
        get { return groupId; }
    }

    public uint Checksum
    {
        // Returns the permissions value.
        get { return permissions; }
    }

    public DateTime PrimaryTime
    {
        // Combines seconds with nanoseconds; reading below version 4 fills neither the create time
        // nor any nanoseconds, so those stay 0.
        get { return UnixTime.FromUnixSeconds(createTime, createNanoseconds); }
    }

    public DateTime SecondaryTime
    {
        get { return UnixTime.FromUnixSeconds(accessTime, accessNanoseconds); }
    }

    public DateTime TertiaryTime
    {
        get { return UnixTime.FromUnixSeconds(modifyTime, modifyNanoseconds); }
    }

    public FileHeader(int version, FieldFlags flags, long size, int userId, int groupId, string owner, string group, uint permissions, FileTimeKind kind, DateTime created, DateTime accessed, DateTime modified)
    {
        this.version = version;
        // Clears HasExtended and HasAcl, so the flags WriteTo emits never announce data it does
        // not write.
        this.flags = flags & ~(FieldFlags.HasExtended | FieldFlags.HasAcl);
        this.kind = kind;
        this.size = size;
        this.owner = owner;
        this.group = group;
        this.userId = userId;
        this.groupId = groupId;
        this.permissions = permissions;
        this.createTime = UnixTime.ToUnixSeconds(created);
        this.createNanoseconds = UnixTime.GetNanoseconds(created);
        this.accessTime = UnixTime.ToUnixSeconds(accessed);
        this.accessNanoseconds = UnixTime.GetNanoseconds(accessed);
        this.modifyTime = UnixTime.ToUnixSeconds(modified);
        this.modifyNanoseconds = UnixTime.GetNanoseconds(modified);
    }

    /// <summary>
    /// Reads in the order WriteTo writes; a field whose flag is clear keeps its default of 0 or
    /// null.
    /// </summary>
    public FileHeader(PacketWriter reader, int version)
    {
        this.version = version;
        this.flags = (FieldFlags)reader.ReadUInt32();

        if (this.version >= 4)
        {
            this.kind = (FileTimeKind)reader.ReadByte();
        }

        if ((flags & FieldFlags.HasSize) != 0)
            this.size = reader.ReadInt64();

        if ((flags & FieldFlags.HasOwner) != 0)
        {
            if (this.version < 4)
            {
                this.userId = reader.ReadInt32();
                this.groupId = reader.ReadInt32();
            }
            else
            {
                this.owner = reader.ReadUtf8String();
                this.group = reader.ReadUtf8String();
            }
        }

        if ((flags & FieldFlags.HasPermissions) != 0)
            this.permissions = reader.ReadUInt32();

        if (this.version < 4)
        {
            if ((flags & FieldFlags.HasAccessTime) == 0)
                return;

            // Below version 4 these are unsigned 32-bit values, so they always fit in a long.
            this.accessTime = reader.ReadUInt32();
            this.modifyTime = reader.ReadUInt32();
            return;
        }

        if ((flags & FieldFlags.HasAccessTime) != 0)
        {
            // Values above long.MaxValue are clamped so the cast cannot produce a negative time.
            this.accessTime = (long)Math.Min(reader.ReadUInt64(), (ulong)long.MaxValue);
            if ((flags & FieldFlags.HasSubseconds) != 0)
                this.accessNanoseconds = (int)Math.Min(reader.ReadUInt32(), 999999999u);
        }

        if ((flags & FieldFlags.HasCreateTime) != 0)
        {
            this.createTime = (long)Math.Min(reader.ReadUInt64(), (ulong)long.MaxValue);
            if ((flags & FieldFlags.HasSubseconds) != 0)
                this.createNanoseconds = (int)Math.Min(reader.ReadUInt32(), 999999999u);
        }

        if ((flags & FieldFlags.HasModifyTime) != 0)
        {
            this.modifyTime = (long)Math.Min(reader.ReadUInt64(), (ulong)long.MaxValue);
            if ((flags & FieldFlags.HasSubseconds) != 0)
                this.modifyNanoseconds = (int)Math.Min(reader.ReadUInt32(), 999999999u);
        }

        // Extended attributes are read past and discarded, which leaves the reader at the end of
        // the block.
        if ((flags & FieldFlags.HasExtended) != 0)
            reader.SkipExtendedAttributes();
    }


    #region Private Members

    private int version;
    private readonly FieldFlags flags;
    private readonly FileTimeKind kind;
    private readonly long size;
    private readonly int userId;
    private readonly int groupId;
    private readonly string owner;
    private readonly string group;
    private readonly uint permissions;
    /// <summary>
    /// Times are stored as Unix seconds with separate nanosecond parts.
    /// </summary>
    private readonly long accessTime;
    private readonly int accessNanoseconds;
    private readonly long createTime;
    private readonly int createNanoseconds;
    private readonly long modifyTime;
    private readonly int modifyNanoseconds;

    #endregion
}
