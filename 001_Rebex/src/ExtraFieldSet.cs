/*
 * Parses the extra-field block of a ZIP item header into typed fields and writes it back out as
 * bytes. The parsing constructor reads the whole block into data and walks its id/size records.
 * Each known id goes to a field class whose constructor reads the payload and moves the shared
 * index past it; other ids become UnknownExtraField entries that point at their raw bytes. Each
 * field records its offset in data and a dirty flag, and setters and the Add/Remove methods keep
 * totalLength in step with every length change and set isModified. ToBytes and WriteTo call
 * Rebuild, which lays the fields out in a buffer of totalLength bytes and makes that buffer the
 * new data.
 */
using System;
using System.Collections.Generic;
using Rebex.IO.Compression;

/// <summary>
/// Holds the extra fields of a ZIP item header and rebuilds their binary form on demand.
/// </summary>
internal class ExtraFieldSet
{
	/// <summary>
	/// Source of the entry values (low sizes, disk number, IsEntryValid, Encoding) that field
	/// parsers and setters consult.
	/// </summary>
	private IZipEntry record;
	/// <summary>
	/// Raw bytes of the block. Clean fields and unknown fields are copied out of it by offset, so
	/// it must stay the buffer those offsets refer to until Rebuild swaps it.
	/// </summary>
	private byte[] data;
	/// <summary>
	/// Sum of the lengths, headers included, of every field Rebuild will emit. It sizes the rebuilt
	/// buffer, so any code that changes a field's length must adjust it by the same amount; the
	/// ushort arithmetic wraps past 65535.
	/// </summary>
	private ushort totalLength;
	/// <summary>
	/// Rebuild does nothing while this is false, so an untouched set returns its bytes exactly as
	/// read.
	/// </summary>
	private bool isModified;
	/// <summary>
	/// Records whose ids have no typed class, kept in read order and always written after the typed
	/// fields.
	/// </summary>
	private List<UnknownExtraField> unknownFields;
	/// <summary>
	/// Six slots, one per typed property below; the slot index also sets Rebuild's output order:
	/// AES, NTFS, Zip64, Unix symlink, padding, strong encryption.
	/// </summary>
	private ExtraField[] fields;

	/// <summary>
	/// Each getter reads its slot with 'as', so a slot holding another type yields null. Setting a
	/// slot does not touch totalLength; callers adjust it.
	/// </summary>
	public AesExtraField Aes
	{
		get { return fields[0] as AesExtraField; }
		set { fields[0] = value; }
	}

	public NtfsExtraField Ntfs
	{
		get { return fields[1] as NtfsExtraField; }
		set { fields[1] = value; }
	}

	public Zip64ExtraField Zip64
	{
		get { return fields[2] as Zip64ExtraField; }
		set { fields[2] = value; }
	}

	public UnixSymlinkExtraField UnixSymlink
	{
		get { return fields[3] as UnixSymlinkExtraField; }
		set { fields[3] = value; }
	}

	public PaddingExtraField Padding
	{
		get { return fields[4] as PaddingExtraField; }
		set { fields[4] = value; }
	}

	public StrongEncryptionExtraField StrongEncryption
	{
		get { return fields[5] as StrongEncryptionExtraField; }
		set { fields[5] = value; }
	}

	public ushort TotalLength
	{
		get { return totalLength; }
	}

	/// <summary>
	/// Allocates data at the declared length so the parser can read the stream straight into it.
	/// </summary>
	private ExtraFieldSet(IZipEntry record, ushort length)
	{
		this.record = record;
		totalLength = length;
		data = new byte[length];
		unknownFields = new List<UnknownExtraField>();
		fields = new ExtraField[6];
	}

	/// <summary>
	/// Empty set of zero length; fields are added later through the Add methods.
	/// </summary>
	public ExtraFieldSet(IZipEntry record)
		: this(record, 0)
	{
	}

	/// <summary>
	/// Reads exactly length bytes and parses them; a zero length leaves the set empty without
	/// reading the stream.
	/// </summary>
	public ExtraFieldSet(IZipEntry record, LittleEndianStream stream, ushort length)
		: this(record, length)
	{
		if (length == 0)
			return;

		stream.Read(data, 0, length);

		int index = 0;
		while (index < length)
		{
			// Every record needs a 4-byte id/size header, so fewer bytes left means the block is
			// truncated.
			if (index + 4 > length)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

			ushort headerId = ZipBinaryIO.ReadUInt16(data, ref index);
			ushort size = ZipBinaryIO.ReadUInt16(data, ref index);

			// index now sits at the payload start, and the payload must fit inside the block; each
			// field constructor below moves index past its own payload.
			if (index + size > length)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

			switch (headerId)
			{
				case 1:
					Zip64 = new Zip64ExtraField(this, ref index, size);
					break;
				case 10:
					Ntfs = new NtfsExtraField(this, ref index, size);
					break;
				case 39169:
					Aes = new AesExtraField(this, ref index, size);
					break;
				case 23:
					StrongEncryption = new StrongEncryptionExtraField(this, ref index, size);
					break;
				case 30062:
					// The symlink parser also gets the count of bytes left in the block, because
					// it may read 4 bytes beyond the declared size.
					UnixSymlink = new UnixSymlinkExtraField(this, ref index, size, length - index);
					break;
				case 22610:
					{
						// Saved so that a padding record that is not the local-header kind can be
						// parsed again from its payload start as an unknown field.
						int start = index;
						Padding = new PaddingExtraField(this, ref index, size);
						if (!Padding.IsLocalHeader)
						{
							// not our padding, keep it as an unknown field
							Padding = null;
							index = start;
							unknownFields.Add(new UnknownExtraField(this, ref index, size));
						}
						break;
					}
				default:
					unknownFields.Add(new UnknownExtraField(this, ref index, size));
					break;
			}
		}
	}

