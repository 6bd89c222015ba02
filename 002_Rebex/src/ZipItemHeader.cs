using System;
using System.Collections.Generic;
using System.Text;
using Rebex.IO.Compression;

// omit XML flag of the documentation
#pragma warning disable 1591
/// <summary>
/// Extra fields of a ZIP item header.
/// </summary>
internal class ZipItemHeader
{
	#region Private Fields

	// ZIP item.
	private IZipEntry entry;

	// raw content of the field
	private byte[] rawData;

	// length of Extra Fields.
	private ushort dataLength;

	// needs to be recalculated?
	private bool isModified;

	// list of unknown fields
	private List<UnknownExtraField> unknownFields;

	// array of known fields
	private ExtraField[] fields;

	#endregion

	#region Extra Fields

	/// <summary>
	/// Zip extra field - AES Extra Data Field
	/// </summary>
	public AesExtraField Aes
	{
		get { return this.fields[0] as AesExtraField; }
		set { this.fields[0] = value; }
	}

	///<summary>
	///Zip extra field - NTFS Extra Field
	///</summary>
	public NtfsExtraField Ntfs
	{
		get { return this.fields[1] as NtfsExtraField; }
		set { this.fields[1] = value; }
	}

	///<summary>
	///Zip extra field - ZIP64 Extended Information extra field
	///</summary>
	public Zip64ExtraField Zip64
	{
		get { return this.fields[2] as Zip64ExtraField; }
		set { this.fields[2] = value; }
	}

	/// <summary>
	/// Zip extra field - ASi Unix Extra Field
	/// </summary>
	public AsiUnixExtraField Unix
	{
		get { return this.fields[3] as AsiUnixExtraField; }
		set { this.fields[3] = value; }
	}

	///<summary>
	///Zip extra field - empty space
	///</summary>
	public EmptySpaceExtraField EmptySpace
	{
		get { return this.fields[4] as EmptySpaceExtraField; }
		set { this.fields[4] = value; }
	}

	///<summary>
	///Zip extra field - Strong Encryption Header
	///</summary>
	public StrongEncryptionExtraField StrongEncryption
	{
		get { return this.fields[5] as StrongEncryptionExtraField; }
		set { this.fields[5] = value; }
	}

	#endregion

	///<summary>
	///Length of the extra fields, Read-Only
	///</summary>
    public ushort DataLength
    {
        get { return this.dataLength; }
    }

    /// <summary>
    /// Private constructor with all possible Extra Fields.
    /// </summary>
    private ZipItemHeader(IZipEntry entry, ushort length)
	{
        this.entry = entry;

        fields = new ExtraField[6];

        rawData = new byte[length];

        unknownFields = new List<UnknownExtraField>();
        dataLength = length;
    }

    public ZipItemHeader(IZipEntry entry)
        : this(entry, 0)
	{
	}

	// parse the header
	public ZipItemHeader(IZipEntry entry, LittleEndianReader reader, ushort length)
		: this(entry, length)
	{
		if (length == 0)
			return;

		// load field content
		reader.Read(this.rawData, 0, length);

		int offset = 0;

		while (offset < length)
		{
			// get type-size pair
			if (offset + 4 > length)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

			UInt16 tag = BinaryIo.ReadUInt16(this.rawData, ref offset);
			UInt16 size = BinaryIo.ReadUInt16(this.rawData, ref offset);

			// Each field must fit in the block. Field parsers rely on this and do not check
			// against the array end.
			if (offset + size > length)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

			// parse the type of extra field
			switch (tag)
			{
				// Zip64 extended information extra field
				case 0x0001:
					this.Zip64 = new Zip64ExtraField(this, ref offset, size);
					break;
				// NTFS
				case 0x000a:
					this.Ntfs = new NtfsExtraField(this, ref offset, size);
					break;
				// AES Extra data
				case 0x9901:
					this.Aes = new AesExtraField(this, ref offset, size);
					break;
				// Strong Encryption Header
				case 0x0017:
					this.StrongEncryption = new StrongEncryptionExtraField(this, ref offset, size);
					break;
				// ASi Unix
				case 0x756e:
					// Passes the bytes remaining after this header so the Unix parser can tell
					// whether a trailing CRC would fit.
					this.Unix = new AsiUnixExtraField(this, ref offset, size, length - offset);
					break;
				// empty space
				case 0x5852:
					// offset points to the start of the field
					int reset = offset;
					this.EmptySpace = new EmptySpaceExtraField(this, ref offset, size);
					if (this.EmptySpace.HasSignature)
						break;

					// not ours, keep it as unknown field
					this.EmptySpace = null;
					offset = reset;
					this.unknownFields.Add(new UnknownExtraField(this, ref offset, size));
					break;

				default:
					// for Unknown Fields
					this.unknownFields.Add(new UnknownExtraField(this, ref offset, size));
					break;
			}
		}
	}

	// Fill the bytearray with
	// the actual Property values.
	private void Rebuild()
	{
        // Nothing changed since the last build, so rawData already matches the fields.
        if (!isModified) return;
        isModified = false;

        // dataLength must equal the sum of all field lengths, because every mutator adjusts it. A
        // mismatch overruns or leaves a zero tail in this buffer.
        var exf = new byte[dataLength];

		// set the offset
		var cbo = 0;

		// add fields
		for (var i = 0; i < fields.Length; i++)
			if (fields[i] != null)
            {
                // Unchanged fields are copied from the old raw bytes. Their offset is then moved
                // to the new position, so later copies stay valid.
                if (fields[i].isPending)
                    fields[i].Serialize(exf, ref cbo);
                else
                    fields[i].CopyRawTo(exf, ref cbo);
            }

        // add unknown fields
        for (var i = 0; i < unknownFields.Count; i++)
			unknownFields[i].CopyRawTo(exf, ref cbo);

		// save
        rawData = exf;
    }

