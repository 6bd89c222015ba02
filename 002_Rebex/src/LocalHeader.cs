/*
 * Models a ZIP entry's local file header, tied to a ZipEntry that supplies the central-directory
 * values, the archive stream and the archive start. A header is filled either by ReadLocalHeader,
 * which parses it and checks it against the central values, or by InitializeFromCentral for a new
 * record; PrepareZip64 then copies the final CRC and sizes before writing. UIheaderLength
 * remembers how many bytes the header occupies in the archive. Comparing it and the current offset
 * with LocalHeaderLength and OriginalHeaderPosition decides whether the header can be rewritten in
 * place (WriteHeaderAtOffset) or must be moved (MoveHeader). Setters raise bHeaderDataChanged and
 * each write clears it.
 */
using System;
using System.IO;
using Rebex.IO.Compression;

class LocalHeader : IZipEntry {
  ZipVersion objVersion;
  EntryFlags objFlags;
  CompressionMethod objCompressionMethod;
  UInt32 UIlastModifiedTime;
  uint UIcrc32;
  long ULcompressedSize;
  long ULuncompressedSize;
  ushort UIfilenameLength;
  ushort UIextraFieldLength;
  byte[] ByteFilename;
  ZipItemHeader objExtraFields;
  DataDescriptor objDataDescriptor;
  ZipEntry objEntry;
  long ULlocalHeaderOffset;
  /// <summary>
  /// Bytes the header occupies in the archive. It is zero until ReadLocalHeader or
  /// InitializeFromCentral sets it, and is then compared with LocalHeaderLength to detect a change
  /// of layout.
  /// </summary>
  uint UIheaderLength;

  /// <summary>
  /// Set by the setters that alter header contents, and cleared only once WriteLocalHeader has
  /// written the header.
  /// </summary>
  bool bHeaderDataChanged;

  /// <summary>
  /// Absolute offset where the header started when this object was created; ULlocalHeaderOffset
  /// moves away from it only through MoveHeader.
  /// </summary>
  public long OriginalHeaderPosition;

  /// <summary>
  /// These members read objDataDescriptor, so they are usable only after the header has been read
  /// or initialized; a default descriptor adds 0.
  /// </summary>
  public long DataWithDescriptorLength { get { return this.ULcompressedSize + this.objDataDescriptor.DescriptorLength; } }
  // beginning of local header
  public long LocalHeaderPosition { get { return this.ULlocalHeaderOffset; } }
  public uint HeaderLength { get { return this.UIheaderLength; } }
  /// <summary>
  /// A length, not a stream position: the stored header length plus the data plus the descriptor,
  /// without ULlocalHeaderOffset.
  /// </summary>
  public long RecordEndPosition { get { return this.UIheaderLength + this.ULcompressedSize + this.objDataDescriptor.DescriptorLength; } }
  // data header lengths
  public uint LocalHeaderLength { get { return 30u + this.UIfilenameLength + this.UIextraFieldLength; } }
  public long EntryTotalLength { get { return this.LocalHeaderLength + this.ULcompressedSize + this.objDataDescriptor.DescriptorLength; } }
  // position of actual compressed data
  public long DataStartPosition { get { return this.ULlocalHeaderOffset + this.UIheaderLength; } }
  // position of trailing data descriptor
  public long DescriptorPosition { get { return this.ULlocalHeaderOffset + this.UIheaderLength + this.ULcompressedSize; } }
  // position after end of data
  public long EntryEndPosition { get { return this.ULlocalHeaderOffset + this.UIheaderLength + this.ULcompressedSize + this.objDataDescriptor.DescriptorLength; } }
  public long OriginalDataStartPosition { get { return this.OriginalHeaderPosition + this.LocalHeaderLength; } }
  public long OriginalDataOffset { get { return this.OriginalHeaderPosition + this.LocalHeaderLength; } }
  public long OriginalEntryEndPosition { get { return this.OriginalHeaderPosition + this.LocalHeaderLength + this.ULcompressedSize + this.objDataDescriptor.DescriptorLength; } }

