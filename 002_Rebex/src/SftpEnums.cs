/*
 * Defines the SFTP packet types, attribute flags, time kinds, status codes and open flags.
 */
using System;

internal enum PacketType : int
{
	Init = 1,
	Kind2 = 2,
	Open2 = 3,
	Close = 4,
	Read2 = 5,
	Write2 = 6,
	Lstat = 7,
	Fstat = 8,
	SetStat = 9,
	FSetStat = 10,
	OpenDir = 11,
	ReadDir = 12,
	Remove2 = 13,
	SetStatFlags = 14,
	MakeDirectory = 15,
	Symlink = 16,
	Stat = 17,
	Rename2 = 18,
	ReadLink = 19,
	HardLink = 20,
	Kind21 = 21,
	Kind22 = 22,
	Unknown2 = 23,
	Kind101 = 101,
	Kind102 = 102,
	Kind103 = 103,
	Kind104 = 104,
	Kind105 = 105,
	Extended = 200,
	Kind201 = 201,
}

/// <summary>
/// HasAccessTime and Flag8Alt share 8, so either name tests the same bit.
/// </summary>
internal enum FieldFlags : uint
{
	HasSize = 1u,
	Flag2 = 2u,
	Flag4 = 4u,
	HasAccessTime = 8u,
	Flag8Alt = 8u,
	HasCreateTime = 16u,
	HasModifyTime = 32u,
	Flag64 = 64u,
	Flag128 = 128u,
	Flag256 = 256u,
	Flag2147483648 = 2147483648u,
}

internal enum FileTimeKind : byte
{
	Code1 = 1,
	Code2 = 2,
	Code3 = 3,
	Code4 = 4,
	Code5 = 5,
}

/// <summary>
/// PermissionDenied and Option9Alt share the value 9.
/// </summary>
internal enum StatusCode2 : uint
{
	Option0 = 0u,
	Eof = 1u,
	NoSuchFile = 2u,
	NoSpace = 3u,
	Failure = 4u,
	BadMessage = 5u,
	Option6 = 6u,
	Option7 = 7u,
	OpUnsupported = 8u,
	PermissionDenied = 9u,
	Option9Alt = 9u,
	Unknown2 = 10u,
	QuotaExceeded = 11u,
	Option12 = 12u,
	Option13 = 13u,
}

/// <summary>
/// All is 127, the union of the seven bits from 1 through 64.
/// </summary>
[Flags]
internal enum OpenFlags2 : uint
{
	Right1 = 1u,
	Read2 = 2u,
	Append2 = 4u,
	Truncate2 = 8u,
	Exclusive = 16u,
	Create2 = 32u,
	TrackOffset = 64u,
	All = 127u,
}