	/// <summary>
	/// Dirty fields serialize their values and clean ones copy their original bytes; both move
	/// offset to their spot in the new buffer, so a later Rebuild copies from the right place. data
	/// is replaced only at the end, because CopyRawData and the NTFS, AES and strong-encryption
	/// writers still read the old bytes. Example: a new 36-byte NTFS field followed by a 15-byte
	/// unknown field gives the unknown field offset 36.
	/// </summary>
	private void Rebuild()
	{
		if (!isModified)
			return;

		isModified = false;

		byte[] buffer = new byte[totalLength];
		int position = 0;

		for (int i = 0; i < fields.Length; i++)
		{
			ExtraField field = fields[i];
			if (field == null)
				continue;

			// WriteData clears isDirty, so the next rebuild copies the bytes just written.
			if (field.isDirty)
				field.WriteData(buffer, ref position);
			else
				field.CopyRawData(buffer, ref position);
		}

		// Unknown fields are never dirty; they always go out unchanged after the typed ones.
		for (int i = 0; i < unknownFields.Count; i++)
			unknownFields[i].CopyRawData(buffer, ref position);

		data = buffer;
	}

	/// <summary>
	/// Returns data itself, so a caller's array is the one a later rebuild replaces.
	/// </summary>
	public byte[] ToBytes()
	{
		Rebuild();
		return data;
	}

	/// <summary>
	/// Writes all of data. After a rebuild its length equals totalLength; an unmodified set writes
	/// the bytes as read.
	/// </summary>
	public void WriteTo(LittleEndianStream stream)
	{
		Rebuild();
		stream.Write(data, 0, data.Length);
	}

	/// <summary>
	/// Builds a fresh set for another entry that carries over only the Zip64 sizes, the AES
	/// settings and, on request, new padding; NTFS, symlink, strong-encryption and unknown fields
	/// are not copied. totalLength starts at 0 and adds each field's length: Zip64 with both sizes
	/// (20) plus AES (11) gives 31.
	/// </summary>
	public ExtraFieldSet CloneExtraFields(IZipEntry record, bool addPadding)
	{
		ExtraFieldSet result = new ExtraFieldSet(record, 0);

		if (Zip64 != null)
		{
			result.Zip64 = Zip64.CloneFor(result);
			// CloneFor returns null when neither size is present; no Zip64 field is added then.
			if (result.Zip64 != null)
			{
				result.totalLength += result.Zip64.length;
				result.isModified = true;
			}
		}

		if (Aes != null)
		{
			result.Aes = new AesExtraField(result, Aes.Algorithm, Aes.Version, Aes.Method);
			result.totalLength += result.Aes.length;
			result.isModified = true;
		}

		if (addPadding)
		{
			result.Padding = PaddingExtraField.CreatePadding(result);
			result.totalLength += result.Padding.length;
			result.isModified = true;
		}

		return result;
	}

	/// <summary>
	/// Only the AES field is merged. The current one, if any, is removed and its length subtracted,
	/// then a fresh copy of the other set's AES settings is added. isModified is set even when
	/// neither set has one.
	/// </summary>
	public void MergeFrom(ExtraFieldSet other)
	{
		if (Aes != null)
		{
			totalLength = (ushort)(totalLength - Aes.length);
			Aes = null;
		}

		if (other.Aes != null)
		{
			AesExtraField source = other.Aes;
			Aes = new AesExtraField(this, source.Algorithm, source.Version, source.Method);
			totalLength += Aes.length;
		}

		isModified = true;
	}

	public void AddNtfsField()
	{
		// A new NTFS field is 36 bytes: 4 header, 4 reserved, 4 time-tag header and 24 bytes of
		// times.
		Ntfs = new NtfsExtraField(this);
		totalLength += Ntfs.length;
		isModified = true;
	}

	public void AddZip64Field()
	{
		// Starts as a bare 4-byte header; setting a size or the header offset later adds 8 bytes
		// each.
		Zip64 = new Zip64ExtraField(this);
		totalLength += Zip64.length;
		isModified = true;
	}

	public void AddPaddingField()
	{
		// CreatePadding yields a 20-byte field, so totalLength grows by 20.
		Padding = PaddingExtraField.CreatePadding(this);
		totalLength += Padding.length;
		isModified = true;
	}

	public void RemovePaddingField()
	{
		// Padding must be set; its length is taken off totalLength before the slot is cleared.
		totalLength -= Padding.length;
		Padding = null;
		isModified = true;
	}

	public void AddAesField(EncryptionAlgorithm algorithm, int version, CompressionMethod method)
	{
		// Zip20 needs no AES field, so nothing is added; any other algorithm adds 11 bytes.
		if (algorithm == EncryptionAlgorithm.Zip20)
			return;

		Aes = new AesExtraField(this, algorithm, version, method);
		totalLength += Aes.length;
		isModified = true;
	}