  /// <summary>
  /// True when the header was moved, or when, at its original offset, its current contents need a
  /// different length than it occupies. For example, a name grown from 8 to 10 bytes makes
  /// LocalHeaderLength 2 larger than UIheaderLength.
  /// </summary>
  public bool HeaderModified
  {
    get
    {
      if (this.ULlocalHeaderOffset == this.OriginalHeaderPosition)
        return this.UIheaderLength != this.LocalHeaderLength;

      return true;
    }
  }

  public bool IsDirty { get { return this.bHeaderDataChanged; } }

  bool HasZip64
  {
    get
    {
      if (this.objExtraFields != null)
        return this.objExtraFields.Zip64 != null;

      return false;
    }
  }

  /// <summary>
  /// When the Zip64 extra field carries the size, the 32-bit header field is written as
  /// uint.MaxValue so readers take the value from Zip64. Otherwise the 64-bit size is truncated to
  /// its low 32 bits.
  /// </summary>
  UInt32 HeaderCompressedSize
  {
    get
    {
      if (!this.HasZip64 || this.objExtraFields.Zip64.CompressedSize == null)
        return (UInt32)this.ULcompressedSize;

      return uint.MaxValue;
    }
  }

  UInt32 HeaderUncompressedSize
  {
    get
    {
      if (!this.HasZip64 || this.objExtraFields.Zip64.UncompressedSize == null)
        return (UInt32)this.ULuncompressedSize;

      return uint.MaxValue;
    }
  }

  public ushort NameLength { get { return this.UIfilenameLength; } }
  public EntryFlags Flags { get { return this.objFlags; } }

  public System.Text.Encoding NameEncoding { get { return this.objEntry.NameEncoding; } }

  /// <summary>
  /// For existing entries, only a name of the same byte length is accepted. Any other length is
  /// ignored without error, so the header layout stays fixed.
  /// </summary>
  public void SetRawName(byte[] aByteFilename, ushort aUIfilenameLength)
  {
    if (this.objEntry.Exists && aUIfilenameLength != this.UIfilenameLength)
      return;

    this.ByteFilename = aByteFilename;
    this.UIfilenameLength = aUIfilenameLength;
    this.bHeaderDataChanged = true;
  }

  /// <summary>
  /// Copies the entry's current path bytes if their length differs, and returns whether the header
  /// needs writing. When the header keeps its place and length it stops there. Otherwise, since the
  /// header will be rewritten, it clears the data descriptor flag (except with Zip20 encryption)
  /// and drops the empty-space padding field.
  /// </summary>
  public bool RefreshHeader()
  {
    if (this.UIfilenameLength != this.objEntry.PathLength)
    {
      // changed filename length
      this.ByteFilename = this.objEntry.PathBytes;
      this.UIfilenameLength = this.objEntry.PathLength;

      bHeaderDataChanged = true;
    }

    if (!this.HeaderModified)
      return this.bHeaderDataChanged;

    if ((this.objFlags & EntryFlags.HasDataDescriptor) != 0 && this.objEntry.EncryptionAlgorithm != EncryptionAlgorithm.Zip20)
    {
      // The bit is known to be set here, so the XOR clears it; the empty descriptor then has
      // length 0 and adds nothing to the positions.
      this.objFlags ^= EntryFlags.HasDataDescriptor;
      this.objDataDescriptor = new DataDescriptor();
      this.bHeaderDataChanged = true;
    }

    if (this.objExtraFields.EmptySpace != null)
    {
      // Subtracting the padding length keeps UIextraFieldLength equal to the extra fields'
      // DataLength, which WriteLocalHeader checks. For example, 36 bytes with 20 of padding
      // becomes 16.
      this.UIextraFieldLength -= this.objExtraFields.EmptySpace.length;
      this.objExtraFields.RemoveEmptySpaceField();
      this.bHeaderDataChanged = true;
    }

    return this.bHeaderDataChanged;
  }