	/// <summary>
	/// Gets the raw bytes of the extra fields.
	/// </summary>
	/// <returns>Raw bytes.</returns>
	public byte[] GetData()
	{
		Rebuild();
		return rawData;
	}

	/// <summary>
	/// Writes the raw bytes of the extra fields.
	/// </summary>
	/// <param name="writer">byte output stream.</param>
	public void WriteTo(LittleEndianReader writer)
	{
		Rebuild();
		writer.Write(rawData, 0, rawData.Length);
	}

	/// <summary>
	/// Clones the extra fields for another item.
	/// </summary>
	/// <returns>New extra field collection.</returns>
	public ZipItemHeader Clone(IZipEntry targetEntry, bool skipEmptySpace)
	{
		// Starts empty, and each copied field adds its own length to dataLength.
		var xvt = new ZipItemHeader(targetEntry, 0);

        if (this.Zip64 != null)
		xvt.Zip64 = this.Zip64.CloneFor(xvt);
        if (xvt.Zip64 != null)
        {
            xvt.dataLength += xvt.Zip64.length;
            xvt.isModified = true;
        }
        if (this.Aes != null)
        {
            // The AES field is recreated for the clone from the source field's settings, so the
            // clone owns its own field.
            xvt.Aes = new AesExtraField(xvt, this.Aes.Algorithm, (int)this.Aes.VendorVersion, this.Aes.ActualCompressionMethod);
            xvt.dataLength += xvt.Aes.length;
            xvt.isModified = true;
        }
        if (!skipEmptySpace)
		xvt.EmptySpace = EmptySpaceExtraField.Create(xvt);
        if (xvt.EmptySpace != null)
        {
            xvt.isModified = true;
            xvt.dataLength += xvt.EmptySpace.length;
        }

		return xvt;
	}

	/// <summary>
	/// Copy AES field from source to the destination.
	/// </summary>
	/// <param name="source">Source extra field collection.</param>
	public void MergeFrom(ZipItemHeader source)
	{
        // The old AES length is removed before the replacement is counted, so dataLength does not
        // double-count.
        if (this.Aes != null)
        {
            this.dataLength -= this.Aes.length;
            this.Aes = null;
        }

        if (source.Aes != null)
        {
            var cast = source.Aes;
            this.Aes = new AesExtraField(this, cast.Algorithm, (int)cast.VendorVersion, cast.ActualCompressionMethod);
            dataLength += this.Aes.length;
        }

        isModified = true;
	}

	/// <summary>
	/// Each Set method assumes its slot is empty. Calling one twice counts the length again.
	/// </summary>
	public void SetNtfsField()
	{
		this.Ntfs = new NtfsExtraField(this);
		dataLength += this.Ntfs.length;
		isModified = true;
	}

	public void SetZip64Field()
	{
		this.Zip64 = new Zip64ExtraField(this);
		dataLength += this.Zip64.length;
		isModified = true;
	}

	public void SetEmptySpaceField()
	{
		this.EmptySpace = EmptySpaceExtraField.Create(this);
		dataLength += this.EmptySpace.length;
		isModified = true;
	}

	public void RemoveEmptySpaceField()
	{
		// Requires an existing padding field, since its length is read before clearing.
		dataLength -= this.EmptySpace.length;
		this.EmptySpace = null;
		isModified = true;
	}

	/// <summary>
	/// Sets the encryption fields according to the given parameters.
	/// </summary>
	/// <param name="algorithm">Encryption algorithm used for encrypting the file.</param>
	/// <param name="vendorVersion">Vendor version.</param>
	/// <param name="method">Compression method.</param>
	public void SetAesField(EncryptionAlgorithm algorithm, int vendorVersion, CompressionMethod method)
	{
		// Zip20 needs no AES field, so nothing is added.
		if (algorithm == EncryptionAlgorithm.Zip20)
			return;

		this.Aes = new AesExtraField(this, algorithm, vendorVersion, method);

		dataLength += this.Aes.length;
		isModified = true;
	}

	#region ExtraField -> ProtectedImplementation

	/// <summary>
	/// Common base class for all extra fields.
	/// </summary>
	public abstract class ExtraField
	{
        #region Public Fields

        // offset of the extra header in the raw data
        public int offset;

        // length of the extra header including the type-size pair
        public ushort length;

        // shows changes made to the field
        public bool isPending;

        #endregion

        // parent
        protected ZipItemHeader owner;

        #region Public methods.

        /// <summary>
        /// Initializes a new instance of the <see cref="T:ExtraField"/> class.
        /// </summary>
        /// <param name="owner">parent extra field collection.</param>
        /// <param name="offset">Offset of the extra header.</param>
        /// <param name="length">Length of whole Extra Field header.</param>
        /// <param name="isPending">TrackChanges?</param>
        public ExtraField(ZipItemHeader owner, int offset, ushort length, bool isPending)
		{
			this.owner = owner;
            this.length = length;
            this.isPending = isPending;
            this.offset = offset;
		}

		/// <summary>
		/// Writes data of this field to a destination buffer from an offset.
		/// </summary>
		/// <param name="destination">Destination buffer where data are written to.</param>
		/// <param name="destIndex">Offset in the destination buffer from where to write data.</param>
		public abstract void Serialize(byte[] destination, ref int destIndex);

		/// <summary>
		/// Copies raw data of this field to a destination buffer from an offset.
		/// </summary>
		/// <param name="destination">Destination buffer where data are copied to.</param>
		/// <param name="destIndex">Offset in the destination buffer from where to copy data.</param>
		public virtual void CopyRawTo(byte[] destination, ref int destIndex)
		{
			// Copies the field as last placed in rawData, then records its new position for the
			// next rebuild.
			Array.Copy(owner.rawData, offset, destination, destIndex, length);
			offset = destIndex;
			destIndex += length;
		}