	/// <summary>
	/// Base of all extra fields held by an <see cref="ExtraFieldSet" />.
	/// </summary>
	public abstract class ExtraField
	{
		/// <summary>
		/// offset is where this field's 4-byte header starts in container.data, length includes
		/// that header, and isDirty tells Rebuild to call WriteData rather than CopyRawData.
		/// </summary>
		protected ExtraFieldSet container;
		public int offset;
		public ushort length;
		public bool isDirty;

		public abstract void WriteData(byte[] buffer, ref int position);

		public ExtraField(ExtraFieldSet container, int offset, ushort length, bool isDirty)
		{
			this.container = container;
			this.offset = offset;
			this.length = length;
			this.isDirty = isDirty;
		}

		/// <summary>
		/// Copies length raw bytes from the current data and moves offset to the copy's position,
		/// so offset stays valid once Rebuild installs the new buffer.
		/// </summary>
		public virtual void CopyRawData(byte[] buffer, ref int position)
		{
			Array.Copy(container.data, offset, buffer, position, length);
			offset = position;
			position = position + length;
		}
	}

	public class UnknownExtraField : ExtraField
	{
		/// <summary>
		/// offset backs up 4 to include the id/size header; the constructor only skips the payload.
		/// </summary>
		public UnknownExtraField(ExtraFieldSet container, ref int index, ushort size)
			: base(container, index - 4, (ushort)(size + 4), false)
		{
			index = index + size;
		}

		public override void WriteData(byte[] buffer, ref int position)
		{
			// Unknown fields are never marked dirty, so Rebuild only ever copies them.
			throw new ZipException("Cannot perform operation on FieldUnknown.", ArchiveProblemType.InternalError);
		}
	}

	public class Zip64ExtraField : ExtraField
	{
		/// <summary>
		/// Each value is optional. Only present values are written, in this fixed order, and each
		/// one counts toward length.
		/// </summary>
		private long? uncompressedSize;
		private long? compressedSize;
		private long? relativeHeaderOffset;
		private uint? diskStartNumber;

		public long? UncompressedSize
		{
			get { return uncompressedSize; }
			set
			{
				// Marks both the field and its set as changed, then resizes through UpdateLength.
				isDirty = container.isModified = true;
				uncompressedSize = value;
				UpdateLength();
			}
		}

		public long? CompressedSize
		{
			get { return compressedSize; }
			set
			{
				isDirty = container.isModified = true;
				compressedSize = value;
				UpdateLength();
			}
		}

		public long? RelativeHeaderOffset
		{
			get { return relativeHeaderOffset; }
			set
			{
				isDirty = container.isModified = true;
				relativeHeaderOffset = value;
				UpdateLength();
			}
		}

		public uint? DiskStartNumber
		{
			get { return diskStartNumber; }
		}

		/// <summary>
		/// Recomputes length from the values present and applies the difference to totalLength.
		/// Example: header 4 plus both sizes gives 20; from a bare 4-byte field, totalLength grows
		/// by 16.
		/// </summary>
		private void UpdateLength()
		{
			ushort newLength = 4;
			if (uncompressedSize.HasValue)
				newLength += 8;
			if (compressedSize.HasValue)
				newLength += 8;
			if (relativeHeaderOffset.HasValue)
				newLength += 8;
			if (diskStartNumber.HasValue)
				newLength += 4;

			container.totalLength = (ushort)(container.totalLength - length + newLength);
			length = newLength;
		}

		/// <summary>
		/// Created fields start at offset 0 and dirty, so Rebuild serializes them rather than
		/// copying.
		/// </summary>
		private Zip64ExtraField(ExtraFieldSet container, ushort length)
			: base(container, 0, length, true)
		{
		}

		public Zip64ExtraField(ExtraFieldSet container)
			: this(container, 4)
		{
		}

