/*
 * Models one entry's local file header: it is either read from the archive stream and checked
 * against the central entry it wraps, or initialized from that entry. Setters then edit it and
 * mark it dirty, and it is finally rewritten in place or at a new offset. The offsets below derive
 * from headerOffset or StartOffset plus storedHeaderLength or HeaderLength, compressedSize and the
 * descriptor length. Keeping storedHeaderLength equal to HeaderLength is what lets a header be
 * rewritten without shifting the data behind it, and several paths throw InternalError when that
 * equality breaks.
 */
using System;
using System.IO;
using System.Text;
using Rebex.IO.Compression;

internal class ZipEntry2 : IZipEntry
{
	public long CompressedSizeWithDescriptor
	{
		get
		{
			return this.compressedSize + this.dataDescriptor.DescriptorLength;
		}
	}

	public long LocalHeaderOffset
	{
		get
		{
			return this.headerOffset;
		}
	}

	public uint StoredHeaderLength
	{
		get
		{
			return this.storedHeaderLength;
		}
	}

	/// <summary>
	/// Sum of the header as it sits on disk, the compressed data and any trailing descriptor, e.g.
	/// 46 + 1000 + 16 = 1062 bytes.
	/// </summary>
	public long StoredRecordLength
	{
		get
		{
			return this.storedHeaderLength + this.compressedSize + this.dataDescriptor.DescriptorLength;
		}
	}

	/// <summary>
	/// The fixed 30-byte part plus the current name and extra-field lengths; unlike
	/// storedHeaderLength, it changes as soon as either length is edited.
	/// </summary>
	public uint HeaderLength
	{
		get
		{
			return 30u + this.fileNameLength + this.extraFieldLength;
		}
	}

	public long TotalEntryLength
	{
		get
		{
			return this.HeaderLength + this.compressedSize + this.dataDescriptor.DescriptorLength;
		}
	}

	public long HeaderEndOffset
	{
		get
		{
			return this.headerOffset + this.storedHeaderLength;
		}
	}

	public long DataEndOffset
	{
		get
		{
			return this.headerOffset + this.storedHeaderLength + this.compressedSize;
		}
	}

	public long RecordEndOffset
	{
		get
		{
			return this.headerOffset + this.storedHeaderLength + this.compressedSize + this.dataDescriptor.DescriptorLength;
		}
	}

	/// <summary>
	/// These use StartOffset and the current HeaderLength rather than headerOffset and
	/// storedHeaderLength, giving positions as if the header were written at StartOffset.
	/// </summary>
	public long DataStartOffset
	{
		get
		{
			return this.StartOffset + this.HeaderLength;
		}
	}

	public long ContentStartOffset
	{
		get
		{
			return this.StartOffset + this.HeaderLength;
		}
	}

	public long EntryEndOffset
	{
		get
		{
			return this.StartOffset + this.HeaderLength + this.compressedSize + this.dataDescriptor.DescriptorLength;
		}
	}

	/// <summary>
	/// True once the header sits somewhere other than StartOffset or its on-disk size no longer
	/// matches the computed one; only then does ApplyPendingChanges strip the descriptor flag and
	/// padding.
	/// </summary>
	public bool HasNonStandardHeader
	{
		get
		{
			return this.headerOffset != this.StartOffset || this.storedHeaderLength != this.HeaderLength;
		}
	}

	public bool IsDirty
	{
		get
		{
			return this.isDirty;
		}
	}

	private bool HasZip64Field
	{
		get
		{
			return this.extraFields != null && this.extraFields.Zip64 != null;
		}
	}

	/// <summary>
	/// Returns uint.MaxValue in place of the 32-bit value whenever the Zip64 field carries the real
	/// size; otherwise the long is truncated to 32 bits.
	/// </summary>
	private uint CompressedSizeField
	{
		get
		{
			if (this.HasZip64Field && this.extraFields.Zip64.CompressedSize.HasValue)
			{
				return uint.MaxValue;
			}
			return (uint)this.compressedSize;
		}
	}

	private uint UncompressedSizeField
	{
		get
		{
			if (this.HasZip64Field && this.extraFields.Zip64.UncompressedSize.HasValue)
			{
				return uint.MaxValue;
			}
			return (uint)this.uncompressedSize;
		}
	}

