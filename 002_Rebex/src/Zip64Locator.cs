/*
 * Reads, detects and writes the 20-byte ZIP64 locator, which holds a disk number, the offset of
 * the ZIP64 end record and a disk count. Zip64EndRecord.WriteTo calls WriteRecord right after
 * writing the record.
 */
using System.IO;
using Rebex.IO.Compression;

internal class Zip64Locator
{
	private const uint Signature = 0x07064b50;

	uint diskNumber;
	public long RecordOffset;
	uint totalDisks;
	private readonly EndOfCentralDirectory owner;

	public Zip64Locator(EndOfCentralDirectory owner)
	{
		this.owner = owner;
		// A new locator describes a single-disk archive, and RecordOffset stays 0 until it is
		// assigned.
		this.totalDisks = 1u;
	}
	public Zip64Locator(EndOfCentralDirectory owner, long position)
	{
		this.owner = owner;

		this.owner.BaseStream.Seek(position, System.IO.SeekOrigin.Begin);
		if (Signature != this.owner.BaseStream.ReadUInt32())
			throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Cannot find ZIP64 end-of-central-directory record.", ArchiveProblemType.CorruptedArchive));

		this.diskNumber = this.owner.BaseStream.ReadUInt32();
		this.RecordOffset = this.owner.BaseStream.ReadUInt64();
		this.totalDisks = this.owner.BaseStream.ReadUInt32();

		// Only one disk, numbered 0, is accepted.
		if (this.totalDisks > 1u)
			throw new ZipException("Multidisk archives are not supported.", ArchiveProblemType.UnsupportedFeature);

		if (this.diskNumber > 0u)
			throw new ZipException("Multidisk archives are not supported.", ArchiveProblemType.UnsupportedFeature);
	}

	public static bool ExistsAt(EndOfCentralDirectory owner, long position)
	{
		// A negative position returns false without touching the stream; otherwise the stream is
		// left just past the four bytes read.
		long oldPos = position;

		long newPos = 0L;

		if (oldPos < newPos)
			return false;

		owner.BaseStream.Seek(position, System.IO.SeekOrigin.Begin);
		return Signature == owner.BaseStream.ReadUInt32();
	}

	public void WriteRecord()
	{
		this.owner.BaseStream.WriteUInt32(Signature);
		this.owner.BaseStream.WriteUInt32(this.diskNumber);
		this.owner.BaseStream.WriteUInt64(this.RecordOffset);
		this.owner.BaseStream.WriteUInt32(this.totalDisks);
	}
}