		public Zip64ExtraField(ExtraFieldSet container, ref int index, ushort size)
			: base(container, index - 4, (ushort)(size + 4), false)
		{
			IZipEntry record = container.record;
			if (size == 0)
				return;

			byte[] buffer = container.data;

			// With IsEntryValid set, payloads of 28, 24 and 4 bytes are read as fixed layouts. Any
			// other size is read value by value: each of the four values is taken only when its
			// 32-bit counterpart on the record is all ones, and each must fit in what is left.
			if (record.IsEntryValid)
			{
				if (size == 28)
				{
					uncompressedSize = ZipBinaryIO.ReadInt64(buffer, ref index);
					compressedSize = ZipBinaryIO.ReadInt64(buffer, ref index);
					relativeHeaderOffset = ZipBinaryIO.ReadInt64(buffer, ref index);
					diskStartNumber = ZipBinaryIO.ReadUInt32(buffer, ref index);
					return;
				}

				if (size == 24)
				{
					uncompressedSize = ZipBinaryIO.ReadInt64(buffer, ref index);
					compressedSize = ZipBinaryIO.ReadInt64(buffer, ref index);
					relativeHeaderOffset = ZipBinaryIO.ReadInt64(buffer, ref index);
					return;
				}

				if (size == 4)
				{
					diskStartNumber = ZipBinaryIO.ReadUInt32(buffer, ref index);
					return;
				}

				// Example: a 16-byte payload where only the two low sizes are all ones reads two
				// 64-bit values and leaves 0; if only one were all ones, 8 bytes would remain and
				// the final check would throw.
				if (record.UncompressedSizeLow == uint.MaxValue)
				{
					if (size < 8)
						throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
					uncompressedSize = ZipBinaryIO.ReadInt64(buffer, ref index);
					size -= 8;
				}

				if (record.CompressedSizeLow == uint.MaxValue)
				{
					if (size < 8)
						throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
					compressedSize = ZipBinaryIO.ReadInt64(buffer, ref index);
					size -= 8;
				}

				if (record.HeaderOffsetLow == uint.MaxValue)
				{
					if (size < 8)
						throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
					relativeHeaderOffset = ZipBinaryIO.ReadInt64(buffer, ref index);
					size -= 8;
				}

				if (record.DiskNumberValue == 65535)
				{
					if (size < 4)
						throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
					diskStartNumber = ZipBinaryIO.ReadUInt32(buffer, ref index);
					size -= 4;
				}
			}
			else
			{
				// Otherwise only two sizes are accepted: 16 holds both sizes, and 8 holds one
				// size, assigned to whichever low size on the record is all ones.
				if (size == 16)
				{
					uncompressedSize = ZipBinaryIO.ReadInt64(buffer, ref index);
					compressedSize = ZipBinaryIO.ReadInt64(buffer, ref index);
					return;
				}

				if (size == 8)
				{
					long value = ZipBinaryIO.ReadInt64(buffer, ref index);

					if (record.UncompressedSizeLow == uint.MaxValue && record.CompressedSizeLow != uint.MaxValue)
					{
						uncompressedSize = value;
						return;
					}

					if (record.UncompressedSizeLow != uint.MaxValue && record.CompressedSizeLow == uint.MaxValue)
					{
						compressedSize = value;
						return;
					}

					// One value cannot serve two all-ones sizes, so that case is rejected. With
					// neither all ones, the value is accepted and discarded only if it equals one
					// of the low sizes.
					if (record.UncompressedSizeLow == uint.MaxValue && record.CompressedSizeLow == uint.MaxValue)
						throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

					if ((long)record.UncompressedSizeLow == value || (long)record.CompressedSizeLow == value)
						return;

					throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
				}
			}

			// Any payload bytes left unread mean the layout did not match the record.
			if (size != 0)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
		}

		/// <summary>
		/// Copies only the two sizes; the header offset and disk number are not carried over.
		/// </summary>
		public Zip64ExtraField CloneFor(ExtraFieldSet container)
		{
			ushort newLength = 4;
			if (uncompressedSize.HasValue)
				newLength += 8;
			if (compressedSize.HasValue)
				newLength += 8;

			if (newLength == 4)
				return null;

			return new Zip64ExtraField(container, newLength) { uncompressedSize = uncompressedSize, compressedSize = compressedSize };
		}

		public override void WriteData(byte[] buffer, ref int position)
		{
			// offset moves first so later rebuilds copy from here. The size written is length
			// minus the 4-byte header.
			offset = position;

			ZipBinaryIO.WriteUInt16(1, buffer, ref position);
			ZipBinaryIO.WriteUInt16((ushort)(length - 4), buffer, ref position);

			if (uncompressedSize.HasValue)
				ZipBinaryIO.WriteInt64(uncompressedSize.Value, buffer, ref position);
			if (compressedSize.HasValue)
				ZipBinaryIO.WriteInt64(compressedSize.Value, buffer, ref position);
			if (relativeHeaderOffset.HasValue)
				ZipBinaryIO.WriteInt64(relativeHeaderOffset.Value, buffer, ref position);
			if (diskStartNumber.HasValue)
				ZipBinaryIO.WriteUInt32(diskStartNumber.Value, buffer, ref position);

			isDirty = false;
		}
	}

	public class PaddingExtraField : ExtraField
	{
		/// <summary>
		/// Four-byte marker that must open the payload for the record to be kept as padding.
		/// </summary>
		private const uint Signature = 829973074u;

		/// <summary>
		/// True only when the payload opened with Signature and held only type-1 tags; otherwise
		/// the set parses the record again as unknown.
		/// </summary>
		private bool isLocalHeader;
		/// <summary>
		/// Bytes of empty space in the type-1 tag; zero means no tag is written.
		/// </summary>
		private ushort emptySpaceLength;

		public bool IsLocalHeader
		{
			get { return isLocalHeader; }
			private set { isLocalHeader = value; }
		}

		public ushort EmptySpaceLength
		{
			get { return emptySpaceLength; }
			set
			{
				// Going from zero also adds the 4-byte tag header, and going to zero removes it.
				// Example: 0 to 10 grows length and totalLength by 14, 10 to 0 shrinks both by 14,
				// and 10 to 12 grows them by 2.
				if (emptySpaceLength == value)
					return;

				// Only allowed when record.IsEntryValid is true.
				if (!container.record.IsEntryValid)
					throw new ZipException("Cannot perform operation. Setting EmptySpaceLength is not valid for local headers.", ArchiveProblemType.InternalError);

				isDirty = container.isModified = true;

				int delta = value - emptySpaceLength;
				if (emptySpaceLength == 0)
					delta += 4;
				else if (value == 0)
					delta -= 4;

				length = (ushort)(length + delta);
				container.totalLength = (ushort)(container.totalLength + delta);
				emptySpaceLength = value;
			}
		}

		/// <summary>
		/// Starts at 8 bytes, 4 header plus Signature, with no empty-space tag.
		/// </summary>
		public PaddingExtraField(ExtraFieldSet container)
			: base(container, 0, 8, true)
		{
			IsLocalHeader = true;
		}

