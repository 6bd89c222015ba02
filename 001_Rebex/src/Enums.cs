/*
 * Declares the enumerations shared across the library: access levels, open and attribute flag
 * sets, channel, connection and service modes, status codes and compression methods. Those marked
 * [Flags] can be combined with bitwise OR and tested with HasFlag; the rest hold one value at a
 * time.
 */
using System;

/// <summary>
/// Values rise with the access granted, so ordered comparisons such as level &gt;= ReadOnly work.
/// </summary>
internal enum AccessLevel
{
    None = 0,
    ReadOnly = 1,
    ReadWrite = 2,
    FullAccess = 3,
}

[Flags]
internal enum OpenFlags : uint
{
    Exclusive = 32u,
    Read = 1u,
    ReadDefault = 1u,
    Delete = 128u,
    Create = 8u,
    Write = 2u,
    WriteDefault = 2u,
    Append = 4u,
    AppendDefault = 4u,
    ReadAttributes = 256u,
    Truncate = 16u,
    Sync = 64u,
    OwnerRead = 65536u,
    OwnerWrite = 131072u,
    OwnerExecute = 262144u,
    Sticky = 524288u,
}

internal enum ChannelStatus
{
    Closed = 0,
    Open = 1,
    Opening = 2,
}

internal enum ReplyKind
{
    Reply = 0,
    Request = 1,
}

[Flags]
internal enum AttributeFlags
{
    Size = 1,
    UidGid = 2,
    Permissions = 4,
    AccessTime = 8,
    ModifyTime = 16,
    Extensions = 32,
    Bit6 = 64,
    Bit7 = 128,
    Bit8 = 256,
    Bit9 = 512,
    Bit10 = 1024,
    Bit11 = 2048,
    Bit12 = 4096,
    Bit13 = 8192,
    Bit14 = 16384,
    Bit16 = 65536,
    Bit17 = 131072,
    Bit18 = 262144,
    Bit19 = 524288,
    Bit20 = 1048576,
    Bit21 = 2097152,
    Bit22 = 4194304,
    Bit23 = 8388608,
    Bit24 = 16777216,
    Bit25 = 33554432,
}

internal enum Direction
{
    Inbound = 0,
    Outbound = 1,
}

internal enum Outcome
{
    Success = 0,
    Failed = 1,
    Cancelled = 2,
}

/// <summary>
/// The enum is not marked [Flags], so combined values print as numbers; AllFeatures equals
/// int.MaxValue, which sets every bit except the sign bit.
/// </summary>
internal enum FeatureFlags
{
    Compression = 1,
    Encryption = 2,
    Signing = 4,
    Hashing = 8,
    KeyExchange = 16,
    Authentication = 32,
    Certificates = 64,
    Rekeying = 128,
    Tunneling = 256,
    Streaming = 512,
    Buffering = 1024,
    AllBasic = 15728816,
    AllAdvanced = 251658296,
    AllFeatures = 2147483647,
}

internal enum ConnectionRole
{
    Client = 0,
    Server = 1,
}

internal enum KeyType
{
    Public = 0,
    Private = 1,
    Secret = 2,
}

internal enum LogSeverity
{
    Off = 0,
    Error = 1,
    Warning = 2,
    /// <summary>
    /// Verbose jumps to 5, leaving 3 and 4 unnamed, while numeric tests such as level &gt;= Warning
    /// still order correctly.
    /// </summary>
    Verbose = 5,
}

[Flags]
public enum ShellOptions
{
    Option128 = 128,
    Option64 = 64,
    Option32 = 32,
    Option16 = 16,
    Option8 = 8,
    Option4 = 4,
    Option2 = 2,
    Option1 = 1,
    Option32768 = 32768,
}

[Flags]
public enum ExtensionFlags
{
    Basic = 1,
    Extended = 2,
    Strict = 32,
    Compressed = 4096,
    Encrypted = 32768,
    Signed = 512,
    Verified = 256,
}

/// <summary>
/// Values start at 1, so default(Stage) is 0 and matches no member.
/// </summary>
public enum Stage
{
    Start = 1,
    Middle = 2,
    End = 3,
}

[Flags]
public enum OpenOptions : long
{
    None = 0L,
    Read = 1L,
    Write = 2L,
    Append = 4L,
    Create = 8L,
    Truncate = 16L,
}

[Flags]
public enum FlagSet : long
{
    None = 0L,
}

/// <summary>
/// Each nonzero code is 65536 times a number from one to nine, so the low 16 bits are always zero.
/// </summary>
public enum StatusCode
{
    None = 0,
    Warning = 65536,
    Error = 131072,
    Fatal = 262144,
    Timeout = 327680,
    Denied = 393216,
    Conflict = 458752,
    Missing = 524288,
    Busy = 589824,
}

public enum CompressionMethod2
{
    None = 0,
    Stored = 1,
    Deflate = 2,
    Bzip2 = 3,
    Lzma = 4,
    Ppmd = 5,
    Zstd = 6,
    Brotli = 7,
    Lz4 = 8,
}

internal enum ChannelMode
{
    Sequential = 0,
    Parallel = 1,
    Interleaved = 2,
}

internal enum DataMode
{
    /// <summary>
    /// Text is 0, so default(DataMode) is Text.
    /// </summary>
    Binary = 16,
    Text = 0,
}

[Flags]
internal enum ConnectionFlags
{
    Secure = 1,
    Compressed = 2,
    Persistent = 16,
    Multiplexed = 2048,
    Keepalive = 65536,
}

[Flags]
internal enum ServiceFlags
{
    Read = 1,
    Write = 2,
}

public enum AuthMethod
{
    Password = 1,
    PublicKey = 2,
    Keyboard = 3,
}

internal enum TokenKind
{
    None = 0,
    Identifier = 1,
    Literal = 2,
}

internal enum KeyUsage
{
    Encrypt = 1,
    Sign = 2,
}

internal enum SignatureEncoding
{
    Raw = 0,
    Asn1 = 1,
}