  /// <summary>
  /// Also updates the NTFS extra field when it already holds a last-modified value, so both
  /// timestamps carry the new time.
  /// </summary>
  public void SetDosDateTime(DateTime lastModified, uint dosTime)
  {
    if (this.objExtraFields.Ntfs != null && this.objExtraFields.Ntfs.HasLastModified)
      this.objExtraFields.Ntfs.LastModified = lastModified;

    this.UIlastModifiedTime = dosTime;
    this.bHeaderDataChanged = true;
  }

  public void SetExtendedModifiedTime(DateTime? time)
  {
    if (this.objExtraFields.Ntfs == null || !this.objExtraFields.Ntfs.HasLastAccess)
      return;

    this.objExtraFields.Ntfs.LastModified = time;
    this.bHeaderDataChanged = true;
  }

  public void SetExtendedAccessTime(DateTime? time)
  {
    if (this.objExtraFields.Ntfs == null || !this.objExtraFields.Ntfs.HasCreation)
      return;

    this.objExtraFields.Ntfs.Creation = time;
    this.bHeaderDataChanged = true;
  }

  /// <summary>
  /// Current and original offsets start out equal, so HeaderModified depends only on length until
  /// MoveHeader changes the offset.
  /// </summary>
  public LocalHeader(ZipEntry reader)
  {
    objEntry = reader;
    this.ULlocalHeaderOffset = this.OriginalHeaderPosition = reader.Archive.Location.StartPosition + reader.HeaderOffset;
  }

  /// <summary>
  /// After this, any member that reaches objEntry throws a NullReferenceException.
  /// </summary>
  public void Detach()
  {
    objEntry = null;
  }