		/// <summary>
		/// Reads Signature, then a run of tags. A payload under 4 bytes skips the loop: size 0
		/// gives a non-local field, and sizes 1 to 3 throw at the end.
		/// </summary>
		public PaddingExtraField(ExtraFieldSet container, ref int index, ushort size)
			: base(container, index - 4, (ushort)(size + 4), false)
		{
			byte[] buffer = container.data;

			while (size >= 4)
			{
				// On the first pass the payload must open with Signature. A mismatch returns with
				// IsLocalHeader false and index moved, which the set then resets.
				if (!IsLocalHeader)
				{
					if (Signature != ZipBinaryIO.ReadUInt32(buffer, ref index))
						return;

					IsLocalHeader = true;
					size -= 4;
					if (size < 4)
						break;
				}

				ushort tag = ZipBinaryIO.ReadUInt16(buffer, ref index);
				ushort tagSize = ZipBinaryIO.ReadUInt16(buffer, ref index);
				size -= 4;

				// Each tag's data must fit in what is left of the payload.
				if (tagSize > size)
					throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

				size -= tagSize;

				// Any tag other than 1 marks the record as not ours, and the caller rewinds and
				// keeps it as unknown.
				if (tag != 1)
				{
					IsLocalHeader = false;
					return;
				}

				// With several type-1 tags, the last one's size is kept.
				emptySpaceLength = tagSize;
				index = index + tagSize;
			}

			if (size != 0)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
		}

		public static PaddingExtraField CreatePadding(ExtraFieldSet container)
		{
			PaddingExtraField padding = new PaddingExtraField(container);
			// Sizes the empty space so the whole field is 20 bytes: 8 base bytes, 16 - 8 = 8 bytes
			// of empty space, plus 4 for the tag header.
			padding.emptySpaceLength = (ushort)(16 - padding.length);
			padding.length += (ushort)(4 + padding.emptySpaceLength);
			return padding;
		}

		/// <summary>
		/// Writes the header, Signature and, when there is empty space, a type-1 tag. The empty
		/// bytes are skipped, not written, so they keep what the buffer holds, zeros in the fresh
		/// buffer Rebuild allocates.
		/// </summary>
		public override void WriteData(byte[] buffer, ref int position)
		{
			offset = position;

			ZipBinaryIO.WriteUInt16(22610, buffer, ref position);
			ZipBinaryIO.WriteUInt16((ushort)(length - 4), buffer, ref position);
			ZipBinaryIO.WriteUInt32(Signature, buffer, ref position);

			if (EmptySpaceLength > 0)
			{
				ZipBinaryIO.WriteUInt16(1, buffer, ref position);
				ZipBinaryIO.WriteUInt16(EmptySpaceLength, buffer, ref position);
				position = position + EmptySpaceLength;
			}

			isDirty = false;
		}
	}

	public class NtfsExtraField : ExtraField
	{
		private DateTime? lastModifiedTime;
		private DateTime? lastAccessTime;
		private DateTime? creationTime;
		/// <summary>
		/// Bytes of times in tag 1: 8, 16 or 24 for one, two or three times, 0 for an empty tag, or
		/// -1 when the record had no time tag.
		/// </summary>
		private int timeTagSize;
		/// <summary>
		/// Tags other than 1, kept as raw unknown fields whose offsets point into container.data.
		/// </summary>
		private List<UnknownExtraField> otherFields;

		public bool HasModifiedTime
		{
			// Times sit in the fixed order modified, access, creation, so each presence test is a
			// size threshold.
			get { return timeTagSize >= 8; }
		}

		public bool HasAccessTime
		{
			get { return timeTagSize >= 16; }
		}

		public bool HasCreateTime
		{
			get { return timeTagSize >= 24; }
		}

		public DateTime? LastModifiedTime
		{
			get { return lastModifiedTime; }
			set
			{
				// When record.IsEntryValid is false the field cannot grow, so only times already
				// present may be set; otherwise the tag is widened to hold all three. Setting
				// DateTime.MinValue stores null.
				if (!container.record.IsEntryValid && !HasModifiedTime)
					throw new ZipException("Cannot perform operation. Last modification date is not present.", ArchiveProblemType.InternalError);

				isDirty = container.isModified = true;
				lastModifiedTime = value == DateTime.MinValue ? null : value;

				if (container.record.IsEntryValid)
					EnsureTimeTag();
			}
		}

		public DateTime? LastAccessTime
		{
			get { return lastAccessTime; }
			set
			{
				if (!container.record.IsEntryValid && !HasAccessTime)
					throw new ZipException("Cannot perform operation. Last access date is not present.", ArchiveProblemType.InternalError);

				isDirty = container.isModified = true;
				lastAccessTime = value == DateTime.MinValue ? null : value;

				if (container.record.IsEntryValid)
					EnsureTimeTag();
			}
		}

		public DateTime? CreationTime
		{
			get { return creationTime; }
			set
			{
				if (!container.record.IsEntryValid && !HasCreateTime)
					throw new ZipException("Cannot perform operation. Creation date is not present.", ArchiveProblemType.InternalError);

				isDirty = container.isModified = true;
				creationTime = value == DateTime.MinValue ? null : value;

				if (container.record.IsEntryValid)
					EnsureTimeTag();
			}
		}

