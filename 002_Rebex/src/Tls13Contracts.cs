/*
 * Defines the constants, enumerations and interface contracts that the TLS handshake and record
 * code is written against, with no executable logic of its own. The cipher suite groups are bit
 * masks over the library's TlsCipherSuite flags, so a suite or a configured set is tested with
 * bitwise AND and combined with OR. Handshake processing is modelled as state objects: a factory
 * creates and transitions IHandshakeMessage states, and each state takes real and pseudo handshake
 * messages through typed HandleMessage overloads and answers with a state transition. Record-level
 * contracts keep parsing, key derivation, record writing and message (de)serialization apart, and
 * they receive sequence and epoch sources as arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Named masks over TlsCipherSuite, built by ORing members, so membership is tested as (suite &amp;
/// Group) != 0 and a group is removed from a set with set &amp; ~Group. The groups overlap heavily.
/// For example, ECDHE_RSA_WITH_AES_128_GCM_SHA256 is in SecureCbcGcmSuites, LegacySuites,
/// EcdheRsaSuites, AesCbcSuites and AesGcmSuites, so clearing any one of these removes it.
/// </summary>
internal static class CipherSuiteGroups
{
	/// <summary>
	/// A raw 64-bit value cast into the enum rather than a named library member; being a constant
	/// of the same type, it can be ORed into or masked out of a suite set like the groups below.
	/// </summary>
	public const TlsCipherSuite PseudoSuiteFlag = (TlsCipherSuite)72057594037927936L;

	/// <summary>
	/// Each member names SHA256 or SHA384 and uses AES-CBC, AES-GCM or ChaCha20-Poly1305; none use
	/// a SHA-1 or MD5 MAC. It contains all of AesGcmSuites and ChaCha20Suites, and it covers RSA,
	/// DSS and ECDSA authentication alike.
	/// </summary>
	public const TlsCipherSuite SecureCbcGcmSuites = TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DHE_DSS_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256 | TlsCipherSuite.DHE_RSA_WITH_CHACHA20_POLY1305_SHA256;

	/// <summary>
	/// Limited to plain RSA and DH_anon key exchange with RC4, RC2, DES or 3DES ciphers. DHE and
	/// ECDHE suites with the same ciphers, such as DHE_RSA_WITH_3DES_EDE_CBC_SHA, are not members,
	/// so TripleDesSuites matches them and this mask does not.
	/// </summary>
	public const TlsCipherSuite ObsoleteSuites = TlsCipherSuite.RSA_EXPORT_WITH_RC4_40_MD5 | TlsCipherSuite.RSA_WITH_RC4_128_MD5 | TlsCipherSuite.RSA_WITH_RC4_128_SHA | TlsCipherSuite.RSA_EXPORT_WITH_RC2_CBC_40_MD5 | TlsCipherSuite.RSA_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.RSA_WITH_DES_CBC_SHA | TlsCipherSuite.RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.RSA_EXPORT1024_WITH_DES_CBC_SHA | TlsCipherSuite.RSA_EXPORT1024_WITH_RC4_56_SHA | TlsCipherSuite.DH_anon_WITH_RC4_128_MD5 | TlsCipherSuite.DH_anon_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DH_anon_WITH_DES_CBC_SHA;

	/// <summary>
	/// Each member authenticates with RSA (plain RSA, DHE_RSA or ECDHE_RSA), from export RC4 up to
	/// GCM and ChaCha20. No DSS, ECDSA or DH_anon suite is included, so membership follows the key
	/// type and not cipher strength.
	/// </summary>
	public const TlsCipherSuite LegacySuites = TlsCipherSuite.RSA_EXPORT_WITH_RC4_40_MD5 | TlsCipherSuite.RSA_WITH_RC4_128_MD5 | TlsCipherSuite.RSA_WITH_RC4_128_SHA | TlsCipherSuite.RSA_EXPORT_WITH_RC2_CBC_40_MD5 | TlsCipherSuite.RSA_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.RSA_WITH_DES_CBC_SHA | TlsCipherSuite.RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.RSA_EXPORT1024_WITH_DES_CBC_SHA | TlsCipherSuite.RSA_EXPORT1024_WITH_RC4_56_SHA | TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.DHE_RSA_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_DES_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_RC4_128_SHA | TlsCipherSuite.RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 | TlsCipherSuite.DHE_RSA_WITH_CHACHA20_POLY1305_SHA256;

	/// <summary>
	/// Each member uses DHE_DSS key exchange. Export, RC4, CBC and GCM variants are all included.
	/// </summary>
	public const TlsCipherSuite DheDssSuites = TlsCipherSuite.DHE_DSS_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_DES_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA | TlsCipherSuite.DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA | TlsCipherSuite.DHE_DSS_EXPORT1024_WITH_RC4_56_SHA | TlsCipherSuite.DHE_DSS_WITH_RC4_128_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_GCM_SHA384;

	/// <summary>
	/// A second raw value cast into the enum, distinct from PseudoSuiteFlag; it is combined and
	/// masked the same way as the named groups.
	/// </summary>
	public const TlsCipherSuite ReservedSuiteFlag = (TlsCipherSuite)8926398345262397440L;

	/// <summary>
	/// Nine ECDHE_ECDSA suites, from RC4 and 3DES up to GCM and ChaCha20.
	/// </summary>
	public const TlsCipherSuite EcdheEcdsaSuites = TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_RC4_128_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256;

	/// <summary>
	/// Holds every ECDHE_RSA suite and also all nine members of EcdheEcdsaSuites, so masking this
	/// group out removes the ECDSA suites as well.
	/// </summary>
	public const TlsCipherSuite EcdheRsaSuites = TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_RC4_128_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_RC4_128_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256;

	/// <summary>
	/// 3DES suites across RSA, DHE, ECDHE and DH_anon key exchange.
	/// </summary>
	public const TlsCipherSuite TripleDesSuites = TlsCipherSuite.RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DH_anon_WITH_3DES_EDE_CBC_SHA;

	/// <summary>
	/// Besides the AES-CBC suites, it contains every member of AesGcmSuites and four DH_anon
	/// AES-CBC suites, so a test against this mask also matches GCM suites.
	/// </summary>
	public const TlsCipherSuite AesCbcSuites = TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DHE_DSS_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DH_anon_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DH_anon_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DH_anon_WITH_AES_128_CBC_SHA | TlsCipherSuite.DH_anon_WITH_AES_256_CBC_SHA;

	/// <summary>
	/// Ten AES-GCM suites; a subset of both AesCbcSuites and SecureCbcGcmSuites.
	/// </summary>
	public const TlsCipherSuite AesGcmSuites = TlsCipherSuite.RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DHE_DSS_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_GCM_SHA384;

	/// <summary>
	/// The three ChaCha20-Poly1305 suites; all are also in SecureCbcGcmSuites.
	/// </summary>
	public const TlsCipherSuite ChaCha20Suites = TlsCipherSuite.ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256 | TlsCipherSuite.DHE_RSA_WITH_CHACHA20_POLY1305_SHA256;

	/// <summary>
	/// Nine export suites: five RSA, three DHE_DSS and one DHE_RSA.
	/// </summary>
	public const TlsCipherSuite ExportSuites = TlsCipherSuite.RSA_EXPORT_WITH_RC4_40_MD5 | TlsCipherSuite.RSA_EXPORT_WITH_RC2_CBC_40_MD5 | TlsCipherSuite.RSA_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.RSA_EXPORT1024_WITH_DES_CBC_SHA | TlsCipherSuite.RSA_EXPORT1024_WITH_RC4_56_SHA | TlsCipherSuite.DHE_DSS_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA | TlsCipherSuite.DHE_DSS_EXPORT1024_WITH_RC4_56_SHA | TlsCipherSuite.DHE_RSA_EXPORT_WITH_DES40_CBC_SHA;

	/// <summary>
	/// Each member name ends in _SHA (a SHA-1 MAC). MD5 suites such as RSA_WITH_RC4_128_MD5 are in
	/// ObsoleteSuites and LegacySuites but not here, and no SHA256 or GCM suite is included.
	/// </summary>
	public const TlsCipherSuite AllLegacySuites = TlsCipherSuite.RSA_WITH_RC4_128_SHA | TlsCipherSuite.RSA_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.RSA_WITH_DES_CBC_SHA | TlsCipherSuite.RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.RSA_EXPORT1024_WITH_DES_CBC_SHA | TlsCipherSuite.RSA_EXPORT1024_WITH_RC4_56_SHA | TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.DHE_DSS_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_DES_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA | TlsCipherSuite.DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA | TlsCipherSuite.DHE_DSS_EXPORT1024_WITH_RC4_56_SHA | TlsCipherSuite.DHE_DSS_WITH_RC4_128_SHA | TlsCipherSuite.DHE_RSA_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_DES_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_RC4_128_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_RC4_128_SHA | TlsCipherSuite.DH_anon_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DH_anon_WITH_DES_CBC_SHA | TlsCipherSuite.DH_anon_WITH_AES_128_CBC_SHA | TlsCipherSuite.DH_anon_WITH_AES_256_CBC_SHA;
}

/// <summary>
/// None is 0, so a field of this type that has not been set reads as None.
/// </summary>
public enum StateKind
{
	None = 0,
	First = 1,
	Second = 2
}

/// <summary>
/// Zero is success, the negative codes run from -1 to -5, and the positive codes are 42 to 46 plus
/// 48. Invalid is declared last but sits numerically between Reset (45) and Unsupported (48). 47
/// has no name, so casting it yields an unnamed value.
/// </summary>
public enum ErrorCode3
{
	Success = 0,
	Warning = -1,
	Retry = -2,
	Timeout = -3,
	Cancelled = -4,
	Aborted = -5,
	Refused = 42,
	Closed = 43,
	Stalled = 44,
	Reset = 45,
	Unsupported = 48,
	Invalid = 46
}

/// <summary>
/// Bit flags: Option1 and Option2 take bits 0 and 1, and the rest take bits 8 to 13, 15 and 16.
/// Values combine with OR, for example Option1 | Option3 = 1 + 256 = 257. Because None is 0,
/// Enum.HasFlag(None) is true for any value, so test for it with == instead.
/// </summary>
[Flags]
public enum ProtocolOptions
{
	None = 0,
	Option1 = 1,
	Option2 = 2,
	Option3 = 256,
	Option4 = 512,
	Option5 = 1024,
	Option6 = 2048,
	Option7 = 4096,
	Option8 = 8192,
	Option9 = 32768,
	Option10 = 65536
}

internal interface IJob
{
	Task<int> ExecuteAsync();

	string Label { get; }
}

/// <summary>
/// The type of IHandshakeMessage.Role. Initial is 0 and is the default value.
/// </summary>
internal enum ReadPhase
{
	Initial = 0,
	Header = 1,
	Body = 2
}

/// <summary>
/// Merges the reader, writer, disposal and timed-receive contracts, so one object can serve record
/// I/O and handshake sending. PendingConnection, FlushAsync2 and ReadRecordTypeAsync are task-typed
/// properties, so callers read and await them rather than call them.
/// </summary>
internal interface IRecordChannel : IChannel, IAsyncReaderWriter, IAsyncReader, IDisposable, IAsyncDisposable, IAsyncWriter, ITimedReader
{
	int Priority { get; }

	Task<IChannel> PendingConnection { get; }

	Task FlushAsync2 { get; }

	Task<HandshakeMessageType> ReadRecordTypeAsync { get; }

	Task SendAsync(HandshakeOptions options);
}

/// <summary>
/// Options and CipherSuites are Optional-wrapped, so an unset value stays distinct from any real
/// value. Entries has only a getter, so callers can reach the list but cannot replace it.
/// </summary>
internal interface IConnectionSettings
{
	Optional<CertificatePair> Options { get; set; }

	Optional<TlsCipher> CipherSuites { get; set; }

	ThreadSafeList<PskSessionTicket> Entries { get; }

	bool IsEnabled { get; }

	string HostName { get; set; }

	bool Validate();

	bool IsClosed();
}

/// <summary>
/// Two receive overloads: one leaves any time limit to the implementer, and the other takes an
/// explicit TimeSpan.
/// </summary>
internal interface ITimedReader : IAsyncWriter, IAsyncReader, IDisposable, IAsyncDisposable
{
	Task<int> ReceiveAsync(SendOptions options);

	Task<int> ReceiveAsync(SendOptions options, TimeSpan timeout);
}

/// <summary>
/// Each value is the two-byte TLS wire version, major 3 in the high byte and the minor version in
/// the low byte: 769 = 0x0301 for TLS 1.0, up to 772 = 0x0304 for TLS 1.3. The ushort base matches
/// the two-byte field, and 0 marks an unset version.
/// </summary>
internal enum ProtocolVersion : ushort
{
	Unspecified = 0,
	Tls10 = 769,
	Tls11 = 770,
	Tls12 = 771,
	Tls13 = 772
}

/// <summary>
/// The TLS 1.3 suite codes run 0x1301 to 0x1305. The last is written in decimal, where 4869 =
/// 0x1305. 0 marks no suite chosen.
/// </summary>
internal enum Tls13CipherSuite : ushort
{
	Unspecified = 0,
	Aes128GcmSha256 = 0x1301,
	Aes256GcmSha384 = 0x1302,
	Chacha20Poly1305Sha256 = 0x1303,
	Aes128CcmSha256 = 0x1304,
	Aes128Ccm8Sha256 = 4869
}

internal enum MessageState
{
	Idle = 0,
	Queued = 1,
	Sending = 2,
	Waiting = 3,
	Done = 4
}

/// <summary>
/// Encode turns a buffer into an IBufferedReader, which is the same type Send consumes, so an
/// encoded result can be passed straight to Send. Implementers are disposable.
/// </summary>
internal interface IPacketCodec : IDisposable
{
	void Send(IBufferedReader reader);

	IBufferedReader Encode(DataBuffer<byte> buffer);
}

/// <summary>
/// 0x14 to 0x17 are the TLS record content type bytes (20 to 23). None (0) is not a TLS content
/// type and marks an unset record type.
/// </summary>
internal enum RecordType2 : byte
{
	None = 0,
	ChangeCipherSpec = 0x14,
	Alert = 0x15,
	Handshake = 0x16,
	ApplicationData = 0x17
}

/// <summary>
/// Adds NextSequenceNumber to the read-only SequenceNumber inherited from ISequenced, so code that
/// only needs to read the counter can accept the narrower ISequenced.
/// </summary>
internal interface ISequenceSource : ISequenced
{
	ulong NextSequenceNumber();
}

internal interface ISequenced
{
	ulong SequenceNumber { get; }
}

/// <summary>
/// The same split as ISequenceSource, applied to the epoch: the base interface only reads Epoch,
/// and this one adds NextEpochSequence.
/// </summary>
internal interface IEpochSequenceSource : IEpochSequenced
{
	ulong NextEpochSequence();
}

internal interface IEpochSequenced
{
	ulong Epoch { get; }
}

internal enum HandshakeStep
{
	Start = 0,
	Parsed = 1,
	NeedMoreData = 2,
	PayloadOnly = 3
}

/// <summary>
/// The key step receives the sequence source as an argument. Header and transform are Optional, so
/// a call can proceed without either.
/// </summary>
internal interface IKeyScheduler
{
	TlsResult<RecordParseResult> DeriveKeys(DataBuffer<byte> buffer, Optional<RecordHeader> header, Optional<AeadTransform> transform, ISequenceSource sequence);
}

/// <summary>
/// The overload without ProtocolVersion leaves the record version to the implementer; the other
/// takes it from the caller. Both take an epoch-aware sequence source and an Optional MAC
/// transform.
/// </summary>
internal interface IRecordEncryptor
{
	TlsResult<SerializedRecord> WriteRecord(DataBuffer<byte> buffer, RecordType2 recordType, Optional<HmacTransform> transform, IEpochSequenceSource sequence);

	TlsResult<SerializedRecord> WriteRecord(DataBuffer<byte> buffer, RecordType2 recordType, ProtocolVersion version, Optional<HmacTransform> transform, IEpochSequenceSource sequence);
}

/// <summary>
/// Loads messages from a raw buffer, from a buffer or reader with an already-parsed header, or from
/// a reader alone. The generic overloads narrow the result to a HandshakeMessage2 subtype, and
/// Resolve yields a single message instead of a set.
/// </summary>
internal interface IMessageCatalog
{
	ExtensionSet<TMessage> LoadMessages<TMessage>(DataBuffer<byte> buffer) where TMessage : HandshakeMessage2;

	ExtensionSet<HandshakeMessage2> LoadMessages(DataBuffer<byte> buffer);

	ExtensionSet<HandshakeMessage2> DeserializeWithHeader(DataBuffer<byte> buffer, MessageHeader header);

	ExtensionSet<HandshakeMessage2> DeserializeRaw(IBufferedReader reader, MessageHeader header);

	ExtensionSet<TMessage> DeserializeRaw<TMessage>(IBufferedReader reader, MessageHeader header) where TMessage : HandshakeMessage2;

	ExtensionSet<HandshakeMessage2> DeserializeBuffer(DataBuffer<byte> buffer);

	ExtensionSet<HandshakeMessage2> DeserializeReader(IBufferedReader reader);

	HandshakeMessage2 Resolve(IBufferedReader reader, MessageHeader header);
}

/// <summary>
/// The reverse of IMessageCatalog: it turns one message into a byte buffer.
/// </summary>
internal interface IMessageSerializer
{
	DataBuffer<byte> Serialize(HandshakeMessage2 message);
}

/// <summary>
/// Byte-sized, so any value fits one byte. The members are not declared in numeric order: Reserved
/// (0xFE) comes between 0x18 and 0x6F.
/// </summary>
internal enum AlertDescription2 : byte
{
	CloseNotify = 0,
	UnexpectedMessage = 1,
	BadRecordMac = 2,
	DecryptionFailed = 4,
	RecordOverflow = 5,
	DecompressionFailure = 8,
	HandshakeFailure = 0xB,
	BadCertificate = 0xD,
	UnsupportedCertificate = 0xF,
	CertificateRevoked = 0x14,
	CertificateExpired = 0x18,
	Reserved = 0xFE,
	ProtocolVersionAlert = 0x6F,
	InsufficientSecurity = 0x70,
	InternalError = 0x71,
	Unrecognized = 0x72,
	UserCanceled = 115,
	NoRenegotiation = 116,
	UnsupportedExtension = 117
}

internal enum ChangeCipherKind : byte
{
	Default = 0,
	Active = 1
}

internal enum CompressionKind : byte
{
	None = 0,
	Deflate = 1
}

internal enum LogLevel2 : byte
{
	Debug = 0,
	Information = 1,
	Error = 2
}

/// <summary>
/// FindExtensions returns a sequence, so several extensions of one type can all be returned, while
/// Contains only reports whether any is present. Count is a method rather than a property.
/// </summary>
internal interface IExtensionCollection
{
	DataBuffer<Extension> Extensions { get; }

	IEnumerable<Extension> FindExtensions(ExtensionType type);

	int Count();

	bool Contains(ExtensionType type);
}

/// <summary>
/// The ushort base gives two-byte codes; values 0x17 to 0x1E and 256 to 260 are used.
/// </summary>
internal enum ExtensionKind : ushort
{
	None = 0,
	ExtendedMasterSecret = 0x17,
	TokenBinding = 0x18,
	SessionTicket = 25,
	KeyShare = 0x1D,
	PskKeyExchangeModes = 0x1E,
	RenegotiationInfo = 256,
	ServerName = 257,
	MaxFragmentLength = 258,
	Padding = 259,
	Alpn = 260
}

/// <summary>
/// Declares only None (0), so any other value is unnamed.
/// </summary>
internal enum KeyUpdateKind : byte
{
	None = 0
}

internal enum FlagKind : byte
{
	Disabled = 0,
	Enabled = 1
}

/// <summary>
/// Each code is the TLS two-byte scheme value written in decimal, with the hash in the high byte
/// and the algorithm in the low byte: 1025 = 0x0401 is RSA PKCS#1 with SHA-256, and 2052 to 2059 =
/// 0x0804 to 0x080B are the RSA-PSS, EdDSA and PSS-key schemes.
/// </summary>
internal enum SignatureScheme : ushort
{
	None = 0,
	RsaPkcs1Sha256 = 1025,
	RsaPkcs1Sha384 = 1281,
	RsaPkcs1Sha512 = 1537,
	EcdsaSecp256r1Sha256 = 1027,
	EcdsaSecp384r1Sha384 = 1283,
	EcdsaSecp521r1Sha512 = 1539,
	RsaPssRsaeSha256 = 2052,
	RsaPssRsaeSha384 = 2053,
	RsaPssRsaeSha512 = 2054,
	Ed25519 = 2055,
	Ed448 = 2056,
	RsaPssPssSha256 = 2057,
	RsaPssPssSha384 = 2058,
	RsaPssPssSha512 = 2059,
	RsaPkcs1Sha1 = 513,
	EcdsaSha1 = 515
}

/// <summary>
/// Contiguous from 0 to 19, with int as the base type rather than byte.
/// </summary>
internal enum HandshakeMessageType
{
	HelloRequest = 0,
	ClientHello = 1,
	ServerHello = 2,
	HelloVerifyRequest = 3,
	NewSessionTicket = 4,
	EndOfEarlyData = 5,
	HelloRetryRequest = 6,
	EncryptedExtensions = 7,
	Certificate = 8,
	ServerKeyExchange = 9,
	CertificateRequest = 10,
	ServerHelloDone = 11,
	CertificateVerify = 12,
	ClientKeyExchange = 13,
	Finished = 14,
	CertificateUrl = 15,
	CertificateStatus = 16,
	SupplementalData = 17,
	KeyUpdate = 18,
	MessageHash = 19
}

/// <summary>
/// Has one HandleMessage overload per message class, so the compile-time type of the message picks
/// the handler. Pseudo messages for starting, disconnecting, entering a new state and starting a
/// key update use the same path as wire messages, and each returns a TlsResult that carries the
/// next StateTransition. Parent and Children link states into a tree.
/// </summary>
internal interface IHandshakeMessage : IDisposable
{
	ReadPhase Role { get; }

	HandshakeMessageType MessageType { get; }

	long Length { get; }

	IEnumerable<IHandshakeMessage> Children { get; }

	Optional<IHandshakeMessage> Parent { get; }

	IEnumerable<HandshakeMessage2> Extensions { get; }

	Optional<HandshakeStateBase> Payload { get; }

	TlsResult<StateTransition> HandleMessage(ClientStartHandshakePseudoMessage message);

	TlsResult<StateTransition> HandleMessage(KeyUpdateMessage message);

	TlsResult<StateTransition> HandleMessage(CertificateRequestMessage2 message);

	TlsResult<StateTransition> HandleMessage(CertificateMessage message);

	TlsResult<StateTransition> HandleMessage(CertificateVerifyMessage message);

	TlsResult<StateTransition> HandleMessage(ServerHelloMessage message);

	TlsResult<StateTransition> HandleMessage(EncryptedExtensionsMessage message);

	TlsResult<StateTransition> HandleMessage(FinishedMessage message);

	TlsResult<StateTransition> HandleMessage(ClientHelloMessage3 message);

	TlsResult<StateTransition> HandleMessage(ClientHelloMessage2 message);

	TlsResult<StateTransition> HandleMessage(EndOfEarlyDataMessage message);

	TlsResult<StateTransition> HandleMessage(ClientDisconnectedPseudoMessage message);

	TlsResult<StateTransition> HandleMessage(SupportedVersionsMessage message);

	TlsResult<StateTransition> HandleMessage(PreSharedKeyMessage message);

	TlsResult<StateTransition> HandleMessage(EntryNewStatePseudoMessage message);

	TlsResult<StateTransition> HandleMessage(InitKeyUpdatePseudoMessage message);

	Optional<HandshakeStateBase> Read(KeyScheduleStage stage);

	Optional<HandshakeStateBase> ReadAsync(KeyScheduleStage stage);

	void Flush();
}

/// <summary>
/// Creates root or child states by id, with or without a ResourceBundle. Transition takes the
/// current state and an incoming message type and returns the state to continue with.
/// </summary>
internal interface IHandshakeFactory : IDisposable
{
	IHandshakeMessage CreateState(int id, ILogWriter2 logWriter);

	IHandshakeMessage CreateChildState(int id, ILogWriter2 logWriter);

	IHandshakeMessage CreateStateWithOptions(int id, ResourceBundle resources, ILogWriter2 logWriter);

	IHandshakeMessage CreateChildStateWithOptions(int id, ResourceBundle resources, ILogWriter2 logWriter);

	IHandshakeMessage Transition(IHandshakeMessage state, HandshakeMessageType messageType);

	IHandshakeMessage TransitionWithOptions(IHandshakeMessage state, HandshakeMessageType messageType, ResourceBundle resources);
}

/// <summary>
/// Three overloads compare an expected and an actual item by message type, by state with an alert,
/// or by state with a concrete message.
/// </summary>
internal interface IHandshakeValidator
{
	bool IsCompatible(HandshakeMessageType expected, HandshakeMessageType actual, AlertDescription2 alert);

	bool IsCompatible(IHandshakeMessage expected, IHandshakeMessage actual, AlertDescription2 alert);

	bool IsCompatible(IHandshakeMessage expected, IHandshakeMessage actual, HandshakeMessage2 message);
}

/// <summary>
/// Extends IHandshakeHandler, so the driver can run it through HandleAsync alongside IHandshakeStep
/// and IHandshakeProcessor. It adds the record type, the pending send buffer, the collected data
/// and a completion flag.
/// </summary>
internal interface IHandshakeState : IHandshakeHandler
{
	DataRequest Context { get; }

	RecordType2 RecordType { get; }

	PendingMessageBuffer Sender { get; }

	bool IsComplete { get; }

	DataBuffer<byte> Data { get; }
}

/// <summary>
/// Another IHandshakeHandler; its context is a SendOperation, and Index gives its position.
/// </summary>
internal interface IHandshakeStep : IHandshakeHandler
{
	SendOperation Context { get; }

	int Index { get; }
}

/// <summary>
/// The shared entry point for the state, step and processor interfaces: each is driven by awaiting
/// HandleAsync with a ChannelNode.
/// </summary>
internal interface IHandshakeHandler
{
	Task HandleAsync(ChannelNode node);
}

/// <summary>
/// Completion is a task that callers can await, separate from ReadTypeAsync and SendAsync.
/// SendAsync has the same signature as IRecordChannel.SendAsync.
/// </summary>
internal interface IHandshakeChannel : IAsyncDisposable, IDisposable
{
	Task Completion { get; }

	Task<HandshakeMessageType> ReadTypeAsync();

	Task SendAsync(HandshakeOptions options);
}

/// <summary>
/// Besides HandleAsync, it exposes a TaskCompleter&lt;int&gt; for the pending result, ProcessAsync
/// to run, Reset to clear, and Finish, which returns the resulting IFlowContext.
/// </summary>
internal interface IHandshakeProcessor : IHandshakeHandler
{
	RequestKind Input { get; }

	TaskCompleter<int> Pending { get; }

	Task ProcessAsync();

	void Reset();

	IFlowContext Finish();
}
