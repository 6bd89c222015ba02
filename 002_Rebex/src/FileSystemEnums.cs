/*
 * Numeric codes for file-system sessions: operation codes, status and error codes, open, seek and
 * access modes, attribute and option flags, and a few state enums. None of them has behaviour.
 * Every member carries an explicit number, so a value cast from an integer matches by number.
 * Reordering members is harmless, but changing a number changes what stored or exchanged values
 * mean.
 */
using System;

internal enum OpCode : int
{
    Init = 1,
    Version = 2,
    Open = 3,
    Close = 4,
    Read = 5,
    Write = 6,
    LinkStat = 7,
    HandleStat = 8,
    SetStat = 9,
    SetHandleStat = 10,
    OpenDirectory = 11,
    ReadDirectory = 12,
    Remove = 13,
    MakeDirectory = 14,
    RemoveDirectory = 15,
    RealPath = 16,
    Stat = 17,
    Rename = 18,
    ReadLink = 19,
    SymbolicLink = 20,
}

/// <summary>
/// No member is 0, so default(StatusCode) and an unassigned field hold a value outside the named
/// codes. The same holds for OpCode, ErrorCode2 and AccessMode.
/// </summary>
internal enum StatusCode : int
{
    EndOfFile = 1,
    NoSuchFile = 2,
    PermissionDenied = 3,
    Failure = 4,
    BadMessage = 5,
    NoConnection = 6,
    ConnectionLost = 7,
    OperationUnsupported = 8,
    InvalidHandle = 9,
    NoSuchPath = 10,
    FileAlreadyExists = 11,
    WriteProtect = 12,
    NoMedia = 13,
    NoSpaceOnFileSystem = 14,
    QuotaExceeded = 15,
    UnknownPrincipal = 16,
    LockConflict = 17,
    DirectoryNotEmpty = 18,
    NotADirectory = 19,
    InvalidFileName = 20,
    LinkLoop = 21,
    CannotDelete = 22,
    InvalidParameter = 23,
    FileIsADirectory = 24,
    ByteRangeLockConflict = 25,
    ByteRangeLockRefused = 26,
    DeletePending = 27,
}

internal enum ErrorCode2 : int
{
    FileNotFound = 2,
    PathNotFound = 3,
    AccessDenied = 5,
    InvalidHandle = 6,
    NoMoreFiles = 18,
    Seek = 25,
    WriteFault = 29,
    ReadFault = 30,
    SharingViolation = 32,
    HandleDiskFull = 39,
    FileExists = 80,
    InvalidParameter = 87,
    OpenFailed = 110,
    DiskFull = 112,
    InvalidName = 123,
    DirectoryNotEmpty = 145,
    AlreadyExists = 183,
    FileNameTooLong = 206,
    Directory = 267,
}

internal enum ChannelType : int
{
    Session = 1,
    DirectTcpIp = 2,
    ForwardedTcpIp = 3,
}

internal enum AccessMode : int
{
    CreateNew = 1,
    CreateAlways = 2,
    OpenExisting = 3,
    OpenAlways = 4,
    TruncateExisting = 5,
}

[Flags]
internal enum OpenFlags : int
{
    Read = 1,
    Write = 2,
    ReadWrite = 3,
}

/// <summary>
/// Uses the same numbers as System.IO.SeekOrigin (Begin 0, Current 1, End 2), so a cast between the
/// two keeps the meaning. IStreamChannel.Seek2 takes this type.
/// </summary>
internal enum SeekMode : int
{
    Begin = 0,
    Current = 1,
    End = 2,
}

/// <summary>
/// All is 1575 = 1 + 2 + 4 + 32 + 512 + 1024, the sum of every flag above it.
/// </summary>
[Flags]
internal enum PermissionFlags2 : int
{
    ReadOnly2 = 1,
    Hidden = 2,
    System = 4,
    Archive = 32,
    Sparse = 512,
    ReparsePoint = 1024,
    All = 1575,
}

/// <summary>
/// Default is 111 = 1 + 2 + 4 + 8 + 32 + 64, which is every option except Audit (16).
/// </summary>
[Flags]
internal enum SecurityOptions : int
{
    Owner = 1,
    Flags = 2,
    Group = 4,
    Permissions = 8,
    Audit = 16,
    Timestamps = 32,
    Size = 64,
    Default = 111,
}

internal enum ResponseCode : int
{
    Success = 0,
    Error = 1,
    Timeout = 2,
    Cancelled = 3,
    NotFound = 4,
    AccessDenied = 5,
    AlreadyExists = 6,
    NotEmpty = 7,
    InvalidPath = 8,
    InvalidHandle = 9,
    NotSupported = 10,
    ConnectionLost = 11,
    ProtocolError = 12,
    DiskFull = 13,
    Busy = 14,
    Other = 15,
}

internal enum TransferState : int
{
    NotStarted = 0,
    Connecting = 1,
    Transferring = 2,
    Completing = 3,
    Completed = 4,
    Failed = 5,
}

internal enum LogState : int
{
    Enabled = 1,
    Disabled = 2,
}

[Flags]
internal enum AuthMethods : int
{
    ReadOnly2 = 1,
    WriteOnly = 2,
    ReadWrite = 3,
}

/// <summary>
/// Default2 is -1, which has every bit set, so Default2 &amp; Files (or any other flag) is nonzero.
/// It is the default scope of IDocument.GetChildren and GetChildrenByPath.
/// </summary>
[Flags]
internal enum SearchScope : int
{
    None = 0,
    Files = 2,
    Directories = 4,
    Links = 8,
    Default2 = -1,
}

internal enum NodeStatus : int
{
    Detached = 0,
    Attached = 1,
}

/// <summary>
/// Peek (3) and Flush (5) each include the Partial bit, so HasFlag(Partial) is true for both;
/// compare with == to tell them apart.
/// </summary>
[Flags]
internal enum ReadFlags : int
{
    None = 0,
    Partial = 1,
    Peek = 3,
    Flush = 5,
}

internal enum CompressionLevel : int
{
    Fast = 1,
    Normal = 2,
    Maximum = 3,
}

internal enum NodeMode : int
{
    Unknown = 0,
    File = 1,
    Directory = 3,
    Link = 4,
    Device = 5,
    Socket = 6,
    Any = 15,
}

internal enum ChecksumMode : int
{
    None = 0,
    Crc32 = 1,
    Md5 = 2,
}

internal enum LookupMode : int
{
    Exact = 0,
    Prefix = 1,
    Any = 2,
}