  /// <summary>
  /// Parses the header at ULlocalHeaderOffset and checks it against the central values held by
  /// objEntry. The finally block restores the caller's stream position whether parsing succeeds or
  /// throws.
  /// </summary>
  public void ReadLocalHeader(long archiveSize)
  {
    LittleEndianReader stream = objEntry.Archive.Stream;
    long lngPos = stream.Position;

    try
    {
      stream.Seek(this.ULlocalHeaderOffset, SeekOrigin.Begin);
      // At least the 30-byte fixed part must lie inside the archive before anything is read.
      if (stream.Position + 30L > archiveSize)
        throw new ZipException("Invalid or corrupted ZIP archive.",
          new ZipException("Local file header refers beyond the valid position range.",
            ArchiveProblemType.CorruptedArchive));

      if ((uint)67324752 != stream.ReadUInt32())
        throw new ZipException("Invalid or corrupted ZIP archive.",
          new ZipException("Offset to a local file header refers to an invalid position.",
            ArchiveProblemType.CorruptedArchive));

      // Fields are read in the same order WriteLocalHeader writes them; the sizes here are 32-bit
      // and may be replaced below.
      this.objVersion = (ZipVersion)stream.ReadUInt16();
      this.objFlags = (EntryFlags)stream.ReadUInt16();
      this.objCompressionMethod = (CompressionMethod)stream.ReadUInt16();
      this.UIlastModifiedTime = stream.ReadUInt32();
      this.UIcrc32 = stream.ReadUInt32();
      this.ULcompressedSize = stream.ReadUInt32();
      this.ULuncompressedSize = stream.ReadUInt32();
      this.UIfilenameLength = stream.ReadUInt16();
      this.UIextraFieldLength = stream.ReadUInt16();
      if (stream.Position + this.UIfilenameLength > archiveSize)
        throw new ZipException("Invalid or corrupted ZIP archive.",
          new ZipException("File name length refers beyond the local file header.",
            ArchiveProblemType.CorruptedArchive));

      this.ByteFilename = new byte[this.UIfilenameLength];
      stream.ReadExactly(this.ByteFilename, 0, this.UIfilenameLength);
      if (stream.Position + this.UIextraFieldLength > archiveSize)
        throw new ZipException("Invalid or corrupted ZIP archive.",
          new ZipException("Extra field length refers beyond the local file header.",
            ArchiveProblemType.CorruptedArchive));

      this.objExtraFields = new ZipItemHeader(this, stream, this.UIextraFieldLength);

      // Bit 0x08 means the CRC and sizes follow the data, so the central compressed size is used
      // to skip the data and the descriptor's values replace the header's. The descriptor's zip64
      // layout is chosen by whether a Zip64 extra field is present.
      if (((ushort)this.objFlags & 0x08) > 0)
      {
        // load data descriptor
        this.objDataDescriptor = new DataDescriptor(stream, objExtraFields.Zip64 != null, objEntry.CompressedSize, archiveSize);

        this.UIcrc32 = objDataDescriptor.Crc32;
        this.ULcompressedSize = objDataDescriptor.CompressedSize;
        this.ULuncompressedSize = objDataDescriptor.UncompressedSize;
      }
      else
      {
        // no data descriptor
        objDataDescriptor = new DataDescriptor();
        // Without a descriptor, any Zip64 sizes in the extra field override the 32-bit header
        // values.
        if (this.objExtraFields.Zip64 != null)
        {
          if (this.objExtraFields.Zip64.CompressedSize != null)
            this.ULcompressedSize = this.objExtraFields.Zip64.CompressedSize.Value;

          if (this.objExtraFields.Zip64.UncompressedSize != null)
            this.ULuncompressedSize = this.objExtraFields.Zip64.UncompressedSize.Value;
        }
      }

      // Only the CRC and compressed size are compared with the central header; the uncompressed
      // size is not checked.
      if (this.UIcrc32 != this.objEntry.Crc32)
        throw new ZipException("Invalid or corrupted ZIP archive.",
          new ZipException("CRC32 differs between the local and central headers.",
            ArchiveProblemType.CorruptedArchive));

      if (this.ULcompressedSize != this.objEntry.CompressedSize)
        throw new ZipException("Invalid or corrupted ZIP archive.",
          new ZipException("Compressed length differs between local and central headers.",
            ArchiveProblemType.CorruptedArchive));

      // Records the length as read; with the offset still at its original value, HeaderModified is
      // now false.
      this.UIheaderLength = this.LocalHeaderLength;
    }
    finally
    {
      stream.Seek(lngPos, SeekOrigin.Begin);
    }
  }

  /// <summary>
  /// Builds a new header from the central entry, allowed only while UIheaderLength is still zero.
  /// The CRC and sizes are not set here but by PrepareZip64, and the descriptor stays empty until
  /// then.
  /// </summary>
  public void InitializeFromCentral(bool isEncrypted)
  {
    if (this.UIheaderLength != 0)
      throw new ZipException("Cannot perform operation. Header is already filled.", ArchiveProblemType.InternalError);

    this.objVersion = objEntry.RequiredVersion;
    this.objFlags = objEntry.Flags;
    this.objCompressionMethod = objEntry.StoredCompressionMethod;
    this.UIlastModifiedTime = objEntry.DosLastModified;
    this.ByteFilename = objEntry.PathBytes;
    this.UIfilenameLength = objEntry.PathLength;
    this.objExtraFields = objEntry.ExtraFields.Clone(this, isEncrypted);
    this.UIextraFieldLength = this.objExtraFields.DataLength;
    objDataDescriptor = new DataDescriptor();
    this.UIheaderLength = this.LocalHeaderLength;
    this.bHeaderDataChanged = true;
  }