	public ushort FileNameLengthValue
	{
		get
		{
			return this.fileNameLength;
		}
	}

	public EntryFlags Flags
	{
		get
		{
			return this.flags;
		}
	}

	public Encoding TextEncoding
	{
		get
		{
			return this.entry.NameEncoding;
		}
	}

	public void SetFileNameBytes(byte[] nameBytes, ushort nameLength)
	{
		// An existing entry keeps its name unless the byte length is unchanged, so the header length
		// cannot shift.
		if (this.entry.Exists && nameLength != this.fileNameLength)
		{
			return;
		}
		this.fileName = nameBytes;
		this.fileNameLength = nameLength;
		this.isDirty = true;
	}

	/// <summary>
	/// Restores the name from the entry when its length changed, then reports whether the header
	/// must be rewritten.
	/// </summary>
	public bool ApplyPendingChanges()
	{
		if (this.fileNameLength != this.entry.NameLength)
		{
			this.fileName = this.entry.NameBytes;
			this.fileNameLength = this.entry.NameLength;
			this.isDirty = true;
		}
		if (!this.HasNonStandardHeader)
		{
			return this.isDirty;
		}
		// Zip20-encrypted entries keep the descriptor flag. For the others, the flag is cleared
		// and an empty descriptor of length 0 replaces the old one, so RecordEndOffset shrinks.
		if ((this.flags & EntryFlags.DataDescriptor) != 0 && this.entry.EncryptionMethod != EncryptionAlgorithm.Zip20)
		{
			this.flags &= ~EntryFlags.DataDescriptor;
			this.dataDescriptor = new DataDescriptor();
			this.isDirty = true;
		}
		// Dropping the padding shortens extraFieldLength by the padding's length, which keeps it
		// equal to the set's TotalLength as WriteHeader demands.
		if (this.extraFields.Padding != null)
		{
			this.extraFieldLength -= this.extraFields.Padding.length;
			this.extraFields.RemovePaddingField();
			this.isDirty = true;
		}
		return this.isDirty;
	}

	public void SetLastWriteTime(DateTime lastWriteTime, uint dosTime)
	{
		// The NTFS time is only updated when that field already holds a modified time; the DOS
		// time is always replaced.
		if (this.extraFields.Ntfs != null && this.extraFields.Ntfs.HasModifiedTime)
		{
			this.extraFields.Ntfs.LastModifiedTime = new DateTime?(lastWriteTime);
		}
		this.dosTime = dosTime;
		this.isDirty = true;
	}

	public void SetExtendedLastWriteTime(DateTime? lastWriteTime)
	{
		if (this.extraFields.Ntfs == null)
		{
			return;
		}
		if (!this.extraFields.Ntfs.HasAccessTime)
		{
			return;
		}
		this.extraFields.Ntfs.LastAccessTime = lastWriteTime;
		this.isDirty = true;
	}

	public void SetExtendedCreationTime(DateTime? creationTime)
	{
		if (this.extraFields.Ntfs == null)
		{
			return;
		}
		if (!this.extraFields.Ntfs.HasCreateTime)
		{
			return;
		}
		this.extraFields.Ntfs.CreationTime = creationTime;
		this.isDirty = true;
	}

	/// <summary>
	/// The header position is absolute: archive start plus the entry's recorded offset. StartOffset
	/// begins equal to it and callers may change it.
	/// </summary>
	public ZipEntry2(ZipEntry entry)
	{
		this.entry = entry;
		this.headerOffset = entry.Archive.Info.ArchiveStart + entry.LocalHeaderOffset;
		this.StartOffset = this.headerOffset;
	}

	public void DetachEntry()
	{
		this.entry = null;
	}

