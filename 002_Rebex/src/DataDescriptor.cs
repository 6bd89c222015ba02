/*
 * Holds the CRC-32 and sizes that a ZIP entry stores after its compressed data, either parsed from
 * an archive stream or built from known values to be written back. The reading constructor seeks
 * past the data and accepts a descriptor with or without a leading signature word, while
 * WriteDescriptor always writes the signature. DescriptorLength therefore counts the bytes
 * actually on disk in each case. A default instance has length 0, which callers treat as having no
 * descriptor.
 */
using System;
using Rebex.IO.Compression;

class DataDescriptor {

  // size of data descriptor
  public readonly int DescriptorLength;
  public readonly bool HasSignature;
  // data descriptor CRC32
  public readonly UInt32 Crc32;
  // data descriptor compressed size
  public readonly Int64 CompressedSize = 0;
  // data descriptor uncompressed size
  public readonly Int64 UncompressedSize = 0;

  public DataDescriptor() { }

  public DataDescriptor(bool zip64, UInt32 crc32, long compressedSize, long uncompressedSize)
  {
    this.HasSignature = zip64;
    this.Crc32 = crc32;
    this.CompressedSize = compressedSize;
    this.UncompressedSize = uncompressedSize;
    // The write layout always includes the 4-byte signature: 4 + 4 CRC + two 4-byte sizes = 16, or
    // 4 + 4 + two 8-byte sizes = 24 when zip64.
    this.DescriptorLength = zip64 ? 24 : 16;
  }

  /// <summary>
  /// Reads the data descritpor from the given stream.
  /// </summary>
  /// <param name="stream">Stream containing data descriptor data.</param>
  /// <param name="zip64">Whether data descriptor contains Zip64 data.</param>
  public DataDescriptor(LittleEndianReader stream, bool zip64, long compressedSize, long archiveSize)
  {
    // Without a signature the length is 4 CRC + 4 + 4 = 12, or 4 + 8 + 8 = 20. The stream must sit
    // on the first data byte, because the descriptor is found compressedSize bytes further on.
    this.DescriptorLength = zip64 ? 20 : 12;
    if (stream.Position + compressedSize + this.DescriptorLength > archiveSize)
      throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Cannot read data descriptor. Compressed size refers beyond the valid position range.", ArchiveProblemType.CorruptedArchive));
    // skip to data descriptor
    stream.Seek(compressedSize, System.IO.SeekOrigin.Current);

    this.Crc32 = stream.ReadUInt32();
    // If the first word equals the constant that WriteDescriptor writes first, it is a signature:
    // the CRC is the next word and 4 is added (12 becomes 16). This happens only when the full
    // descriptor still fits before archiveSize.
    if (this.Crc32 == (uint)134695760 && stream.Position + this.DescriptorLength <= archiveSize)
    {
      this.Crc32 = stream.ReadUInt32();
      this.DescriptorLength += 4;
    }

    if (zip64)
    {
      this.CompressedSize = stream.ReadUInt64();
      this.UncompressedSize = stream.ReadUInt64();
    }
    else
    {
      this.CompressedSize = stream.ReadUInt32();
      this.UncompressedSize = stream.ReadUInt32();
    }
  }

  public void WriteDescriptor(LittleEndianReader binaryWriter)
  {
    binaryWriter.WriteUInt32((UInt32)134695760);

    binaryWriter.WriteUInt32((UInt32)Crc32);

    if (HasSignature)
    {
      binaryWriter.WriteUInt64(this.CompressedSize);
      binaryWriter.WriteUInt64(this.UncompressedSize);

      return;
    }

    binaryWriter.WriteUInt32((UInt32)this.CompressedSize);
    binaryWriter.WriteUInt32((UInt32)this.UncompressedSize);
  }
}
