/// <summary>
/// Holds SSH protocol numbers and names. RecordType gives message numbers as bytes and
/// SshAlgorithms gives algorithm name strings. Small enums track key exchange, authentication and
/// handshake state, and TlsConstants holds two version values.
/// </summary>
internal enum RecordType : byte
{
    Disconnect = 1,
    Ignore = 2,
    Unimplemented = 3,
    Debug = 4,
    ServiceRequest = 5,
    ServiceAccept = 6,
    ExtensionInfo = 7,
    KexInit = 20,
    NewKeys = 21,
    /// <summary>
    /// SSH reuses 30–49 for each key-exchange method and 60–79 for each authentication method, so
    /// several names here share a number. Enum.ToString for such a value may print any of its
    /// names, and which message is meant depends on the negotiated method.
    /// </summary>
    KexDhInit = 30,
    KexDhReply = 31,
    KexDhGexRequestOld = 30,
    KexDhGexGroup = 31,
    KexDhGexInit = 32,
    KexDhGexReply = 33,
    KexDhGexRequest = 34,
    KexEcdhInit = 30,
    KexEcdhReply = 31,
    UserAuthRequest = 50,
    UserAuthFailure = 51,
    UserAuthSuccess = 52,
    UserAuthBanner = 53,
    UserAuthPublicKeyOk = 60,
    UserAuthPasswordChangeRequest = 60,
    UserAuthInfoRequest = 60,
    UserAuthInfoResponse = 61,
    UserAuthGssapiResponse = 60,
    UserAuthGssapiToken = 61,
    UserAuthGssapiExchangeComplete = 63,
    UserAuthGssapiError = 64,
    UserAuthGssapiErrorToken = 65,
    UserAuthGssapiMic = 66,
    GlobalRequest = 80,
    RequestSuccess = 81,
    RequestFailure = 82,
    ChannelOpen = 90,
    ChannelOpenConfirmation = 91,
    ChannelOpenFailure = 92,
    ChannelWindowAdjust = 93,
    ChannelData = 94,
    ChannelExtendedData = 95,
    ChannelEof = 96,
    ChannelClose = 97,
    ChannelRequest = 98,
    ChannelSuccess = 99,
    ChannelFailure = 100,
}

internal enum KeyExchangeState : int
{
    Initial = 0,
    InProgress = 1,
    Completed = 2,
}

/// <summary>
/// SSH negotiation compares these names as exact, case-sensitive strings; names containing @ are
/// extension names outside the core set.
/// </summary>
internal static class SshAlgorithms
{
    public const string DiffieHellmanGroup1Sha1 = "diffie-hellman-group1-sha1";
    public const string DiffieHellmanGroup14Sha1 = "diffie-hellman-group14-sha1";
    public const string DiffieHellmanGroupExchangeSha1 = "diffie-hellman-group-exchange-sha1";
    public const string DiffieHellmanGroupExchangeSha256 = "diffie-hellman-group-exchange-sha256";
    public const string EcdhSha2NistP256 = "ecdh-sha2-nistp256";
    public const string EcdhSha2NistP384 = "ecdh-sha2-nistp384";
    public const string EcdhSha2NistP521 = "ecdh-sha2-nistp521";
    public const string Curve25519Sha256LibSsh = "curve25519-sha256@libssh.org";
    public const string Curve25519Sha256 = "curve25519-sha256";
    public const string Aes256Gcm = "aes256-gcm@openssh.com";
    public const string Aes128Gcm = "aes128-gcm@openssh.com";
    public const string ChaCha20Poly1305 = "chacha20-poly1305@openssh.com";
    public const string None = "none";
}

internal enum HandshakeKind : int
{
    Full = 1,
    Resumed = 2,
}

public enum TlsVersion2 : int
{
    None = 0,
    Default = 1,
}

internal static class TlsConstants
{
    /// <summary>
    /// Neither 2 nor 42 is a named TlsVersion2 member, so ToString prints the number and
    /// Enum.IsDefined returns false.
    /// </summary>
    public const TlsVersion2 MinimumVersion = (TlsVersion2)2;
    public const TlsVersion2 ReservedVersion = (TlsVersion2)42;
}

internal enum AuthState : int
{
    None = 0,
    InProgress = 1,
    Authenticated = 2,
}