  /// <summary>
  /// Copies the entry's final CRC and sizes into the header before writing, and sizes the data
  /// descriptor to match.
  /// </summary>
  public void PrepareZip64()
  {
    this.UIcrc32 = this.objEntry.Crc32;
    this.ULcompressedSize = this.objEntry.CompressedSize;
    this.ULuncompressedSize = this.objEntry.UncompressedSize;

    // Sizes go into an existing Zip64 field if there is one. Otherwise a size of UInt32.MaxValue
    // or more, which the 32-bit fields can't hold because that value marks Zip64, needs a Zip64
    // field. That field may only replace a 20-byte empty-space field reserved earlier.
    if (objExtraFields.Zip64 != null)
    {
      objExtraFields.Zip64.CompressedSize = this.objEntry.CompressedSize;
      objExtraFields.Zip64.UncompressedSize = this.objEntry.UncompressedSize;
    }
    else if (objEntry.CompressedSize >= UInt32.MaxValue || objEntry.UncompressedSize >= UInt32.MaxValue)
    {
      //add zip 64 extra field to the local header
      if (objExtraFields.EmptySpace == null || objExtraFields.EmptySpace.length != 20)
        throw new ZipException("Cannot perform operation. Item should be in Zip64 format.", ArchiveProblemType.InternalError);

      objExtraFields.RemoveEmptySpaceField();
      objExtraFields.SetZip64Field();
      objExtraFields.Zip64.CompressedSize = this.objEntry.CompressedSize;
      objExtraFields.Zip64.UncompressedSize = this.objEntry.UncompressedSize;
      this.objVersion = this.objEntry.RequiredVersion;

      // Swapping the padding for the Zip64 field must keep the extra area's length, so the header
      // length and data position stay as laid out.
      if (this.UIextraFieldLength != this.objExtraFields.DataLength)
        throw new ZipException("Cannot perform operation. Unexpected extra field length.", ArchiveProblemType.InternalError);
    }

    // Only entries flagged for a descriptor get one, 24 bytes with Zip64 and 16 otherwise,
    // matching what DataDescriptor writes.
    if ((this.objFlags & EntryFlags.HasDataDescriptor) != 0)
      this.objDataDescriptor = new DataDescriptor(
        objExtraFields.Zip64 != null,
        UIcrc32,
        ULcompressedSize,
        ULuncompressedSize
        );
  }

  /// <summary>
  /// A default descriptor has length 0, so nothing is written. Otherwise the descriptor goes right
  /// after the compressed data, at offset + header length + compressed size.
  /// </summary>
  public void WriteDataDescriptor()
  {
    if (this.objDataDescriptor.DescriptorLength <= 0)
      return;

    objEntry.Archive.Stream.Seek(this.DescriptorPosition, SeekOrigin.Begin);
    objDataDescriptor.WriteDescriptor(objEntry.Archive.Stream);
  }

  /// <summary>
  /// Rewrites the header where it stands, which is allowed only when its length hasn't changed, so
  /// the following data is not overwritten.
  /// </summary>
  public void WriteHeaderAtOffset()
  {
    if (this.UIheaderLength != this.LocalHeaderLength)
      throw new ZipException("Cannot perform operation. Header is corrupted.", ArchiveProblemType.InternalError);

    objEntry.Archive.Stream.Seek(this.ULlocalHeaderOffset, SeekOrigin.Begin);
    WriteLocalHeader();
  }

  /// <summary>
  /// Places the header at ll so that it ends exactly at dataPosition; for example, data at 1058
  /// with a 58-byte header needs ll = 1000. Afterwards HeaderModified reports true whenever ll
  /// differs from the original offset.
  /// </summary>
  public void MoveHeader(Int64 ll, Int64 dataPosition)
  {
    if (ll + this.LocalHeaderLength != dataPosition)
      throw new ZipException("Cannot perform operation. Header is corrupted.", ArchiveProblemType.InternalError);

    this.ULlocalHeaderOffset = ll;
    this.UIheaderLength = this.LocalHeaderLength;
    objEntry.Archive.Stream.Seek(ll, SeekOrigin.Begin);
    WriteLocalHeader();
  }

