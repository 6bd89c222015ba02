/*
 * Holds one set of SFTP file attributes and converts it to and from a big-endian stream, with a
 * layout picked by protocol version: either 4 and above, or below 4. One constructor takes plain
 * values and DateTimes, another reads them from a BigEndianWriter, and WriteFields writes them
 * back. In both directions the flag word decides which fields follow, and reading and writing walk
 * the fields in the same order, so a change to one side must be made on the other too. Times are
 * kept as Unix seconds plus nanoseconds and turned back into DateTime only when a time property is
 * read.
 */
using System;
using System.Linq;

internal class FileEntry
{
	/// <summary>
	/// Applied only by the value constructor, it clears bits 0x40 and 0x80000000; for example,
	/// 0xFFFFFFFF becomes 0x7FFFFFBF.
	/// </summary>
	private const uint SupportedFlagsMask = 0x7FFFFFBFu;

	private int version;

	private readonly SftpAttributeFlags flags;

	private readonly SftpFileType method;

	private readonly long packedSize;

	private readonly int dosDate;

	private readonly int dosTime;

	private readonly string owner;

	private readonly string group;

	private readonly uint checksum;

	/// <summary>
	/// Each time is split into whole Unix seconds and a nanosecond part, so both halves can be
	/// written as separate wire fields.
	/// </summary>
	private readonly long createdSeconds;

	private readonly int createdNanoseconds;

	private readonly long modifiedSeconds;

	private readonly int modifiedNanoseconds;

	private readonly long accessedSeconds;

	private readonly int accessedNanoseconds;

	/// <summary>
	/// The fields are written in the same order the reading constructor consumes them, and each one
	/// is present only when its flag bit is set.
	/// </summary>
	public void WriteFields(BigEndianWriter writer)
	{
		writer.WriteUInt32((uint)this.flags);
		// The type byte sits directly after the flags, and only from version 4 on.
		if (this.version >= 4)
		{
			writer.WriteByte((byte)this.method);
		}
		if ((this.flags & SftpAttributeFlags.Size) != 0)
		{
			writer.WriteInt64(this.packedSize);
		}
		if ((this.flags & SftpAttributeFlags.Owner) != 0)
		{
			// The Owner flag carries two int32 values below version 4 and two strings from version
			// 4 on.
			if (this.version < 4)
			{
				writer.WriteInt32(this.dosDate);
				writer.WriteInt32(this.dosTime);
			}
			else
			{
				writer.WriteString(this.owner);
				writer.WriteString(this.group);
			}
		}
		if ((this.flags & SftpAttributeFlags.Attributes) != 0)
		{
			writer.WriteUInt32(this.checksum);
		}
		if (this.version >= 4)
		{
			if ((this.flags & SftpAttributeFlags.CreatedTime) != 0)
			{
				// Negative seconds are written as 0, since the field is unsigned; for example, -5
				// becomes 0.
				writer.WriteUInt64((ulong)Math.Max(0L, this.createdSeconds));
				if ((this.flags & SftpAttributeFlags.Nanoseconds) != 0)
				{
					writer.WriteInt32(this.createdNanoseconds);
				}
			}
			if ((this.flags & SftpAttributeFlags.ModifiedTime) != 0)
			{
				writer.WriteUInt64((ulong)Math.Max(0L, this.modifiedSeconds));
				if ((this.flags & SftpAttributeFlags.Nanoseconds) != 0)
				{
					writer.WriteInt32(this.modifiedNanoseconds);
				}
			}
			if ((this.flags & SftpAttributeFlags.AccessedTime) != 0)
			{
				writer.WriteUInt64((ulong)Math.Max(0L, this.accessedSeconds));
				if ((this.flags & SftpAttributeFlags.Nanoseconds) != 0)
				{
					writer.WriteInt32(this.accessedNanoseconds);
				}
			}
			// The version 4 layout ends here, so the two-field layout below is never reached for
			// these versions.
			return;
		}
		if ((this.flags & SftpAttributeFlags.CreatedTime) == 0)
		{
			return;
		}
		// Below version 4, one flag brings out two uint32 fields, created and then accessed, each
		// clamped to 0..4294967295; for example, 5000000000 is written as 4294967295.
		writer.WriteUInt32((uint)Math.Min(4294967295L, Math.Max(0L, this.createdSeconds)));
		writer.WriteUInt32((uint)Math.Min(4294967295L, Math.Max(0L, this.accessedSeconds)));
	}

	public int Version
	{
		get { return this.version; }
	}

	public int BaseSize
	{
		get { return 48; }
	}