		#endregion
	}


	/// <summary>
	/// Contains ZIP unknown field header, size and data.
	/// Unknown extra fields are used unchanged.
	/// </summary>
	public class UnknownExtraField : ExtraField
	{
		/// <summary>
		/// The parser offset points just past the 4-byte tag/size pair, so the field starts 4 bytes
		/// earlier and spans size + 4.
		/// </summary>
		public UnknownExtraField(ZipItemHeader owner, ref int offset, ushort size)
			: base(owner, offset - 4, (ushort)(size + 4), false)
		{
			offset += size;
		}

		/// <inheritdoc/>
		public override void Serialize(byte[] destination, ref int destIndex)
		{
			// Unknown fields are never pending, so Rebuild only copies them raw.
			throw new ZipException("Cannot perform operation on FieldUnknown.", ArchiveProblemType.InternalError);
		}
	}

	/// <summary>
	/// ZIP64 Extended Information Extra Field.
	/// </summary>
	public class Zip64ExtraField : ExtraField
	{
		private Int64? uncompressedSize;

		/// <summary>
		/// Uncompressed size.
		/// </summary>
		public Int64? UncompressedSize
		{
			get { return uncompressedSize; }

			set
			{
				isPending = owner.isModified = true;
				uncompressedSize = value;
				UpdateLength();
			}
		}

		private Int64? compressedSize;

		/// <summary>
		/// Compressed size.
		/// </summary>
		public Int64? CompressedSize
		{
			get { return compressedSize; }
			set
			{
				isPending = owner.isModified = true;
				compressedSize = value;
				UpdateLength();
			}
		}

		private Int64? headerOffset;

		/// <summary>
		/// Offset of the local header.
		/// </summary>
		public Int64? HeaderOffset
		{
			get { return headerOffset; }
			set
			{
				isPending = owner.isModified = true;
				headerOffset = value;
				UpdateLength();
			}
		}

		private uint? diskStart;

		/// <summary>
		/// Gets the number of the disk on which the file starts.
		/// </summary>
		public uint? DiskStart
		{
			get { return diskStart; }
		}

		// Counts length of the field and changes lengths if necessary.
		private void UpdateLength()
		{
			var nfLength = 4;
			if (uncompressedSize != null) nfLength += 8;
			if (compressedSize != null) nfLength += 8;
			if (headerOffset != null) nfLength += 8;
			if (diskStart != null) nfLength += 4;
			// Keeps the owner's total in step. Example: setting only two sizes on a 4-byte field
			// grows it to 20 and the owner by 16.
			owner.dataLength = (ushort)(owner.dataLength - length + nfLength);
			length = (ushort)nfLength;
		}

		// Constructor for Initial field.
		private Zip64ExtraField(ZipItemHeader owner, ushort length)
			: base(owner, 0, length, true)
		{
		}

		// Constructor for Initial default field.
		public Zip64ExtraField(ZipItemHeader owner)
			: this(owner, 4)
		{
		}

		// Constructor for Parser
		public Zip64ExtraField(ZipItemHeader owner, ref int offset, ushort size) :
			base(owner, offset - 4, (ushort)(size + 4), false)
		{
			var zip = owner.entry;

			if (size == 0)
				return;

			byte[] exf = owner.rawData;

			// For local headers (uix) the common fixed sizes are tried first. After that, a value
			// is read only for each header field saturated at its maximum, in spec order.
			if (zip.uix)
			{
				if (size == 28)
				{
					this.uncompressedSize = BinaryIo.ReadInt64(exf, ref offset);
					this.compressedSize = BinaryIo.ReadInt64(exf, ref offset);
					this.headerOffset = BinaryIo.ReadInt64(exf, ref offset);
					this.diskStart = BinaryIo.ReadUInt32(exf, ref offset);
					return;
				}
				if (size == 24)
				{
					this.uncompressedSize = BinaryIo.ReadInt64(exf, ref offset);
					this.compressedSize = BinaryIo.ReadInt64(exf, ref offset);
					this.headerOffset = BinaryIo.ReadInt64(exf, ref offset);
					return;
				}
				if (size == 4)
				{
					this.diskStart = BinaryIo.ReadUInt32(exf, ref offset);
					return;
				}

				// Each sentinel-marked field must have its 8 (or 4) bytes left, otherwise the
				// archive is corrupt.
				if (zip.uiz == UInt32.MaxValue)
				{
					if (size < 8)
						throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
					this.uncompressedSize = BinaryIo.ReadInt64(exf, ref offset);
					size -= 8;
				}
				if (zip.uiy == UInt32.MaxValue)
				{
					if (size < 8)
						throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
					this.compressedSize = BinaryIo.ReadInt64(exf, ref offset);
					size -= 8;
				}
				if (zip.uja == UInt32.MaxValue)
				{
					if (size < 8)
						throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
					this.headerOffset = BinaryIo.ReadInt64(exf, ref offset);
					size -= 8;
				}
				if (zip.ujb == UInt16.MaxValue)
				{
					if (size < 4)
						throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
					this.diskStart = BinaryIo.ReadUInt32(exf, ref offset);
					size -= 4;
				}
			}
			else
			{
				if (size == 16)
				{
					this.uncompressedSize = BinaryIo.ReadInt64(exf, ref offset);
					this.compressedSize = BinaryIo.ReadInt64(exf, ref offset);
					return;
				}
				// An 8-byte field with neither size saturated is accepted only when it repeats one
				// of the 32-bit sizes. Nothing is stored then.
				if (size == 8)
				{
					var value = BinaryIo.ReadInt64(exf, ref offset);
					if (zip.uiz == UInt32.MaxValue && zip.uiy != UInt32.MaxValue)
					{
						this.uncompressedSize = value;
						return;
					}
					if (zip.uiz != UInt32.MaxValue && zip.uiy == UInt32.MaxValue)
					{
						this.compressedSize = value;
						return;
					}
					// Both sizes saturated means both are needed, so 8 bytes cannot be enough.
					if (zip.uiz == UInt32.MaxValue && zip.uiy == UInt32.MaxValue)
						throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
					if (zip.uiz == value || zip.uiy == value)
						return;
					throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
				}
			}

			// Bytes left unconsumed mean the field does not match the header's sentinels.
			if (size != 0)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
		}

