/*
 * Reads and writes the ZIP64 end-of-central-directory record through the owner's BaseStream. One
 * constructor builds a fresh record from the EndOfCentralDirectory totals. The other parses a
 * record between an offset and a limit, searching for the signature when it is not at the offset.
 * WriteTo emits the record at the locator's RecordOffset and then has the locator write itself
 * directly after it.
 */
using System;
using System.IO;
using Rebex.IO.Compression;

internal class Zip64EndRecord
{
	private const uint Signature = 0x06064b50;

	private readonly EndOfCentralDirectory owner;
	/// <summary>
	/// Full record length: 56 with no extensible data, which is 4 signature + 8 size + 12 version,
	/// flag and disk bytes + 32 for four 64-bit values.
	/// </summary>
	public readonly long RecordSize;
	/// <summary>
	/// Value of the size field, which counts only the bytes after the signature and size field, so
	/// a fixed-size record holds 44.
	/// </summary>
	private long sizeOfRecord;
	private ZipVersion versionMadeBy;
	private HostSystemCode hostSystem;
	public ZipVersion Flags;
	private uint diskNumber;
	private uint centralDirectoryDisk;
	public long EntriesOnDisk;
	public long TotalEntries;
	public long CentralDirectorySize;
	public long CentralDirectoryOffset;
	private byte[] extensibleData;

	public Zip64EndRecord(EndOfCentralDirectory owner)
	{
		this.owner = owner;
		RecordSize = 56L;
		sizeOfRecord = 44L;
		versionMadeBy = ZipVersion.Version45;
		Flags = ZipVersion.Version45;
		EntriesOnDisk = owner.EntriesOnDisk;
		TotalEntries = owner.TotalEntries;
		CentralDirectorySize = owner.CentralDirectorySize;
		CentralDirectoryOffset = owner.CentralDirectoryOffset;
		extensibleData = new byte[0];
	}

	public Zip64EndRecord(EndOfCentralDirectory owner, long offset, long limit)
	{
		long end;

		this.owner = owner;
		owner.BaseStream.Seek(offset, SeekOrigin.Begin);

		long start = offset;
		// The fixed 56-byte part must fit before limit, and the signature search is bounded by the
		// same position.
		long maxStart = limit - 56L;
		if (offset > maxStart)
			throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Offset in ZIP64 end-of-central-directory record refers to illegal position.", ArchiveProblemType.CorruptedArchive));

		if (owner.BaseStream.ReadUInt32() != Signature)
		{
			start = owner.BaseStream.FindSignature(Signature, maxStart, maxStart - offset);
			if (start < 0L)
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("ZIP archive doesn't contain ZIP64 end-of-central-directory record.", ArchiveProblemType.CorruptedArchive));
		}

		sizeOfRecord = owner.BaseStream.ReadUInt64();
		if (sizeOfRecord < 44L)
			throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Size in ZIP64 end-of-central-directory record is invalid.", ArchiveProblemType.CorruptedArchive));

		versionMadeBy = (ZipVersion)owner.BaseStream.ReadByte();
		hostSystem = (HostSystemCode)owner.BaseStream.ReadByte();
		Flags = (ZipVersion)owner.BaseStream.ReadUInt16();
		diskNumber = owner.BaseStream.ReadUInt32();
		centralDirectoryDisk = owner.BaseStream.ReadUInt32();
		EntriesOnDisk = owner.BaseStream.ReadUInt64();
		TotalEntries = owner.BaseStream.ReadUInt64();
		CentralDirectorySize = owner.BaseStream.ReadUInt64();
		CentralDirectoryOffset = owner.BaseStream.ReadUInt64();

		// end leaves out the 12 bytes of signature and size field, so an exactly sized record ends
		// at end + 12; that case and end == limit both mean there is no extensible data.
		end = start + sizeOfRecord;
		if (end > limit)
			throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Size in ZIP64 end-of-central-directory record refers beyond the valid position range.", ArchiveProblemType.CorruptedArchive));

		if (end == limit || end + 12L == limit)
		{
			extensibleData = new byte[0];
			RecordSize = 56L;
			return;
		}

		if (end + 12L < limit)
			end += 12L;

		// Example: start 1000, size 60, limit 2000 gives end 1060, moved to 1072, so RecordSize is
		// 72 with 16 bytes of extensible data.
		RecordSize = end - start;
		// Extensible data larger than 0x00800000 bytes (8 MiB) is refused.
		if (RecordSize - 56L > 0x00800000L)
			throw new ZipException("ZIP64 end-of-central-directory record is too long.", ArchiveProblemType.UnsupportedFeature);

		// The size field is recomputed from RecordSize so that WriteTo writes a value matching
		// extensibleData.
		sizeOfRecord = RecordSize - 12L;
		extensibleData = new byte[RecordSize - 56L];
		owner.BaseStream.Read(extensibleData, 0, extensibleData.Length);
	}

	public void WriteTo(Zip64Locator locator)
	{
		// The record must start exactly at the locator's RecordOffset, so the caller positions the
		// stream first.
		long position = owner.BaseStream.Position;
		long expected = locator.RecordOffset;
		if (position != expected)
			throw new ZipException("Cannot perform operation. Position within the stream is invalid.", ArchiveProblemType.InternalError);

		owner.BaseStream.WriteUInt32(Signature);
		owner.BaseStream.WriteUInt64(sizeOfRecord);
		owner.BaseStream.WriteByte((byte)versionMadeBy);
		owner.BaseStream.WriteByte((byte)hostSystem);
		owner.BaseStream.WriteUInt16((ushort)Flags);
		owner.BaseStream.WriteUInt32(diskNumber);
		owner.BaseStream.WriteUInt32(centralDirectoryDisk);
		owner.BaseStream.WriteUInt64(EntriesOnDisk);
		owner.BaseStream.WriteUInt64(TotalEntries);
		owner.BaseStream.WriteUInt64(CentralDirectorySize);
		owner.BaseStream.WriteUInt64(CentralDirectoryOffset);

		if (extensibleData.Length != 0)
			owner.BaseStream.Write(extensibleData, 0, extensibleData.Length);

		// This check runs after the record bytes are written but before the locator is written.
		if (TotalEntries > int.MaxValue)
			throw new ZipException("Too many entries in the ZIP archive.", ArchiveProblemType.UnsupportedFeature);

		locator.WriteRecord();
	}
}