	/// <summary>
	/// Fields whose flag is not set are still stored, but WriteFields skips them.
	/// </summary>
	public FileEntry(int version, SftpAttributeFlags flags, long packedSize, int dosDate, int dosTime, string owner, string group, uint checksum, SftpFileType method, DateTime modifiedTime, DateTime createdTime, DateTime accessedTime)
	{
		this.version = version;
		// Any bits outside the mask are dropped before the flags are stored, so they are never
		// written.
		this.flags = (SftpAttributeFlags)((uint)flags & SupportedFlagsMask);
		this.method = method;
		this.packedSize = packedSize;
		this.dosDate = dosDate;
		this.dosTime = dosTime;
		this.owner = owner;
		this.group = group;
		this.checksum = checksum;
		this.createdSeconds = DateTimeUnixConverter.ToUnixSeconds(createdTime);
		this.createdNanoseconds = DateTimeUnixConverter.GetFractionalNanoseconds(createdTime);
		this.modifiedSeconds = DateTimeUnixConverter.ToUnixSeconds(modifiedTime);
		this.modifiedNanoseconds = DateTimeUnixConverter.GetFractionalNanoseconds(modifiedTime);
		this.accessedSeconds = DateTimeUnixConverter.ToUnixSeconds(accessedTime);
		this.accessedNanoseconds = DateTimeUnixConverter.GetFractionalNanoseconds(accessedTime);
	}

	/// <summary>
	/// Reads one attribute block; the reader must be positioned at its flag word and left just past
	/// the block, and fields whose flag is absent keep their default of 0 or null.
	/// </summary>
	public FileEntry(BigEndianWriter reader, int version)
	{
		this.version = version;
		// The flags are kept as read, without the mask the value constructor applies.
		this.flags = (SftpAttributeFlags)reader.ReadUInt32();
		if (this.version >= 4)
		{
			this.method = (SftpFileType)reader.ReadByte();
		}
		if ((this.flags & SftpAttributeFlags.Size) != 0)
		{
			this.packedSize = reader.ReadInt64();
		}
		if ((this.flags & SftpAttributeFlags.Owner) != 0)
		{
			if (this.version < 4)
			{
				this.dosDate = reader.ReadInt32();
				this.dosTime = reader.ReadInt32();
			}
			else
			{
				this.owner = reader.ReadUtf8String();
				this.group = reader.ReadUtf8String();
			}
		}
		if ((this.flags & SftpAttributeFlags.Attributes) != 0)
		{
			this.checksum = reader.ReadUInt32();
		}
		if (this.version >= 4)
		{
			if ((this.flags & SftpAttributeFlags.CreatedTime) != 0)
			{
				// Unsigned 64-bit seconds are capped at long.MaxValue; for example,
				// 0xFFFFFFFFFFFFFFFF is stored as 9223372036854775807.
				this.createdSeconds = (long)Math.Min(reader.ReadUInt64(), 9223372036854775807uL);
				if ((this.flags & SftpAttributeFlags.Nanoseconds) != 0)
				{
					// Nanoseconds above 999999999 are capped there, which keeps the value a
					// fraction of one second.
					this.createdNanoseconds = (int)Math.Min(reader.ReadUInt32(), 999999999u);
				}
			}
			if ((this.flags & SftpAttributeFlags.ModifiedTime) != 0)
			{
				this.modifiedSeconds = (long)Math.Min(reader.ReadUInt64(), 9223372036854775807uL);
				if ((this.flags & SftpAttributeFlags.Nanoseconds) != 0)
				{
					this.modifiedNanoseconds = (int)Math.Min(reader.ReadUInt32(), 999999999u);
				}
			}
			if ((this.flags & SftpAttributeFlags.AccessedTime) != 0)
			{
				this.accessedSeconds = (long)Math.Min(reader.ReadUInt64(), 9223372036854775807uL);
				if ((this.flags & SftpAttributeFlags.Nanoseconds) != 0)
				{
					this.accessedNanoseconds = (int)Math.Min(reader.ReadUInt32(), 999999999u);
				}
			}
			// A single string is consumed and discarded here, so the stream stays aligned for
			// whatever follows.
			if ((this.flags & SftpAttributeFlags.Extra) != 0)
			{
				reader.SkipString();
			}
			return;
		}
		if ((this.flags & SftpAttributeFlags.CreatedTime) == 0)
		{
			return;
		}
		// These two uint32 values always fit in a long, so no clamping is needed when reading
		// them.
		this.createdSeconds = reader.ReadUInt32();
		this.accessedSeconds = reader.ReadUInt32();
	}

	public SftpAttributeFlags Flags
	{
		get { return this.flags; }
	}

	public SftpFileType Method
	{
		get { return this.method; }
	}

	public long PackedSize
	{
		get { return this.packedSize; }
	}

	public int DosDate
	{
		get { return this.dosDate; }
	}

	public int DosTime
	{
		get { return this.dosTime; }
	}

	public uint Checksum
	{
		get { return this.checksum; }
	}

	public DateTime ModifiedTime
	{
		get { return DateTimeUnixConverter.FromUnixSeconds(this.modifiedSeconds, this.modifiedNanoseconds); }
	}

	public DateTime CreatedTime
	{
		get { return DateTimeUnixConverter.FromUnixSeconds(this.createdSeconds, this.createdNanoseconds); }
	}

	public DateTime AccessedTime
	{
		get { return DateTimeUnixConverter.FromUnixSeconds(this.accessedSeconds, this.accessedNanoseconds); }
	}
}