		/// <summary>
		/// Clones the sizes of this field into a new field.
		/// </summary>
		/// <returns>New field, or null when there are no sizes.</returns>
		public Zip64ExtraField CloneFor(ZipItemHeader newOwner)
		{
			// Only the two sizes are carried over. The header offset and disk start belong to the
			// source entry's position.
			var fieldSize = (ushort)4;
			if (this.uncompressedSize != null) fieldSize += 8;
			if (this.compressedSize != null) fieldSize += 8;

			// A field without sizes is not worth cloning, so the caller gets null and adds no
			// length.
			if (fieldSize == 4)
				return null;

			return new Zip64ExtraField(newOwner, fieldSize) { uncompressedSize = this.uncompressedSize, compressedSize = this.compressedSize };
		}

		/// <inheritdoc/>
		public override void Serialize(byte[] destination, ref int destIndex)
		{
			this.offset = destIndex;

			// tag
			BinaryIo.WriteUInt16(0x0001, destination, ref destIndex);

			// size
			BinaryIo.WriteUInt16((UInt16)(this.length - 4), destination, ref destIndex);

			// values
			if (this.uncompressedSize != null) BinaryIo.WriteInt64((Int64)this.uncompressedSize, destination, ref destIndex);
			if (this.compressedSize != null) BinaryIo.WriteInt64((Int64)this.compressedSize, destination, ref destIndex);
			if (this.headerOffset != null) BinaryIo.WriteInt64((Int64)this.headerOffset, destination, ref destIndex);
			if (this.diskStart != null) BinaryIo.WriteUInt32((UInt32)this.diskStart, destination, ref destIndex);

			this.isPending = false;
		}
	}

	/// <summary>
	/// Extra field reserving empty space.
	/// </summary>
	public class EmptySpaceExtraField : ExtraField
	{
		// private field
		private bool hasSignature;

		/// <summary>
		/// True when the field carries the expected signature.
		/// </summary>
		public bool HasSignature
		{
			get { return this.hasSignature; }
			private set { this.hasSignature = value; }
		}

		// private field
		private UInt16 emptySpaceLength;

		/// <summary>
		/// Gets and sets the length of empty space at the end of the ExtraField.
		/// </summary>
		public UInt16 EmptySpaceLength
		{
			get { return this.emptySpaceLength; }
			set
			{
				// Setting the same value changes nothing, which also avoids touching the lengths.
				if (emptySpaceLength == value)
					return;
				// For local headers (uix) the padding length must stay fixed.
				if (owner.entry.uix)
					throw new ZipException("Cannot perform operation. Setting EmptySpaceLength is not valid for local headers.", ArchiveProblemType.InternalError);

				// adjust lengths
				var lenDiff = value - emptySpaceLength;

				// also add 4 (tag,size) bytes if not set
				// when length is nonzero and old size is zero
				if (emptySpaceLength == 0)
					lenDiff += 4;

				// or subtract 4 (tag,size) bytes if not necessary
				// when length is zero and old size isn't zero
				else if (value == 0)
					lenDiff -= 4;

				this.length = (UInt16)(this.length + lenDiff);
				owner.dataLength = (UInt16)(owner.dataLength + lenDiff);
				emptySpaceLength = value;

				isPending = owner.isModified = true;
			}
		}

		// constructor used when generating extra field
		public EmptySpaceExtraField(ZipItemHeader owner)
			: base(owner, 0, 8, true)
		{
			this.HasSignature = true;
		}