		// makes room for all three times in the time tag
		private void EnsureTimeTag()
		{
			if (timeTagSize == 24)
				return;

			// From no tag (-1) this adds the 4-byte tag header plus 24 bytes, 28 in all; from an
			// 8-byte tag it adds 16. length and totalLength change together.
			int delta = timeTagSize < 0 ? 28 : 24 - timeTagSize;

			length = (ushort)(length + delta);
			container.totalLength = (ushort)(container.totalLength + delta);
			timeTagSize = 24;
		}

		public NtfsExtraField(ExtraFieldSet container)
			: base(container, 0, 36, true)
		{
			timeTagSize = 24;
		}

		public NtfsExtraField(ExtraFieldSet container, ref int index, ushort size)
			: base(container, index - 4, (ushort)(size + 4), false)
		{
			byte[] buffer = container.data;
			// Every tag after the 4 reserved bytes must have its header and its data before end.
			int end = index + size;

			if (size < 4)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

			// skip reserved bytes
			index = index + 4;
			timeTagSize = -1;

			while (index < end)
			{
				if (index + 4 > end)
					throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

				ushort tag = ZipBinaryIO.ReadUInt16(buffer, ref index);
				ushort tagSize = ZipBinaryIO.ReadUInt16(buffer, ref index);

				if (index + tagSize > end)
					throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

				if (tag == 1)
				{
					timeTagSize = tagSize;
					// The time tag must hold whole 8-byte times, at most three.
					if (tagSize > 24 || (tagSize & 7) != 0)
						throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

					if (HasModifiedTime)
						lastModifiedTime = ReadFileTime(buffer, ref index);
					if (HasAccessTime)
						lastAccessTime = ReadFileTime(buffer, ref index);
					if (HasCreateTime)
						creationTime = ReadFileTime(buffer, ref index);
				}
				else
				{
					if (otherFields == null)
						otherFields = new List<UnknownExtraField>();
					// Records the tag's offset in container.data and skips its data; WriteData
					// copies these back raw.
					otherFields.Add(new UnknownExtraField(container, ref index, tagSize));
				}
			}
		}

		public override void CopyRawData(byte[] buffer, ref int position)
		{
			// shift is taken before the base call moves offset, and the nested tags move by the
			// same amount. Example: a field at 40 copied to 12 gives shift -28, so a tag at 52
			// becomes 24.
			int shift = position - offset;
			base.CopyRawData(buffer, ref position);
			if (otherFields != null)
			{
				for (int i = 0; i < otherFields.Count; i++)
					otherFields[i].offset += shift;
			}
		}

		private static DateTime? ReadFileTime(byte[] buffer, ref int index)
		{
			long value = ZipBinaryIO.ReadInt64(buffer, ref index);
			// Zero reads as no time; other values are Windows file times, which
			// DateTime.FromFileTime converts to local time.
			if (value == 0L)
				return null;
			return DateTime.FromFileTime(value);
		}

		public override void WriteData(byte[] buffer, ref int position)
		{
			// Writes zeroed reserved bytes and the time tag sized by timeTagSize, then copies the
			// other tags from container.data, which during Rebuild still holds the old bytes their
			// offsets refer to.
			offset = position;

			ZipBinaryIO.WriteUInt16(10, buffer, ref position);
			ZipBinaryIO.WriteUInt16((ushort)(length - 4), buffer, ref position);
			ZipBinaryIO.WriteUInt32(0u, buffer, ref position);

			if (timeTagSize > 0)
			{
				ZipBinaryIO.WriteUInt16(1, buffer, ref position);
				ZipBinaryIO.WriteUInt16((ushort)timeTagSize, buffer, ref position);

				if (HasModifiedTime)
					WriteFileTime(lastModifiedTime, buffer, ref position);
				if (HasAccessTime)
					WriteFileTime(lastAccessTime, buffer, ref position);
				if (HasCreateTime)
					WriteFileTime(creationTime, buffer, ref position);
			}

			if (otherFields != null)
			{
				for (int i = 0; i < otherFields.Count; i++)
					otherFields[i].CopyRawData(buffer, ref position);
			}

			isDirty = false;
		}

		private static void WriteFileTime(DateTime? value, byte[] buffer, ref int position)
		{
			// Missing times go out as 0, which ReadFileTime turns back into null.
			if (value.HasValue && value.Value != DateTime.MinValue)
				ZipBinaryIO.WriteInt64(value.Value.ToFileTime(), buffer, ref position);
			else
				ZipBinaryIO.WriteInt64(0L, buffer, ref position);
		}
	}

	public class StrongEncryptionExtraField : ExtraField
	{
		private EncryptionAlgorithm algorithm;
		private ArchiveEntryKind flags;
		private int bitLength;

		public EncryptionAlgorithm Algorithm
		{
			get { return algorithm; }
			private set { algorithm = value; }
		}

		public ArchiveEntryKind Flags
		{
			get { return flags; }
			private set { flags = value; }
		}

		public int BitLength
		{
			get { return bitLength; }
			private set { bitLength = value; }
		}

		private StrongEncryptionExtraField(ExtraFieldSet container, ushort length)
			: base(container, 0, length, true)
		{
		}

