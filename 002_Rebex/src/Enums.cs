/*
 * Declares the enumerations used across the library: connection, tunnel and parse states; packet,
 * session and channel bit flags; configuration and trace options; key-exchange steps; buffer
 * sizes; and result codes. Types marked [Flags] are bit sets meant to be combined with |. The
 * others carry one named value each, though several leave gaps or repeat values, as noted below.
 */
using System;

internal enum ConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Closing = 3,
}

[Flags]
internal enum PacketFlags : uint
{
    /// <summary>
    /// Compressed and Signed share 1, Fragmented and Padded share 2, and Acknowledged and Final
    /// share 4, so testing either name of a pair tests the same bit, and ToString may print either
    /// name.
    /// </summary>
    Urgent = 32u,
    Compressed = 1u,
    Signed = 1u,
    Retransmit = 128u,
    Heartbeat = 8u,
    Fragmented = 2u,
    Padded = 2u,
    Acknowledged = 4u,
    Final = 4u,
    Priority = 256u,
    Reserved = 16u,
    Sealed = 64u,
    Extended = 65536u,
    Tagged = 131072u,
    Chunked = 262144u,
    Marked = 524288u,
}

internal enum CacheMode
{
    Disabled = 0,
    ReadOnly = 1,
    ReadWrite = 2,
}

internal enum ToggleState
{
    Off = 0,
    On = 1,
}

internal enum SortOrder
{
    Ascending = 0,
    Descending = 1,
}

internal enum ExportFormat
{
    Csv = 0,
    Json = 1,
    Xml = 2,
}

internal enum ValueMask
{
    Flag1 = 1,
    Flag2 = 2,
    Flag4 = 4,
    Flag8 = 8,
    Flag16 = 16,
    Flag32 = 32,
    Flag64 = 64,
    Flag128 = 128,
    Flag256 = 256,
    Flag512 = 512,
    Flag1024 = 1024,
    /// <summary>
    /// The Mask values are not single bits and the enum has no [Flags], so a combination of members
    /// that matches no named value prints as a number.
    /// </summary>
    MaskLow = 15728816,
    MaskHigh = 251658296,
    MaskAll = 2147483647,
}

internal enum RetryPolicy
{
    Never = 0,
    Always = 1,
}

internal enum ChannelKind
{
    Input = 0,
    Output = 1,
    Duplex = 2,
}

internal enum ProgressStage
{
    Start = 0,
    Middle = 1,
    Finish = 2,
    /// <summary>
    /// Complete is 5, so 3 and 4 cast to valid values with no name, and Complete &gt; Finish still
    /// holds.
    /// </summary>
    Complete = 5,
}

[Flags]
public enum AccessFlags
{
    Mode128 = 128,
    Mode64 = 64,
    Mode32 = 32,
    Mode16 = 16,
    Mode8 = 8,
    Mode4 = 4,
    Mode2 = 2,
    Mode1 = 1,
    Mode32768 = 32768,
}

[Flags]
public enum PermissionFlags
{
    Read = 1,
    Write2 = 2,
    Execute = 32,
    Admin = 4096,
    Delegate = 32768,
    Create2 = 512,
    Delete = 256,
}

public enum LogDetail
{
    Low = 1,
    Medium = 2,
    High = 3,
}

[Flags]
public enum FeatureFlags2 : long
{
    None = 0L,
    Compression = 1L,
    Encryption = 2L,
    Checksum = 4L,
    Logging = 8L,
    Tracing = 16L,
}

/// <summary>
/// Each size member's value is its byte count, for example Size64K = 64 * 1024 = 65536, so casting
/// to int gives the buffer length; Default is 0.
/// </summary>
public enum BufferSizeMode
{
    Default = 0,
    Size64K = 65536,
    Size128K = 131072,
    Size256K = 262144,
    Size320K = 327680,
    Size384K = 393216,
    Size448K = 458752,
    Size512K = 524288,
    Size576K = 589824,
}