  /// <summary>
  /// Writes at the stream's current position. Both length checks keep the written length fields
  /// consistent with the name and extra bytes that follow.
  /// </summary>
  void WriteLocalHeader()
  {
    if (this.UIfilenameLength != this.ByteFilename.Length)
      throw new ZipException("Cannot perform operation. Unexpected path length.", ArchiveProblemType.InternalError);

    if (this.UIextraFieldLength != this.objExtraFields.DataLength)
      throw new ZipException("Cannot perform operation. Unexpected extra field length.", ArchiveProblemType.InternalError);

    LittleEndianReader writer = objEntry.Archive.Stream;

    writer.WriteUInt32((UInt32)67324752); // 0x04034b50
    writer.WriteUInt16((UInt16)this.objVersion);
    writer.WriteUInt16((UInt16)this.objFlags);
    writer.WriteUInt16((UInt16)objCompressionMethod);
    writer.WriteUInt32(this.UIlastModifiedTime);

    // With bit 0x08 set, the CRC and both sizes are written as zero, and their values go into the
    // data descriptor instead.
    if (((ushort)this.objFlags & 0x08) > 0)
    {
      writer.WriteUInt32(0);
      writer.WriteUInt32(0);
      writer.WriteUInt32(0);
    }
    else
    {
      // data in local header
      writer.WriteUInt32((UInt32)this.UIcrc32);
      writer.WriteUInt32((UInt32)this.HeaderCompressedSize);
      writer.WriteUInt32((UInt32)this.HeaderUncompressedSize);
    }
    writer.WriteUInt16((UInt16)this.UIfilenameLength);
    writer.WriteUInt16((UInt16)this.UIextraFieldLength);
    writer.Write(this.ByteFilename, 0, (Int32)this.UIfilenameLength);
    if (this.UIextraFieldLength > 0)
    {
      this.objExtraFields.WriteTo(writer);
    }
    // Only a completed write clears the change flag.
    this.bHeaderDataChanged = false;
  }

  public override string ToString()
  {
    return this.objEntry.Path;
  }

  /// <summary>
  /// A local header has no offset or disk number field, so those members throw and the entry
  /// reports itself as not valid.
  /// </summary>
  bool IZipEntry.IsEntryValid { get { return false; } }
  UInt32 IZipEntry.CompressedSizeLow { get { return HeaderCompressedSize; } }
  UInt32 IZipEntry.UncompressedSizeLow { get { return HeaderUncompressedSize; } }
  UInt32 IZipEntry.HeaderOffsetLow { get { throw new ZipException("Cannot perform operation. Local header offset is not present.", ArchiveProblemType.InternalError); } }
  UInt16 IZipEntry.DiskNumberValue { get { throw new ZipException("Cannot perform operation. Disk number is not present.", ArchiveProblemType.InternalError); } }

  /// <summary>
  /// Merges the given extra fields into this header and marks it encrypted, adding the descriptor
  /// flag for Zip20. It requires an unchanged layout beforehand, then recomputes the extra field
  /// and header lengths to include the merged fields.
  /// </summary>
  public void ReadExtraFields(ZipItemHeader objHeader)
  {
    if (this.UIheaderLength != this.LocalHeaderLength)
      throw new ZipException("Cannot perform operation. Header is corrupted.", ArchiveProblemType.InternalError);

    if (this.objEntry.EncryptionAlgorithm == EncryptionAlgorithm.Zip20)
      this.objFlags |= EntryFlags.HasDataDescriptor;

    this.objFlags |= EntryFlags.Encrypted;

    objCompressionMethod = objEntry.StoredCompressionMethod;

    this.objExtraFields.MergeFrom(objHeader);
    this.UIextraFieldLength = this.objExtraFields.DataLength;
    this.UIheaderLength = this.LocalHeaderLength;
  }
}