		public StrongEncryptionExtraField(ExtraFieldSet container, ref int index, ushort size)
			: base(container, index - 4, (ushort)(size + 4), false)
		{
			// Reads an 8-byte fixed part: a skipped format value, a strength code mapped to an AES
			// algorithm (Unknown for other codes), a bit length and flags. The rest of the payload
			// is skipped.
			if (size < 8)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

			byte[] buffer = container.data;

			// format
			ZipBinaryIO.ReadUInt16(buffer, ref index);

			switch ((AesKeyStrength)ZipBinaryIO.ReadUInt16(buffer, ref index))
			{
				case AesKeyStrength.Code26126:
					Algorithm = EncryptionAlgorithm.Aes128;
					break;
				case AesKeyStrength.Code26127:
					Algorithm = EncryptionAlgorithm.Aes192;
					break;
				case AesKeyStrength.Code26128:
					Algorithm = EncryptionAlgorithm.Aes256;
					break;
				default:
					Algorithm = EncryptionAlgorithm.Unknown;
					break;
			}

			BitLength = ZipBinaryIO.ReadUInt16(buffer, ref index);
			Flags = (ArchiveEntryKind)ZipBinaryIO.ReadUInt16(buffer, ref index);

			// skip rest of data
			index = index + (size - 8);
		}

		public override void WriteData(byte[] buffer, ref int position)
		{
			// Payload beyond the 12-byte fixed part is copied from the old data when that still
			// spans this field. Then the fixed part is rewritten and position is moved to the
			// field's end.
			if (container.data.Length >= offset + length)
				Array.Copy(container.data, offset + 12, buffer, position + 12, length - 12);

			offset = position;

			ZipBinaryIO.WriteUInt16(23, buffer, ref position);
			ZipBinaryIO.WriteUInt16((ushort)(length - 4), buffer, ref position);
			ZipBinaryIO.WriteUInt16(2, buffer, ref position);
			ZipBinaryIO.WriteUInt16((ushort)Algorithm, buffer, ref position);
			ZipBinaryIO.WriteUInt16((ushort)BitLength, buffer, ref position);
			ZipBinaryIO.WriteUInt16((ushort)Flags, buffer, ref position);

			position = offset + length;
			isDirty = false;
		}
	}

	public class AesExtraField : ExtraField
	{
		private ushort version;
		private EncryptionAlgorithm algorithm;
		private CompressionMethod method;

		public ushort Version
		{
			get { return version; }
		}

		public EncryptionAlgorithm Algorithm
		{
			get { return algorithm; }
		}

		public CompressionMethod Method
		{
			get { return method; }
		}

		private AesExtraField(ExtraFieldSet container, ushort length)
			: base(container, 0, length, true)
		{
		}

		/// <summary>
		/// Created AES fields are 11 bytes: 4 header and 7 payload.
		/// </summary>
		public AesExtraField(ExtraFieldSet container, EncryptionAlgorithm algorithm, int version, CompressionMethod method)
			: this(container, 11)
		{
			this.algorithm = algorithm;
			this.version = (ushort)version;
			this.method = method;
		}

		public AesExtraField(ExtraFieldSet container, ref int index, ushort size)
			: base(container, index - 4, (ushort)(size + 4), false)
		{
			// Reads 7 bytes: version, vendor id, strength byte and compression method. Any extra
			// payload is skipped, and the strength byte is mapped only when the vendor id matches;
			// otherwise algorithm keeps its default value.
			if (size < 7)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

			byte[] buffer = container.data;

			version = ZipBinaryIO.ReadUInt16(buffer, ref index);
			ushort vendorId = ZipBinaryIO.ReadUInt16(buffer, ref index);
			byte strength = buffer[index++];

			if (vendorId == 17729)
			{
				switch (strength)
				{
					case 1:
						algorithm = EncryptionAlgorithm.Aes128;
						break;
					case 2:
						algorithm = EncryptionAlgorithm.Aes192;
						break;
					case 3:
						algorithm = EncryptionAlgorithm.Aes256;
						break;
					default:
						algorithm = EncryptionAlgorithm.Unknown;
						break;
				}
			}

			method = (CompressionMethod)ZipBinaryIO.ReadUInt16(buffer, ref index);
			index = index + (size - 7);
		}

		public override void WriteData(byte[] buffer, ref int position)
		{
			// Bytes beyond the 11-byte fixed part are copied from the old data when that still
			// spans this field. For Zip20 the vendor and strength bytes are not written, and
			// position still ends at offset + length.
			if (container.data.Length >= offset + length)
				Array.Copy(container.data, offset + 11, buffer, position + 11, length - 11);

			offset = position;

			ZipBinaryIO.WriteUInt16(39169, buffer, ref position);
			ZipBinaryIO.WriteUInt16((ushort)(length - 4), buffer, ref position);
			ZipBinaryIO.WriteUInt16(version, buffer, ref position);

			switch (algorithm)
			{
				case EncryptionAlgorithm.Aes128:
					ZipBinaryIO.WriteUInt16(17729, buffer, ref position);
					buffer[position++] = 1;
					break;
				case EncryptionAlgorithm.Aes192:
					ZipBinaryIO.WriteUInt16(17729, buffer, ref position);
					buffer[position++] = 2;
					break;
				case EncryptionAlgorithm.Aes256:
					ZipBinaryIO.WriteUInt16(17729, buffer, ref position);
					buffer[position++] = 3;
					break;
				case EncryptionAlgorithm.Zip20:
					break;
				default:
					throw new ZipException("Cannot perform operation. Invalid encryption algorithm.", ArchiveProblemType.InternalError);
			}

			ZipBinaryIO.WriteUInt16((ushort)method, buffer, ref position);

			position = offset + length;
			isDirty = false;
		}
	}

