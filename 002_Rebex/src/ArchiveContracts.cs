/*
 * Defines the internal enums and interfaces that the archive and ZIP code shares: open, access,
 * close and state modes, item filters, entry flags, host system and version codes, and the
 * IZipEntry view of an entry's 32-bit sizes, offset, disk number and encoding. None of these types
 * holds code or state. They only name values and members. Many of the enums give several names to
 * one value, so Enum.ToString on such a value may return any of its names.
 */
using System;
using System.ComponentModel;

internal enum CloseMode : int
{
	Signal0 = 0,
	Signal1 = 1,
	Close = Signal0,
	LeaveOpen = Signal1,
}

internal enum ArchiveOpenMode : int
{
	Code0 = 0,
	Code1 = 1,
	Create = 2,
	Code3 = 3,
	Code5 = 5,
	OpenOrCreate = Code0,
	CreateNew = Code1,
	Open = Code3,
	Truncate = Code5,
}

internal enum AccessMode2 : int
{
	State0 = 0,
	State1 = 1,
	State2 = 2,
	ReadWrite = State0,
	Read = State1,
	Restricted = State2,
}

/// <summary>
/// Immediate, None, Idle and New all equal 0, and Delayed, Busy and Updating all equal 1, so a
/// comparison cannot tell Idle from New. Only Streaming (2) has a single name.
/// </summary>
internal enum ArchiveState : int
{
	Direction0 = 0,
	Direction1 = 1,
	Immediate = Direction0,
	Delayed = Direction1,
	None = Immediate,
	Idle = Immediate,
	New = Immediate,
	Busy = Delayed,
	Updating = Delayed,
	Streaming = 2,
}

[EditorBrowsable(EditorBrowsableState.Never)]
[Browsable(false)]
internal enum SeekKind : int
{
	Status0 = 0,
	Status1 = 1,
	Status2 = 2,
}

internal enum ExtractMode : int
{
	Off = 0,
	On = 1,
}

internal enum LevelKind : int
{
	Policy0 = 0,
	Policy1 = 1,
	Policy2 = 2,
}

[EditorBrowsable(EditorBrowsableState.Never)]
[Browsable(false)]
public enum LegacyActionOnExisting : int
{
	Status0 = 0,
	Status1 = 1,
	Status2 = 2,
	Status3 = 3,
	Status4 = 4,
	jkt = Status1,
	jkr = Status2,
	jkq = Status3,
	Rename = Status4,
	Default = Status0,
}

[EditorBrowsable(EditorBrowsableState.Never)]
[Browsable(false)]
public enum LegacyTraversalMode : int
{
	Mode0 = 0,
	Mode1 = 1,
	Mode8 = 8,
	Recursive = Mode0,
	NonRecursive = Mode1,
	MatchFilesDeep = Mode8,
}

/// <summary>
/// As flags, All is 15 = 1 | 2 | 4 | 8, which covers every defined bit, and FilesAndDirectories is
/// 3 = Flag1 | Flag2. Declaring Flag8 before Flag4 changes no value.
/// </summary>
[Flags]
internal enum ItemTypeFilter : int
{
	Flag1 = 1,
	Flag2 = 2,
	Flag8 = 8,
	Flag4 = 4,
	All = 15,
	FilesAndDirectories = Flag1 | Flag2,
}

public enum AccessMode3 : int
{
	Level0 = 0,
	Level1 = 1,
	Level2 = 2,
	Fail = Level0,
	Skip = Level1,
}

internal enum ItemStatus : int
{
	Option0 = 0,
	Option1 = 1,
}

internal interface ProgressReporterBase<T>
{
	void Write(T item, long amount);
}

internal enum ArchiveCloseReason : int
{
	Stage0 = 0,
	Stage1 = 1,
	Stage2 = 2,
}

internal enum ArchiveAccess : int
{
	Mode0 = 0,
	Mode1 = 1,
	Mode2 = 2,
}

/// <summary>
/// The sizes and header offset are uint and the disk number is ushort, so they are capped at
/// 4294967295 and 65535.
/// </summary>
internal interface IZipEntry
{
	bool IsEntryValid { get; }