public enum KeyExchangeStep
{
    /// <summary>
    /// Values rise in the listed order, so steps can be compared numerically.
    /// </summary>
    Init = 0,
    Hello = 1,
    KexInit = 2,
    DhReply = 3,
    NewKeys = 4,
    ServiceRequest = 5,
    Auth = 6,
    Channel = 7,
    Done = 8,
}

internal enum ParseState
{
    Idle = 0,
    Reading = 1,
    Writing = 2,
}

internal enum EncodingMode
{
    /// <summary>
    /// Plain is 0, so default(EncodingMode) is Plain.
    /// </summary>
    Padded2 = 16,
    Plain = 0,
}

[Flags]
internal enum TraceFlags
{
    TraceEnter = 1,
    TraceExit = 2,
    TraceError = 16,
    TraceIo = 2048,
    TraceNet = 65536,
}

[Flags]
internal enum ClosePolicy
{
    CloseOnIdle = 1,
    CloseOnError = 2,
}

public enum HashMode
{
    Sha1Mode = 1,
    Sha256Mode = 2,
    Sha512Mode = 3,
}

internal enum DeliveryState
{
    Queued = 0,
    Sent = 1,
    Acked = 2,
}

internal enum SignatureMode
{
    Raw = 0,
    Encoded2 = 1,
}

public enum ErrorCode
{
    Ok = 0,
    Warning = 1,
    Error = 2,
    Timeout = 3,
    Cancelled = 4,
    Refused = 5,
    Unsupported = 6,
    /// <summary>
    /// 7 has no name, so Fatal is the only member above Unsupported.
    /// </summary>
    Fatal = 8,
}

public enum ServerRole
{
    Client = 1,
    Server = 2,
    Proxy = 3,
    Relay = 4,
}

[Flags]
public enum ChannelFlags : long
{
    None2 = 0L,
    Forward = 1L,
    Reverse = 2L,
    Bidirectional = 4L,
    Multicast = 8L,
    Broadcast = 16L,
    Reliable = 32L,
    Ordered = 64L,
}

[Flags]
internal enum SessionFlags
{
    Bit128 = 128,
    Bit64 = 64,
    Bit32 = 32,
    Bit16 = 16,
    Bit8 = 8,
    Bit4 = 4,
    Bit2 = 2,
    Bit1 = 1,
    Bit32768 = 32768,
}

internal enum TunnelState
{
    Closed = 0,
    Opening = 1,
    Open = 2,
}

[Flags]
public enum ResponseFlags : long
{
    Success = 1L,
    Partial = 2L,
    Retry = 4L,
    Failed = 8L,
}

[Flags]
public enum ConfigFlags : long
{
    Verbose = 1L,
    Strict = 2L,
    Async = 4L,
    Cached2 = 8L,
    Compact = 16L,
    Secure = 32L,
    Legacy = 64L,
}

internal enum SecurityLevel
{
    /// <summary>
    /// Not marked [Flags], though the values read as bits: Strong = 6 = Medium2 | High2, and
    /// Maximum = 7 = all three.
    /// </summary>
    Low2 = 1,
    Medium2 = 2,
    High2 = 4,
    Strong = 6,
    Maximum = 7,
}

internal enum ReadMode
{
    ReadNone = 0,
    ReadPartial = 1,
    ReadAll = 2,
}

internal enum SignStatus
{
    /// <summary>
    /// No member is 0, so default(SignStatus) and any unset field of this type hold an unnamed
    /// value.
    /// </summary>
    Invalid = -1,
    Valid = 1,
    Pending = 2,
}

internal enum AsnTagValue
{
    Unknown = 0,
    Tag1 = 1162040064,
    Tag2 = 1162038016,
    Tag3 = 1162036304,
    Tag4 = 1162036310,
    Tag5 = 1162038096,
    Tag6 = 1162038102,
    Tag7 = 1162036224,
    Tag8 = 4539211,
}

internal enum BindingMode
{
    OneWay = 0,
    TwoWay = 1,
    Auto = 2,
}

[Flags]
internal enum OptionFlags
{
    None3 = 0,
    Enabled = 1,
}