	public class UnixSymlinkExtraField : ExtraField
	{
		private uint crc;
		private ushort mode;
		private uint size;
		private ushort uid;
		private ushort gid;
		private string linkTargetPath;

		public long? FileSize
		{
			get
			{
				// Size is reported only when Mode marks a device, and LinkTarget only when Mode
				// marks a symbolic link, as FileModeChecks decides.
				if (!FileModeChecks.IsDevice((int)Mode))
					return null;
				return (long)Size;
			}
		}

		public string LinkTarget
		{
			get
			{
				if (!FileModeChecks.IsSymbolicLink((int)Mode))
					return null;
				return LinkTargetPath;
			}
		}

		public ushort Mode
		{
			get { return mode; }
			private set { mode = value; }
		}

		public uint Size
		{
			get { return size; }
			private set { size = value; }
		}

		public ushort Uid
		{
			get { return uid; }
			private set { uid = value; }
		}

		public ushort Gid
		{
			get { return gid; }
			private set { gid = value; }
		}

		public string LinkTargetPath
		{
			get { return linkTargetPath; }
			private set { linkTargetPath = value; }
		}

		private UnixSymlinkExtraField(ExtraFieldSet container, ushort length)
			: base(container, 0, length, true)
		{
		}

		public UnixSymlinkExtraField(ExtraFieldSet container, int mode, int uid, int gid, int size, string linkTarget)
			: this(container, (ushort)(18 + container.record.Encoding.GetByteCount(linkTarget)))
		{
			if (container.record.Encoding.GetByteCount(linkTarget) + 18 > 65535)
				throw new ZipException("Cannot perform operation. Symlink path is too long.", ArchiveProblemType.OperationFailure);

			Mode = (ushort)mode;
			Uid = (ushort)uid;
			Gid = (ushort)gid;
			Size = (uint)size;
			LinkTargetPath = linkTarget;
		}

		public UnixSymlinkExtraField(ExtraFieldSet container, ref int index, ushort size, int available)
			: base(container, index - 4, (ushort)(size + 4), false)
		{
			// available counts the block's bytes from this payload's start. The 14 fixed bytes
			// (CRC, mode, size, uid, gid) are read first, and the CRC covers everything after it.
			int start = index;
			byte[] buffer = container.data;

			crc = ZipBinaryIO.ReadUInt32(buffer, ref index);
			Mode = ZipBinaryIO.ReadUInt16(buffer, ref index);
			Size = ZipBinaryIO.ReadUInt32(buffer, ref index);
			Uid = ZipBinaryIO.ReadUInt16(buffer, ref index);
			Gid = ZipBinaryIO.ReadUInt16(buffer, ref index);

			// True when exactly 4 bytes follow the declared payload at the block's end, or when at
			// least 8 do, room for 4 bytes plus another field header. Example: available 30 and
			// size 20 gives 24 <= 26, true.
			bool hasEnoughData = size + 4 == available || size + 4 <= available - 4;
			bool isShort = size < 14;

			// A size below 14 cannot cover the fixed part, so it is taken to exclude the CRC, and
			// size and length each grow by 4.
			if (isShort)
			{
				if (!hasEnoughData)
					throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

				size += 4;
				length += 4;
			}

			Crc32 crc32 = new Crc32();
			// Checks size - 4 bytes after the stored CRC and compares the stored value with the
			// complement of Checksum.
			crc32.Update(buffer, start + 4, size - 4);

			if (crc != (uint)~crc32.Checksum)
			{
				// some archivers do not count the CRC in the field size
				if (!isShort && hasEnoughData)
					crc32.Update(buffer, start + size, 4);

				if (crc != (uint)~crc32.Checksum)
					throw new ZipException("Invalid or corrupted ZIP archive. CRC-32 check of the ASi Unix Extra Field failed.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

				size += 4;
				length += 4;
			}

			// The link path is whatever the payload, extended or not, holds after the 14 fixed
			// bytes.
			if (size > 14)
				LinkTargetPath = StreamReader2.ReadString(buffer, ref index, size - 14, container.record.Encoding);
			else
				LinkTargetPath = string.Empty;
		}

		public override void WriteData(byte[] buffer, ref int position)
		{
			offset = position;

			ZipBinaryIO.WriteUInt16(30062, buffer, ref position);
			ZipBinaryIO.WriteUInt16((ushort)(length - 4), buffer, ref position);

			// room for the CRC
			position = position + 4;
			int dataStart = position;

			ZipBinaryIO.WriteUInt16(Mode, buffer, ref position);
			ZipBinaryIO.WriteUInt32(Size, buffer, ref position);
			ZipBinaryIO.WriteUInt16(Uid, buffer, ref position);
			ZipBinaryIO.WriteUInt16(Gid, buffer, ref position);

			if (LinkTargetPath.Length > 0)
			{
				byte[] linkBytes = container.record.Encoding.GetBytes(LinkTargetPath);
				Array.Copy(linkBytes, 0, buffer, position, linkBytes.Length);
				position = position + linkBytes.Length;
			}

			Crc32 crc32 = new Crc32();
			crc32.Update(buffer, dataStart, position - dataStart);
			crc = (uint)~crc32.Checksum;

			int crcPosition = dataStart - 4;
			ZipBinaryIO.WriteUInt32(crc, buffer, ref crcPosition);

			isDirty = false;
		}
	}
}