	uint CompressedSizeLow { get; }

	uint UncompressedSizeLow { get; }

	uint HeaderOffsetLow { get; }

	ushort DiskNumberValue { get; }

	System.Text.Encoding Encoding { get; }
}

/// <summary>
/// As bits of a 16-bit value, Encrypted is bit 0 (1), and Utf8 and Utf8Encoding are both bit 11
/// (2048 = 1 &lt;&lt; 11). Option16, Option32 and Option8192 have no second name.
/// </summary>
[Flags]
internal enum EntryFlags : ushort
{
	Option1 = 1,
	Option2 = 2,
	Option4 = 4,
	Option8 = 8,
	Option16 = 16,
	Option32 = 32,
	Option64 = 64,
	Option2048 = 2048,
	Option8192 = 8192,
	Encrypted = Option1,
	CompressionOption1 = Option2,
	CompressionOption2 = Option4,
	DataDescriptor = Option8,
	StrongEncryption = Option64,
	Utf8 = Option2048,
	Utf8Encoding = Option2048,
}

internal enum HostSystemCode : byte
{
	Code0 = 0,
	Code1 = 1,
	Code2 = 2,
	Code3 = 3,
	Code4 = 4,
	Code5 = 5,
	Code6 = 6,
	Code7 = 7,
	Code8 = 8,
	Code9 = 9,
	Code10 = 10,
	Code11 = 11,
	Code12 = 12,
	Code13 = 13,
	Code14 = 14,
	Code15 = 15,
	Code16 = 16,
	Code17 = 17,
	Code18 = 18,
	Code19 = 19,
	MsDos = Code0,
	Unix = Code3,
}

/// <summary>
/// Version20, Version20Alt, Folder and Deflate all equal 20, and Version45, Version45Alt and Zip64
/// all equal 45, so these names are interchangeable in comparisons. Version25 has no second name.
/// </summary>
internal enum ZipVersion : ushort
{
	Version10 = 10,
	Version11 = 11,
	Version20 = 20,
	Version20Alt = 20,
	Version21 = 21,
	Version25 = 25,
	Version27 = 27,
	Version45 = 45,
	Version62 = 62,
	Version45Alt = 45,
	None2 = Version10,
	VolumeLabel = Version11,
	Folder = Version20,
	Deflate = Version20Alt,
	Deflate64 = Version21,
	PatchDataSet = Version27,
	Zip64 = Version45,
	ProprietaryEncryption = Version62,
}

[Flags]
internal enum IArchiveOptions : int
{
	Usage1 = 1,
	Usage2 = 2,
	Usage4 = 4,
	Usage8 = 8,
	TrimLeadingSeparators = Usage1,
	ValidateNames = Usage2,
	NormalizeSeparators = Usage4,
	PreferForwardSlash = Usage8,
}

internal enum EntryOptions : int
{
	State0 = 0,
	State1 = 1,
	State2 = 2,
	State32768 = 32768,
}

internal enum AesKeyStrength : int
{
	Code26113 = 26113,
	Code26114 = 26114,
	Code26115 = 26115,
	Code26121 = 26121,
	Code26126 = 26126,
	Code26127 = 26127,
	Code26128 = 26128,
	Code26370 = 26370,
	Code26400 = 26400,
	Code26401 = 26401,
	Code26625 = 26625,
}

/// <summary>
/// Flag3, Flag7 and Flag15 are unions, not single bits. Flag7 is 1 | 2 | 4 and Flag15 adds 8, yet
/// neither 4 nor 8 has a name of its own.
/// </summary>
[Flags]
internal enum ArchiveEntryKind : int
{
	Flag1 = 1,
	Flag2 = 2,
	Flag3 = 3,
	Flag7 = 7,
	Flag15 = 15,
	Flag256 = 256,
	Flag16384 = 16384,
}

internal enum CompressionSettings : int
{
	Mode0 = 0,
	Mode1 = 1,
}

internal enum BufferSettings : int
{
	Mode0 = 0,
	Mode1 = 1,
	Mode2 = 2,
}

internal enum WaitState : int
{
	State0 = 0,
	State1 = 1,
	State2 = 2,
}