		// constructor used when parsing has to be made
		public EmptySpaceExtraField(ZipItemHeader owner, ref int offset, ushort size)
			: base(owner, offset - 4, (ushort)(size + 4), false)
		{
			var exf = owner.rawData;

			// The payload is the 4-byte signature followed by tag/size records. Only tag 1 counts
			// as padding, and any other tag or signature marks the field as foreign.
			while (size >= 4)
			{
				if (!this.HasSignature)
				{
					// A missing signature returns at once, leaving offset mid-field. The caller
					// rewinds and re-parses it as unknown.
					if (0x31786252u != BinaryIo.ReadUInt32(exf, ref offset))
						return;

					// field is present
					this.HasSignature = true;
					size -= 4;
					if (size < 4) break;
				}

				var tag = BinaryIo.ReadUInt16(exf, ref offset);
				var siz = BinaryIo.ReadUInt16(exf, ref offset);
				size -= 4;

				// A sub-record running past the field is corruption rather than foreign data.
				if (siz > size)
					throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

				size -= siz;

				if (tag != 0x0001)
				{
					this.HasSignature = false;
					return;
				}

				// With several tag-1 records, only the last one's length is kept.
				this.emptySpaceLength = siz;
				offset += siz;
			}

			// is there anything left?
			if (size == 0)
				return;

			throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));
		}

        /// <summary>
        /// Creates a new empty space field.
        /// </summary>
        /// <param name="owner">Owner extra field collection.</param>
        /// <returns>New field.</returns>
        public static EmptySpaceExtraField Create(ZipItemHeader owner)
		{
			var zf = new EmptySpaceExtraField(owner);
			// The field totals 16 bytes by default: 8 of header and signature, 4 of sub-record
			// header, and 4 bytes of padding.
			zf.emptySpaceLength = (UInt16)(16 - zf.length);
			zf.length += (UInt16)(4 + zf.emptySpaceLength);
			return zf;
		}

		/// <inheritdoc/>
        public override void Serialize(byte[] destination, ref int destIndex)
		{
			this.offset = destIndex;

			// field header
			BinaryIo.WriteUInt16(0x5852, destination, ref destIndex);
			BinaryIo.WriteUInt16((UInt16)(this.length - 4), destination, ref destIndex);
			BinaryIo.WriteUInt32(0x31786252u, destination, ref destIndex);

			// empty space
			if (this.EmptySpaceLength > 0)
			{
				BinaryIo.WriteUInt16(1, destination, ref destIndex);
				BinaryIo.WriteUInt16(this.EmptySpaceLength, destination, ref destIndex);
				// The padding bytes are skipped, not written. They remain whatever the destination
				// buffer holds, which is zeros in a fresh Rebuild buffer.
				destIndex += this.EmptySpaceLength;
			}

			this.isPending = false;
		}
	}

	/// <summary>
	/// ZIP NTFS Extra Field.
	/// </summary>
	public class NtfsExtraField : ExtraField
	{
		#region Private Fields

		// private field
		private DateTime? lastModified;

		// private field
		private DateTime? lastAccess;

		// private field
		private DateTime? creation;

		// length of the times attribute, -1 when missing
		private int timesLength;

		// other attributes
		private List<UnknownExtraField> otherTags;

		#endregion

		#region Header bit flags

		// true when modification time is set
		public bool HasLastModified
		{
			get { return timesLength >= 8; }
		}

		// true when access time is set
		public bool HasLastAccess
		{
			get { return timesLength >= 16; }
		}

		// true when creation time is set
		public bool HasCreation
		{
			get { return timesLength >= 24; }
		}

		#endregion

		/// <summary>
		/// Modification date and time.
		/// </summary>
		public DateTime? LastModified
		{
			get { return this.lastModified; }

			set
			{
				// For local headers (uix) any time can be set, and the times block grows to all
				// three. Otherwise only times already present can change, because the length is
				// fixed.
				bool eof = owner.entry.uix;

				if (!eof && !HasLastModified)
					throw new ZipException("Cannot perform operation. Last modification date is not present.", ArchiveProblemType.InternalError);

				isPending = owner.isModified = true;
				// MinValue is treated as unset, the same as null, and is written as a zero file
				// time.
				lastModified = (value == null || value == DateTime.MinValue) ? null : value;

				if (eof)
					EnsureAllTimes();
			}
		}

		/// <summary>
		/// Access date and time.
		/// </summary>
		public DateTime? LastAccess
		{
			get { return this.lastAccess; }

			set
			{
				bool eof = owner.entry.uix;

				if (!eof && !HasLastAccess)
					throw new ZipException("Cannot perform operation. Last access date is not present.", ArchiveProblemType.InternalError);

				isPending = owner.isModified = true;
				lastAccess = (value == null || value == DateTime.MinValue) ? null : value;

				if (eof)
					EnsureAllTimes();
			}
		}

		/// <summary>
		/// Creation date and time.
		/// </summary>
		public DateTime?  Creation
		{
			get { return this.creation; }

			set
			{
				bool eof = owner.entry.uix;

				if (!eof && !HasCreation)
					throw new ZipException("Cannot perform operation. Creation date is not present.", ArchiveProblemType.InternalError);

				isPending = owner.isModified = true;
				creation = (value == null || value == DateTime.MinValue) ? null : value;

				if (eof)
					EnsureAllTimes();
			}
		}

		#region Constructors

		// makes room for all three times
		private void EnsureAllTimes()
		{
            if (timesLength == 24)
                return;

            // the whole times attribute including its header when missing
            var growth = timesLength < 0 ? 28 : 24 - timesLength;

			length = (UInt16)(length + growth);
			owner.dataLength = (UInt16)(owner.dataLength + growth);
			timesLength = 24;
		}

		// initial NTFS Extra Field
		public NtfsExtraField(ZipItemHeader owner)
			: base(owner, 0, 36, true)
		{
			timesLength = 24;
		}

		// Parser
		public NtfsExtraField(ZipItemHeader owner, ref int offset, ushort size)
			: base(owner, offset - 4, (ushort)(size + 4), false)
		{
			var exf = owner.rawData;

			var fieldEnd = offset + size;

			if (size < 4)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

			// skip reserved bytes
			offset += 4;
			timesLength = -1;

			while (offset < fieldEnd)
			{
				// Accessing out of bounds
				if (offset + 4 > fieldEnd)
					throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

				var tag = BinaryIo.ReadUInt16(exf, ref offset);
				var tagSize = BinaryIo.ReadUInt16(exf, ref offset);

				// Second check for Accessing out of bounds
				if (offset + tagSize > fieldEnd)
					throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

				if (tag == 0x0001)
				{
					// The times are stored in order: modified, access, creation. The count of
					// 8-byte slots follows from tagSize.
					timesLength = tagSize;

					// at most three times of 8 bytes each
					if (tagSize > 24 || (tagSize & 0x7) != 0)
						throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

					if (this.HasLastModified) this.lastModified = Create(exf, ref offset);
					if (this.HasLastAccess) this.lastAccess = Create(exf, ref offset);
					if (this.HasCreation) this.creation = Create(exf, ref offset);
				}
				else
				{
					if (otherTags == null) otherTags = new List<UnknownExtraField>();
					otherTags.Add(new UnknownExtraField(owner, ref offset, tagSize));
				}
			}
		}

		/// <summary>
		/// Reads a file time.
		/// </summary>
		/// <param name="data"> Array of zip header including extra field.</param>
		/// <param name="offset"> Actual position in this array.</param>
		/// <returns> Date, or null when zero.</returns>
		private static DateTime? Create(byte[] data, ref int offset)
		{
			var time = BinaryIo.ReadInt64(data, ref offset);
			// A zero file time means no date.
			return time == 0 ? (DateTime?)null : DateTime.FromFileTime(time);
		}

		#endregion

		/// <inheritdoc/>
		public override void Serialize(byte[] destination, ref int destIndex)
		{
            offset = destIndex;

			// field header
			BinaryIo.WriteUInt16(0x000a, destination, ref destIndex);
			BinaryIo.WriteUInt16((UInt16)(this.length - 4), destination, ref destIndex);

			// reserved
			BinaryIo.WriteUInt32(0, destination, ref destIndex);

			// times attribute
			if (timesLength > 0)
			{
				BinaryIo.WriteUInt16(1, destination, ref destIndex);
				BinaryIo.WriteUInt16((UInt16)timesLength, destination, ref destIndex);

				// actual date and time
				if (this.HasLastModified) Create(this.lastModified, destination, ref destIndex);
				if (this.HasLastAccess) Create(this.lastAccess, destination, ref destIndex);
				if (this.HasCreation) Create(this.creation, destination, ref destIndex);
			}

			if (this.otherTags != null)
			{
				for (var i = 0; i < this.otherTags.Count; i++)
					this.otherTags[i].CopyRawTo(destination, ref destIndex);
			}

			this.isPending = false;
		}

		private static void Create(DateTime? time, byte[] destination, ref int destIndex)
		{
			if (!time.HasValue || time.GetValueOrDefault() == DateTime.MinValue)
			{
				BinaryIo.WriteInt64(0, destination, ref destIndex);
				return;
			}

			var fileTime = time.Value;
			BinaryIo.WriteInt64(fileTime.ToFileTime(), destination, ref destIndex);
		}
	}

	/// <summary>
	/// ZIP Strong Encryption Header.
	/// </summary>
	public class StrongEncryptionExtraField : ExtraField
	{
		/// <summary>
		/// Encryption algorithm.
		/// </summary>
		public EncryptionAlgorithm Algorithm
		{
			get { return this.algorithm; }
			private set { this.algorithm = value; }
		}

		private EncryptionAlgorithm algorithm;

		/// <summary>
		/// Encryption flags.
		/// </summary>
		public ArchiveEntryKind Flags
		{
			get { return this.flags; }
			private set { this.flags = value; }
		}

		private ArchiveEntryKind flags;

		/// <summary>
		/// Key length.
		/// </summary>
		public int KeyLength
		{
			get { return this.keyLength; }
			private set { this.keyLength = value; }
		}

		private Int32 keyLength;

		// constructor used when loading
		private StrongEncryptionExtraField(ZipItemHeader owner, ushort length)
			: base(owner, 0, length, true)
		{
		}

		// constructor used when parsing has to be made
		public StrongEncryptionExtraField(ZipItemHeader owner, ref int offset, ushort size)
			: base(owner, offset - 4, (ushort)(size + 4), false)
		{
			if (size < 8)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

			var exf = owner.rawData;
			// The format word is read only to advance. Serialize always writes 0x0002 in its
			// place.
			BinaryIo.ReadUInt16(exf, ref offset);

			switch ((AesKeyStrength)BinaryIo.ReadUInt16(exf, ref offset))
			{
				case AesKeyStrength.xiw:
					Algorithm = EncryptionAlgorithm.Aes128;
					break;
				case AesKeyStrength.xix:
					Algorithm = EncryptionAlgorithm.Aes192;
					break;
				case AesKeyStrength.xiy:
					Algorithm = EncryptionAlgorithm.Aes256;
					break;

				default:
					Algorithm = EncryptionAlgorithm.Unknown;
					break;
			}

			KeyLength = BinaryIo.ReadUInt16(exf, ref offset);
			Flags = (ArchiveEntryKind)BinaryIo.ReadUInt16(exf, ref offset);

			// Skips the variable part past the 8 known bytes, keeping the outer parse loop
			// aligned.
			offset += (size - 8);
		}

		/// <inheritdoc/>
		public override void Serialize(byte[] destination, ref int destIndex)
		{
			// Bytes past the fixed 12-byte prefix are not modelled. When the old range still lies
			// inside rawData, they are copied from it unchanged before the prefix is rewritten.
			var slen = this.owner.rawData.Length;
			var end = this.offset + this.length;
			if (slen >= end)
				Array.Copy(this.owner.rawData, this.offset + 12, destination, destIndex + 12, this.length - 12);

			this.offset = destIndex;
			// signature
			BinaryIo.WriteUInt16(0x0017, destination, ref destIndex);
			// length
			BinaryIo.WriteUInt16((UInt16)(this.length - 4), destination, ref destIndex);
			// format
			BinaryIo.WriteUInt16(0x0002, destination, ref destIndex);
			// algorithm
			BinaryIo.WriteUInt16((UInt16)this.Algorithm, destination, ref destIndex);
			// key length
			BinaryIo.WriteUInt16((UInt16)this.KeyLength, destination, ref destIndex);
			// flags
			BinaryIo.WriteUInt16((UInt16)this.Flags, destination, ref destIndex);
			// skip the rest
			destIndex = this.offset + this.length;

			this.isPending = false;
		}
	}

	/// <summary>
	/// ZIP AES Extra Field.
	/// </summary>
	public class AesExtraField : ExtraField
	{
		/// <summary>
		/// Vendor version.
		/// </summary>
		public UInt16 VendorVersion
		{
			get { return this.vendorVersion; }
		}

		// private field
		private ushort vendorVersion;

		/// <summary>
		/// Encryption algorithm.
		/// </summary>
		public EncryptionAlgorithm Algorithm
		{
			get { return this.algorithm; }
		}

		// private field
		private EncryptionAlgorithm algorithm;

		/// <summary>
		/// Compression Method of file
		/// </summary>
		public CompressionMethod ActualCompressionMethod
		{
			get { return this.actualCompressionMethod; }
		}

		// private field
		private CompressionMethod actualCompressionMethod;

		// constructor used when loading
		private AesExtraField(ZipItemHeader owner, ushort length)
			: base(owner, 0, length, true)
		{
		}

		// constructor used when generating extra field
		public AesExtraField(ZipItemHeader owner, EncryptionAlgorithm algorithm, int vendorVersion, CompressionMethod method)
			: this(owner, 11) // header + version + signature + strength + method
		{
			this.algorithm = algorithm;
			this.vendorVersion = (UInt16)vendorVersion;
			this.actualCompressionMethod = method;
		}

		// constructor used when parsing has to be made
		public AesExtraField(ZipItemHeader owner, ref int offset, ushort size)
			: base(owner, offset - 4, (ushort)(size + 4), false)
		{
			if (size < 7)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

			byte[] exf = owner.rawData;

			this.vendorVersion = BinaryIo.ReadUInt16(exf, ref offset);
			var signature = BinaryIo.ReadUInt16(exf, ref offset);
			byte strg = exf[offset++];

			// Strength is read only under the expected signature. Otherwise the algorithm keeps
			// its default value.
			if (signature == 0x4541)
			{
				switch (strg)
				{
					case 0x01:
						this.algorithm = EncryptionAlgorithm.Aes128;
						break;

					case 0x02:
						this.algorithm = EncryptionAlgorithm.Aes192;
						break;

					case 0x03:
						this.algorithm = EncryptionAlgorithm.Aes256;
						break;

					default:
						this.algorithm = EncryptionAlgorithm.Unknown;
						break;
				}
			}

			actualCompressionMethod = (CompressionMethod)BinaryIo.ReadUInt16(exf, ref offset);

			// Skips vendor data past the 7 known bytes, so the next tag starts at the right
			// offset.
			offset += (size - 7);
		}

		/// <inheritdoc/>
		public override void Serialize(byte[] destination, ref int destIndex)
		{
			// The same as the strong-encryption field: bytes beyond the 11 modelled ones are
			// carried over from the old raw data when they still fit.
			var slen = this.owner.rawData.Length;
			var end = this.offset + this.length;
			if (slen >= end)
				Array.Copy(this.owner.rawData, this.offset + 11, destination, destIndex + 11, this.length - 11);

			this.offset = destIndex;
			// AES Extra Data
			BinaryIo.WriteUInt16(0x9901, destination, ref destIndex);
			// length of data
			BinaryIo.WriteUInt16((UInt16)(this.length - 4), destination, ref destIndex);
			// vendor version
			BinaryIo.WriteUInt16(this.vendorVersion, destination, ref destIndex);
			// signature and encryption strength
			switch (this.algorithm)
			{
				// Zip20 writes no signature or strength. The field is then 3 bytes short of its
				// length and the final jump skips the gap. SetAesField never creates a Zip20
				// field.
				case EncryptionAlgorithm.Zip20:
					break;

				case EncryptionAlgorithm.Aes128:
					BinaryIo.WriteUInt16(0x4541, destination, ref destIndex);
					destination[destIndex++] = 0x01;
					break;

				case EncryptionAlgorithm.Aes192:
					BinaryIo.WriteUInt16(0x4541, destination, ref destIndex);
					destination[destIndex++] = 0x02;
					break;

				case EncryptionAlgorithm.Aes256:
					BinaryIo.WriteUInt16(0x4541, destination, ref destIndex);
					destination[destIndex++] = 0x03;
					break;

				default:
					throw new ZipException("Cannot perform operation. Invalid encryption algorithm.", ArchiveProblemType.InternalError);
			}
			// Compression Method
			BinaryIo.WriteUInt16((UInt16)actualCompressionMethod, destination, ref destIndex);
			// Jumps over any carried-over tail, so a field longer than 11 bytes keeps its declared
			// length.
			destIndex = this.offset + this.length;
			this.isPending = false;
		}
	}

	/// <summary>
	/// ASi Unix Extra Field
	/// </summary>
	public class AsiUnixExtraField : ExtraField
	{
		#region Public version of Fields 


		/// <summary>
		/// Device number of a special file.
		/// </summary>
		public long? DeviceNumber
		{
			get
			{
				if (!UnixFileModes.IsSpecialFile((int)Mode))
					return null;

				return (long)Device;
			}
		}

		/// <summary>
		/// Target of a symbolic link.
		/// </summary>
		public string SymlinkTarget
		{
			get
			{
				if (!UnixFileModes.IsSymbolicLink((int)Mode))
					return null;

				return LinkPath;
			}
		}

		#endregion


		#region Private Headers 


		// CRC of the field
		private uint crcValue;

		// private field
		private ushort mode;

		// private field
		private uint device;

		// private field
		private ushort userId;

		// private field
		private ushort groupId;

		// private field
		private string linkPath;

		#endregion

		#region Public Header Accessors


		/// <summary>
		/// Unix file mode.
		/// </summary>
		public ushort Mode
		{
			get { return this.mode; }
			private set { this.mode = value; }
		}

		/// <summary>
		/// Device field.
		/// </summary>
		public uint Device
		{
			get { return this.device; }
			private set { this.device = value; }
		}

		/// <summary>
		/// Unix UID defining owner of file.
		/// </summary>
		public ushort UserId
		{
			get { return this.userId; }
			private set { this.userId = value; }
		}

		/// <summary>
		/// Unix GID defining owner group of the file.
		/// </summary>
		public ushort GroupId
		{
			get { return this.groupId; }
			private set { this.groupId = value; }
		}

		/// <summary>
		/// Link path of the file.
		/// </summary>
		public string LinkPath
		{
			get { return this.linkPath; }
			private set { this.linkPath = value; }
		}

		#endregion

		// constructor used when loading
		private AsiUnixExtraField(ZipItemHeader owner, ushort length)
			: base(owner, 0, length, true)
		{
		}

		// constructor used when generating extra field
		public AsiUnixExtraField(ZipItemHeader owner, int mode, int userId, int groupId, int device, string linkPath)
			: this(owner, (ushort)(18 + linkPath.Length))
		{
			// The length is checked after the base constructor has already cast it to ushort. The
			// check compares characters, while Serialize writes encoded bytes.
			if (linkPath.Length + 18 > UInt16.MaxValue)
				throw new ZipException("Cannot perform operation. Symlink path is too long.", ArchiveProblemType.OperationFailure);

			Mode = (ushort)mode;
			UserId = (ushort)userId;
			GroupId = (ushort)groupId;
			Device = (UInt32)device;
			LinkPath = linkPath;
		}

		// constructor used when parsing has to be made
		public AsiUnixExtraField(ZipItemHeader owner, ref int offset, ushort size, int available)
			: base(owner, offset - 4, (ushort)(size + 4), false)
		{
			var exf = owner.rawData;

			// Keeps the start of the data, where the CRC sits. The checksum covers the bytes from
			// off + 4 onward.
			var off = offset;

			crcValue = BinaryIo.ReadUInt32(exf, ref offset); // the CRC - 4 bytes
			Mode = BinaryIo.ReadUInt16(exf, ref offset);
			Device = BinaryIo.ReadUInt32(exf, ref offset);
			UserId = BinaryIo.ReadUInt16(exf, ref offset);
			GroupId = BinaryIo.ReadUInt16(exf, ref offset);

			bool headerContainsCrc;

			// The CRC may count toward the data only when 4 more bytes remain after the declared
			// field. The exception is when the field ends exactly at the block end. Example: size
			// 10, available 14 gives true.
			if (size + 4 == available)
				headerContainsCrc = true;
			else
				headerContainsCrc = (size + 4 <= available - 4);

			// A declared size under 14 cannot hold mode, device, UID and GID. The field is then
			// grown by 4 bytes, but only when those bytes exist.
			bool tooShort = size < 14;
			if (tooShort)
			{
				if (!headerContainsCrc)
					throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

				size += 4;
				length += 4;
			}

			var crc = new Crc32();
			crc.Update(exf, off + 4, size - 4);

			// The stored CRC is complemented, so it is compared against the inverted checksum.
			// When it fails, the next 4 bytes after the declared size are tried as well, which
			// accepts writers whose declared size is 4 short of the data the CRC covers.
			if (crcValue != (uint)~crc.Checksum)
			{
				// include the following bytes
				if (!tooShort && headerContainsCrc)
					crc.Update(exf, off + size, 4);

				if (crcValue != (uint)~crc.Checksum)
					throw new ZipException("Invalid or corrupted ZIP archive. CRC-32 check of the ASi Unix Extra Field failed.", new ZipException("Corrupted extra field in ZIP item header.", ArchiveProblemType.CorruptedArchive));

				// The extra 4 bytes became part of the field, so size and length grow to match,
				// and the parser offset is later moved past them.
				size += 4;
				length += 4;
			}

			// Any bytes after the 14 fixed ones are the link path, decoded with the entry's text
			// encoding.
			if (size > 14)
			{
				this.LinkPath = BinaryCodec.dqq(exf, ref offset, size - 14, owner.entry.ujc);
				return;
			}
			this.LinkPath = System.String.Empty;
		}

		/// <inheritdoc/>
		public override void Serialize(byte[] destination, ref int destIndex)
		{
			this.offset = destIndex;

			// header
			BinaryIo.WriteUInt16(0x756e, destination, ref destIndex);

			// length of data
			BinaryIo.WriteUInt16((UInt16)(this.length - 4), destination, ref destIndex);

			// crc placeholder
			destIndex += 4;
			var crcOffset = destIndex;

			// mode
			BinaryIo.WriteUInt16(Mode, destination, ref destIndex);

			// device
			BinaryIo.WriteUInt32(Device, destination, ref destIndex);

			// UID
			BinaryIo.WriteUInt16(UserId, destination, ref destIndex);

			// GID
			BinaryIo.WriteUInt16(GroupId, destination, ref destIndex);

			// link path
			if (LinkPath.Length > 0)
			{
				var nameByte = this.owner.entry.ujc.GetBytes(LinkPath);
				Array.Copy(nameByte, 0, destination, destIndex, nameByte.Length);
				destIndex += nameByte.Length;
			}

			// compute CRC
			var crc = new Crc32();
			crc.Update(destination, crcOffset, destIndex - crcOffset);
			// The stored CRC is complemented, matching the parser's comparison.
			crcValue = (uint)~crc.Checksum;

			crcOffset -= 4;
			BinaryIo.WriteUInt32(crcValue, destination, ref crcOffset);

			this.isPending = false;
		}
	}

	#endregion
#pragma warning restore 1591
}