	/// <summary>
	/// Parses the local header at headerOffset, rejecting any read that would pass limit, and fails
	/// if its CRC or compressed size disagrees with the central entry.
	/// </summary>
	public void ReadLocalHeader(long limit)
	{
		LittleEndianStream stream = this.entry.Archive.ArchiveStream;
		// Saved so the finally block returns the stream to where the caller had it, also after a
		// ZipException.
		long position = stream.Position;
		try
		{
			stream.Seek(this.headerOffset, SeekOrigin.Begin);
			if (stream.Position + 30L > limit)
			{
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Local file header refers beyond the valid position range.", ArchiveProblemType.CorruptedArchive));
			}
			// The header must begin with the same constant that WriteHeader writes first.
			if (67324752u != stream.ReadUInt32())
			{
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Offset to a local file header refers to an invalid position.", ArchiveProblemType.CorruptedArchive));
			}
			this.version = (ZipVersion)stream.ReadUInt16();
			this.flags = (EntryFlags)stream.ReadUInt16();
			this.compressionMethod = (CompressionMethod)stream.ReadUInt16();
			this.dosTime = stream.ReadUInt32();
			this.crc32 = stream.ReadUInt32();
			this.compressedSize = stream.ReadUInt32();
			this.uncompressedSize = stream.ReadUInt32();
			this.fileNameLength = stream.ReadUInt16();
			this.extraFieldLength = stream.ReadUInt16();
			if (stream.Position + this.fileNameLength > limit)
			{
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("File name length refers beyond the local file header.", ArchiveProblemType.CorruptedArchive));
			}
			this.fileName = new byte[this.fileNameLength];
			stream.ReadExactly(this.fileName, 0, this.fileNameLength);
			if (stream.Position + this.extraFieldLength > limit)
			{
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Extra field length refers beyond the local file header.", ArchiveProblemType.CorruptedArchive));
			}
			this.extraFields = new ExtraFieldSet(this, stream, this.extraFieldLength);
			if ((this.flags & EntryFlags.DataDescriptor) != 0)
			{
				// The descriptor lies after the data, so it is found by skipping the central
				// entry's compressed size. Its values then override the header fields, which
				// WriteHeader leaves zero when this flag is set.
				this.dataDescriptor = new DataDescriptor(stream, this.extraFields.Zip64 != null, this.entry.CompressedSize, limit);
				this.crc32 = this.dataDescriptor.Crc32Value;
				this.compressedSize = this.dataDescriptor.CompressedSizeValue;
				this.uncompressedSize = this.dataDescriptor.UncompressedSizeValue;
			}
			else
			{
				this.dataDescriptor = new DataDescriptor();
				// Without a descriptor, 64-bit sizes from the Zip64 field replace the 32-bit
				// header values where present.
				if (this.extraFields.Zip64 != null)
				{
					long? zip64CompressedSize = this.extraFields.Zip64.CompressedSize;
					if (zip64CompressedSize != null)
					{
						this.compressedSize = this.extraFields.Zip64.CompressedSize.Value;
					}
					long? zip64UncompressedSize = this.extraFields.Zip64.UncompressedSize;
					if (zip64UncompressedSize != null)
					{
						this.uncompressedSize = this.extraFields.Zip64.UncompressedSize.Value;
					}
				}
			}
			if (this.crc32 != this.entry.Crc32)
			{
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("CRC32 differs between the local and central headers.", ArchiveProblemType.CorruptedArchive));
			}
			if (this.compressedSize != this.entry.CompressedSize)
			{
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Compressed length differs between local and central headers.", ArchiveProblemType.CorruptedArchive));
			}
			// Set last, so a failed read leaves storedHeaderLength at its earlier value.
			this.storedHeaderLength = this.HeaderLength;
		}
		finally
		{
			stream.Seek(position, SeekOrigin.Begin);
		}
	}

	/// <summary>
	/// Builds a fresh header from the entry; the nonzero check stops it from overwriting one
	/// already read or initialized.
	/// </summary>
	public void InitializeHeader(bool useZip64)
	{
		if (this.storedHeaderLength != 0u)
		{
			throw new ZipException("Cannot perform operation. Header is already filled.", ArchiveProblemType.InternalError);
		}
		this.version = this.entry.VersionNeeded;
		this.flags = this.entry.Flags;
		this.compressionMethod = this.entry.StoredMethod;
		this.dosTime = this.entry.DosTime;
		this.fileName = this.entry.NameBytes;
		this.fileNameLength = this.entry.NameLength;
		this.extraFields = this.entry.Extras.CloneExtraFields(this, useZip64);
		this.extraFieldLength = this.extraFields.TotalLength;
		this.dataDescriptor = new DataDescriptor();
		this.storedHeaderLength = this.HeaderLength;
		this.isDirty = true;
	}

	/// <summary>
	/// Copies the final CRC and sizes from the entry and sizes the descriptor to match.
	/// </summary>
	public void ApplyZip64Fields()
	{
		this.crc32 = this.entry.Crc32;
		this.compressedSize = this.entry.CompressedSize;
		this.uncompressedSize = this.entry.UncompressedSize;
		if (this.extraFields.Zip64 != null)
		{
			this.extraFields.Zip64.CompressedSize = new long?(this.entry.CompressedSize);
			this.extraFields.Zip64.UncompressedSize = new long?(this.entry.UncompressedSize);
		}
		else
		{
			// Sizes that do not fit in 32 bits need a Zip64 field. It can only replace a 20-byte
			// padding field, so the header length stays fixed and the data does not move; the
			// check after the swap confirms the extra-field length is unchanged.
			if (this.entry.CompressedSize >= uint.MaxValue || this.entry.UncompressedSize >= uint.MaxValue)
			{
				if (this.extraFields.Padding == null || this.extraFields.Padding.length != 20)
				{
					throw new ZipException("Cannot perform operation. Item should be in Zip64 format.", ArchiveProblemType.InternalError);
				}
				this.extraFields.RemovePaddingField();
				this.extraFields.AddZip64Field();
				this.extraFields.Zip64.CompressedSize = new long?(this.entry.CompressedSize);
				this.extraFields.Zip64.UncompressedSize = new long?(this.entry.UncompressedSize);
				this.version = this.entry.VersionNeeded;
				if (this.extraFieldLength != this.extraFields.TotalLength)
				{
					throw new ZipException("Cannot perform operation. Unexpected extra field length.", ArchiveProblemType.InternalError);
				}
			}
		}
		if ((this.flags & EntryFlags.DataDescriptor) == EntryFlags.DataDescriptor)
		{
			// A Zip64 field selects the 24-byte descriptor with 64-bit sizes; otherwise the
			// 16-byte one is used.
			this.dataDescriptor = new DataDescriptor(this.extraFields.Zip64 != null, this.crc32, this.compressedSize, this.uncompressedSize);
		}
	}

	public void WriteDataDescriptor()
	{
		// Zero length means there is no descriptor, so nothing is written.
		if (this.dataDescriptor.DescriptorLength <= 0)
		{
			return;
		}
		// The descriptor starts right after the compressed data, at headerOffset +
		// storedHeaderLength + compressedSize.
		this.entry.Archive.ArchiveStream.Seek(this.DataEndOffset, SeekOrigin.Begin);
		this.dataDescriptor.WriteDescriptor(this.entry.Archive.ArchiveStream);
	}

	public void SeekAndWriteHeader()
	{
		// Rewriting in place is only allowed when the new header has exactly the old size;
		// otherwise it would overlap the data or leave a gap.
		if (this.storedHeaderLength != this.HeaderLength)
		{
			throw new ZipException("Cannot perform operation. Header is corrupted.", ArchiveProblemType.InternalError);
		}
		this.entry.Archive.ArchiveStream.Seek(this.headerOffset, SeekOrigin.Begin);
		this.WriteHeader();
	}

	public void RelocateHeader(long offset, long expectedEnd)
	{
		// The header must end exactly at expectedEnd, e.g. a 60-byte header for an end of 1000
		// must start at 940. After writing, headerOffset and storedHeaderLength describe the new
		// spot.
		long headerEnd = offset + this.HeaderLength;
		if (headerEnd != expectedEnd)
		{
			throw new ZipException("Cannot perform operation. Header is corrupted.", ArchiveProblemType.InternalError);
		}
		this.headerOffset = offset;
		this.storedHeaderLength = this.HeaderLength;
		this.entry.Archive.ArchiveStream.Seek(offset, SeekOrigin.Begin);
		this.WriteHeader();
	}

	/// <summary>
	/// Callers seek first. This writes at the current position and first checks that both lengths
	/// match their arrays.
	/// </summary>
	private void WriteHeader()
	{
		if (this.fileNameLength != this.fileName.Length)
		{
			throw new ZipException("Cannot perform operation. Unexpected path length.", ArchiveProblemType.InternalError);
		}
		if (this.extraFieldLength != this.extraFields.TotalLength)
		{
			throw new ZipException("Cannot perform operation. Unexpected extra field length.", ArchiveProblemType.InternalError);
		}
		LittleEndianStream stream = this.entry.Archive.ArchiveStream;
		stream.WriteUInt32(67324752u);
		stream.WriteUInt16((ushort)this.version);
		stream.WriteUInt16((ushort)this.flags);
		stream.WriteUInt16((ushort)this.compressionMethod);
		stream.WriteUInt32(this.dosTime);
		// With the descriptor flag, the CRC and sizes are written as zeros and the real values go
		// into the descriptor after the data.
		if ((this.flags & EntryFlags.DataDescriptor) != 0)
		{
			stream.WriteUInt32(0u);
			stream.WriteUInt32(0u);
			stream.WriteUInt32(0u);
		}
		else
		{
			stream.WriteUInt32(this.crc32);
			stream.WriteUInt32(this.CompressedSizeField);
			stream.WriteUInt32(this.UncompressedSizeField);
		}
		stream.WriteUInt16(this.fileNameLength);
		stream.WriteUInt16(this.extraFieldLength);
		stream.Write(this.fileName, 0, this.fileNameLength);
		if (this.extraFieldLength > 0)
		{
			this.extraFields.WriteTo(stream);
		}
		// Cleared only after the whole header is written, so an exception from the stream leaves
		// the entry dirty.
		this.isDirty = false;
	}

	public override string ToString()
	{
		return this.entry.Path;
	}

	/// <summary>
	/// A local header alone is never reported as a valid entry, and the offset and disk number
	/// members below throw because this record has neither.
	/// </summary>
	bool IZipEntry.IsEntryValid
	{
		get
		{
			return false;
		}
	}

	uint IZipEntry.CompressedSizeLow
	{
		get
		{
			return this.CompressedSizeField;
		}
	}

	uint IZipEntry.UncompressedSizeLow
	{
		get
		{
			return this.UncompressedSizeField;
		}
	}

	uint IZipEntry.HeaderOffsetLow
	{
		get
		{
			throw new ZipException("Cannot perform operation. Local header offset is not present.", ArchiveProblemType.InternalError);
		}
	}

	ushort IZipEntry.DiskNumberValue
	{
		get
		{
			throw new ZipException("Cannot perform operation. Disk number is not present.", ArchiveProblemType.InternalError);
		}
	}

	/// <summary>
	/// Merges new extra fields and refreshes the flags and method. storedHeaderLength is then set
	/// to the new HeaderLength, so a later SeekAndWriteHeader check passes even if the size
	/// changed.
	/// </summary>
	public void ApplyExtraFields(ExtraFieldSet extras)
	{
		if (this.storedHeaderLength != this.HeaderLength)
		{
			throw new ZipException("Cannot perform operation. Header is corrupted.", ArchiveProblemType.InternalError);
		}
		// Zip20-encrypted entries get the descriptor flag; every entry here gets the UTF-8 name
		// flag.
		if (this.entry.EncryptionMethod == EncryptionAlgorithm.Zip20)
		{
			this.flags |= EntryFlags.DataDescriptor;
		}
		this.flags |= EntryFlags.Utf8Encoding;
		this.compressionMethod = this.entry.StoredMethod;
		this.extraFields.MergeFrom(extras);
		this.extraFieldLength = this.extraFields.TotalLength;
		this.storedHeaderLength = this.HeaderLength;
	}

	private ZipVersion version;

	private EntryFlags flags;

	private CompressionMethod compressionMethod;

	private uint dosTime;

	private uint crc32;

	private long compressedSize;

	private long uncompressedSize;

	private ushort fileNameLength;

	private ushort extraFieldLength;

	private byte[] fileName;

	private ExtraFieldSet extraFields;

	private DataDescriptor dataDescriptor;

	private ZipEntry entry;

	private long headerOffset;

	private uint storedHeaderLength;

	private bool isDirty;

	/// <summary>
	/// Where the header is expected to start; HasNonStandardHeader compares headerOffset against
	/// it.
	/// </summary>
	public long StartOffset;

	Encoding IZipEntry.Encoding
	{
		get { return TextEncoding; }
	}
}
