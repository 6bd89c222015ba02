/*
 * Holds the CRC and the two sizes that follow an entry's compressed data. It is either parsed from
 * an archive stream or built from known values and then written back. The parameterless
 * constructor leaves DescriptorLength at zero, which callers treat as no descriptor.
 */
using System.IO;
using Rebex.IO.Compression;

internal class DataDescriptor
{
	public DataDescriptor()
	{
	}

	public DataDescriptor(bool hasSignature, uint crc32, long compressedSize, long uncompressedSize)
	{
		this.HasSignature = hasSignature;
		// Counts the leading marker, the CRC and two sizes: 4+4+8+8 = 24 bytes with 64-bit sizes,
		// or 4+4+4+4 = 16 with 32-bit ones.
		this.DescriptorLength = (hasSignature ? 24 : 16);
		this.Crc32Value = crc32;
		this.CompressedSizeValue = compressedSize;
		this.UncompressedSizeValue = uncompressedSize;
	}

	public DataDescriptor(LittleEndianStream stream, bool zip64, long compressedSize, long limit)
	{
		// Length without the optional leading marker; it grows by 4 below if the marker is found.
		this.DescriptorLength = (zip64 ? 20 : 12);
		// Rejects a descriptor whose end, reached by skipping compressedSize bytes from the
		// current position, would pass limit.
		if (stream.Position + compressedSize + this.DescriptorLength > limit)
		{
			throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Cannot read data descriptor. Compressed size refers beyond the valid position range.", ArchiveProblemType.CorruptedArchive));
		}
		stream.Seek(compressedSize, SeekOrigin.Current);
		this.Crc32Value = stream.ReadUInt32();
		// If the first word equals the marker that WriteDescriptor emits, that word is skipped and
		// the next one is the CRC, so a 12-byte descriptor becomes 16.
		if (this.Crc32Value == 134695760u && stream.Position + this.DescriptorLength <= limit)
		{
			this.Crc32Value = stream.ReadUInt32();
			this.DescriptorLength += 4;
		}
		if (zip64)
		{
			this.CompressedSizeValue = stream.ReadInt64();
			this.UncompressedSizeValue = stream.ReadInt64();
		}
		else
		{
			this.CompressedSizeValue = stream.ReadUInt32();
			this.UncompressedSizeValue = stream.ReadUInt32();
		}
	}

	public void WriteDescriptor(LittleEndianStream stream)
	{
		stream.WriteUInt32(134695760u);
		stream.WriteUInt32(this.Crc32Value);
		if (this.HasSignature)
		{
			stream.WriteInt64(this.CompressedSizeValue);
			stream.WriteInt64(this.UncompressedSizeValue);
		}
		else
		{
			stream.WriteUInt32((uint)this.CompressedSizeValue);
			stream.WriteUInt32((uint)this.UncompressedSizeValue);
		}
	}

	public readonly int DescriptorLength;

	public readonly bool HasSignature;

	public readonly uint Crc32Value;

	public readonly long CompressedSizeValue;

	public readonly long UncompressedSizeValue;
}
