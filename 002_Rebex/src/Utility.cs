/// <summary>
/// Translates TLS protocol values into library cipher objects and readable text, and rejects values
/// outside fixed accepted sets. The Validate methods throw TlsIllegalParameterException, with the
/// value in the message, for any value outside their listed set. The Is methods answer the same
/// kind of question as a bool. For several value types the accepted set is the same set of members
/// that the matching Get…Name method names, so a value that passed validation gets a proper name.
/// The name methods fall back either to a fixed "Unknown" or to a hex string built by FormatHex.
/// All members are static and share no state, so they can be called in any order.
/// </summary>
internal static class TlsValueHelpers
{
/// <summary>
/// Passing 0 selects the default arm of the two-argument overload, so values are asked for with at
/// least four hex digits whatever their type; a byte-cast value of 2 reads 0x0002.
/// </summary>
private static string FormatHex(int value) => FormatHex(value, 0);
/// <summary>
/// byteCount sets the minimum digit count at two digits per byte: 1 gives X2, 2 gives X4, 3 gives
/// X6 and 4 gives X8. Any other count falls back to X4. For example, byteCount 1 with 200 gives
/// 0xC8, and byteCount 4 with 5 gives 0x00000005.
/// </summary>
private static string FormatHex(int value, int byteCount) => byteCount switch
{
1 => StringFormatter.Format("0x{0:X2}", value),
2 => StringFormatter.Format("0x{0:X4}", value),
3 => StringFormatter.Format("0x{0:X6}", value),
4 => StringFormatter.Format("0x{0:X8}", value),
_ => StringFormatter.Format("0x{0:X4}", value),
};
/// <summary>
/// Builds a cipher description from three negotiated values. The suite picks the bulk algorithm,
/// mode and key length, GetProtocol maps the version and GetKeyExchangeAlgorithm maps the group.
/// The MAC algorithm, cipher suite id, hash and flag arguments, and the zero arguments, are the
/// same for every suite.
/// </summary>
public static Rebex.Net.TlsCipher CreateCipher(ProtocolVersion version, ExtensionKind group, Tls13CipherSuite cipherSuite)
{
// These defaults survive for any suite the switch does not list, so an unknown suite yields
// algorithm None, mode None and key length 0 rather than an exception. ValidateCipherSuite rejects
// such suites, so running it beforehand rules this case out.
Rebex.Net.TlsBulkCipherAlgorithm algorithm = Rebex.Net.TlsBulkCipherAlgorithm.None;
Rebex.Net.TlsBulkCipherMode mode = Rebex.Net.TlsBulkCipherMode.None;
int keyLength = 0;
switch(cipherSuite)
{
case Tls13CipherSuite.Chacha20Poly1305Sha256:
algorithm = Rebex.Net.TlsBulkCipherAlgorithm.Chacha20Poly1305;
mode = Rebex.Net.TlsBulkCipherMode.GCM;
// Key lengths are in bytes: 32 here and for AES-256, and 16 for the AES-128 suites.
keyLength = 32;
break;
case Tls13CipherSuite.Aes128GcmSha256:
algorithm = Rebex.Net.TlsBulkCipherAlgorithm.AES;
mode = Rebex.Net.TlsBulkCipherMode.GCM;
keyLength = 16;
break;
case Tls13CipherSuite.Aes256GcmSha384:
algorithm = Rebex.Net.TlsBulkCipherAlgorithm.AES;
mode = Rebex.Net.TlsBulkCipherMode.GCM;
keyLength = 32;
break;
// Both CCM suites share this branch. They set AES and a 16-byte key but leave mode at its initial
// None, so the CCM and CCM-8 suites produce cipher objects with identical arguments.
case Tls13CipherSuite.Aes128CcmSha256:
case Tls13CipherSuite.Aes128Ccm8Sha256:
algorithm = Rebex.Net.TlsBulkCipherAlgorithm.AES;
keyLength = 16;
break;
}
var protocol = GetProtocol(version);
var keyExchange = GetKeyExchangeAlgorithm(group);
// keyLength fills two adjacent argument positions, so both receive the same value, for example 16
// and 16 for AES-128.
return new Rebex.Net.TlsCipher(algorithm, Rebex.Net.TlsMacAlgorithm.None, mode, 0, keyLength, keyLength,
0,
0,
0, 0,
protocol, keyExchange, Rebex.Net.TlsCipherSuiteId.NULL, Rebex.Security.Certificates.SignatureHashAlgorithm.MD5, false);
}
/// <summary>
/// Groups fall into three outcomes: the first four cases give ECDHE, the next five give the raw
/// enum value 8, and anything else gives None. PskKeyExchangeModes is accepted by
/// ValidateNamedGroup and named by GetNamedGroupName, but it is not listed here, so it yields None.
/// </summary>
private static Rebex.Net.TlsKeyExchangeAlgorithm GetKeyExchangeAlgorithm(ExtensionKind group)
{
switch(group)
{
case ExtensionKind.ExtendedMasterSecret:
case ExtensionKind.TokenBinding:
case ExtensionKind.SessionTicket:
case ExtensionKind.KeyShare: return Rebex.Net.TlsKeyExchangeAlgorithm.ECDHE;
case ExtensionKind.RenegotiationInfo:
case ExtensionKind.ServerName:
case ExtensionKind.MaxFragmentLength:
case ExtensionKind.Padding:
// The cast picks a member by its number, so this branch returns whatever TlsKeyExchangeAlgorithm
// member holds the value 8, with no compile-time link to a name.
case ExtensionKind.Alpn: return (Rebex.Net.TlsKeyExchangeAlgorithm)8;
default: return Rebex.Net.TlsKeyExchangeAlgorithm.None;
}
}
/// <summary>
/// Only the four listed versions map to a protocol. Any other version becomes TlsProtocol.None,
/// which CreateCipher passes on unchanged.
/// </summary>
private static Rebex.Net.TlsProtocol GetProtocol(ProtocolVersion version) => version switch
{
ProtocolVersion.Tls10 => Rebex.Net.TlsProtocol.TLS10,
ProtocolVersion.Tls11 => Rebex.Net.TlsProtocol.TLS11,
ProtocolVersion.Tls12 => Rebex.Net.TlsProtocol.TLS12,
ProtocolVersion.Tls13 => Rebex.Net.TlsProtocol.TLS13,
_ => Rebex.Net.TlsProtocol.None,
};
/// <summary>
/// Extension method that turns a result code into an alert description. Success has no alert and
/// throws InvalidOperationException, so callers must filter out success before calling. Warning,
/// Retry, Aborted and any unlisted code all give CertificateUnknown.
/// </summary>
public static AlertDescription3 GetAlertDescription(this ErrorCode3 code)
{switch(code)
{
case ErrorCode3.Success: throw new System.InvalidOperationException("Invalid use of method.");
case ErrorCode3.Warning: return AlertDescription3.CertificateUnknown;
case ErrorCode3.Retry: return AlertDescription3.CertificateUnknown;
case ErrorCode3.Timeout: return AlertDescription3.UnsupportedCertificate;
case ErrorCode3.Aborted: return AlertDescription3.CertificateUnknown;
case ErrorCode3.Refused: return AlertDescription3.BadCertificate;
case ErrorCode3.Closed: return AlertDescription3.UnsupportedCertificate;
case ErrorCode3.Stalled: return AlertDescription3.CertificateRevoked;
case ErrorCode3.Reset: return AlertDescription3.CertificateExpired;
case ErrorCode3.Unsupported: return AlertDescription3.UnknownCa;
default: return AlertDescription3.CertificateUnknown;
}}
/// <summary>
/// Accepts exactly the ten ExtensionKind values that GetNamedGroupName and
/// GetKeyExchangeDescription name in their first stage. Anything else throws, including the
/// Brainpool values that GetNamedGroupName also recognises.
/// </summary>
public static void ValidateNamedGroup(ExtensionKind group)
{
switch(group)
{
case ExtensionKind.ExtendedMasterSecret:
case ExtensionKind.TokenBinding:
case ExtensionKind.SessionTicket:
case ExtensionKind.KeyShare:
case ExtensionKind.PskKeyExchangeModes:
case ExtensionKind.RenegotiationInfo:
case ExtensionKind.ServerName:
case ExtensionKind.MaxFragmentLength:
case ExtensionKind.Padding:
case ExtensionKind.Alpn: break;
default: throw new TlsIllegalParameterException(StringFormatter.Format("The value is not defined (0x{0:X}).", group));
}
}
/// <summary>
/// The 27 accepted descriptions are the same set GetAlertDescriptionName names, so a value that
/// passes here never reaches that method's Unknown fallback.
/// </summary>
public static void ValidateAlertDescription(AlertDescription3 description)
{
switch(description)
{
case AlertDescription3.CloseNotify:
case AlertDescription3.UnexpectedMessage:
case AlertDescription3.BadRecordMac:
case AlertDescription3.RecordOverflow:
case AlertDescription3.HandshakeFailure:
case AlertDescription3.BadCertificate:
case AlertDescription3.UnsupportedCertificate:
case AlertDescription3.CertificateRevoked:
case AlertDescription3.CertificateExpired:
case AlertDescription3.CertificateUnknown:
case AlertDescription3.IllegalParameter:
case AlertDescription3.UnknownCa:
case AlertDescription3.AccessDenied:
case AlertDescription3.DecodeError:
case AlertDescription3.DecryptError:
case AlertDescription3.ProtocolVersion:
case AlertDescription3.InsufficientSecurity:
case AlertDescription3.InternalError:
case AlertDescription3.InappropriateFallback:
case AlertDescription3.UserCanceled:
case AlertDescription3.MissingExtension:
case AlertDescription3.UnsupportedExtension:
case AlertDescription3.UnrecognizedName:
case AlertDescription3.BadCertificateStatusResponse:
case AlertDescription3.UnknownPskIdentity:
case AlertDescription3.CertificateRequired:
case AlertDescription3.NoApplicationProtocol: break;
default: throw new TlsIllegalParameterException(StringFormatter.Format("The value is not defined (0x{0:X}).", description));
}
}
internal static bool IsSessionFlagSet(KeyUpdateKind kind) => kind == KeyUpdateKind.None;
/// <summary>
/// Only Warning and Fatal pass; these are the two levels GetAlertLevelName names.
/// </summary>
public static void ValidateAlertLevel(AlertLevel level)
{
if(level != AlertLevel.Warning && level != AlertLevel.Fatal) throw new TlsIllegalParameterException(StringFormatter.Format("The value is not defined (0x{0:X}).", level));
}
/// <summary>
/// Delegates the test to IsTlsContentType, so both methods accept the same four record types.
/// </summary>
public static void ValidateContentType(RecordType2 type)
{
if(!IsTlsContentType(type)) throw new TlsIllegalParameterException(StringFormatter.Format("The value is not defined (0x{0:X}).", type));
}
/// <summary>
/// These four types are the ones GetContentTypeName names; any other value yields false.
/// </summary>
public static bool IsTlsContentType(RecordType2 type) => type == RecordType2.ChangeCipherSpec || type == RecordType2.Alert || type == RecordType2.Handshake || type == RecordType2.ApplicationData;
/// <summary>
/// Returns true for 22 extension types. SignatureAlgorithmsCert is one of them but has no arm in
/// GetExtensionTypeName's first switch, so "known" here does not guarantee a name there.
/// </summary>
public static bool IsKnownExtensionType(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType)
{
switch(extensionType)
{
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerName:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.MaxFragmentLength:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.StatusRequest:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.UseSrtp:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Heartbeat:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignedCertificateTimestamp:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ClientCertificateType:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerCertificateType:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Padding:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PreSharedKey:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.EarlyData:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedVersions:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Cookie:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PskKeyExchangeModes:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.CertificateAuthorities:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.OidFilters:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PostHandshakeAuth:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithmsCert:
case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare: return true;
default: return false;
}
}
/// <summary>
/// Accepts the same 16 schemes GetSignatureSchemeName names; any other value throws with the value
/// in hex.
/// </summary>
public static void ValidateSignatureScheme(SignatureScheme scheme)
{
switch(scheme)
{
case SignatureScheme.RsaPkcs1Sha1:
case SignatureScheme.EcdsaSha1:
case SignatureScheme.RsaPkcs1Sha256:
case SignatureScheme.EcdsaSecp256r1Sha256:
case SignatureScheme.EcdsaSecp384r1Sha384:
case SignatureScheme.RsaPkcs1Sha384:
case SignatureScheme.RsaPkcs1Sha512:
case SignatureScheme.EcdsaSecp521r1Sha512:
case SignatureScheme.RsaPssRsaeSha256:
case SignatureScheme.RsaPssRsaeSha384:
case SignatureScheme.RsaPssRsaeSha512:
case SignatureScheme.Ed25519:
case SignatureScheme.Ed448:
case SignatureScheme.RsaPssPssSha256:
case SignatureScheme.RsaPssPssSha384:
case SignatureScheme.RsaPssPssSha512: break;
default: throw new TlsIllegalParameterException(StringFormatter.Format("The value is not defined (0x{0:X}).", scheme));
}
}
/// <summary>
/// The parameter's members are treated as handshake types, as GetHandshakeTypeName shows. The 11
/// listed members pass directly. Any other value passes only if its byte value lies in a fixed
/// numeric range.
/// </summary>
public static void ValidateHandshakeType(AlertDescription2 handshakeType)
{
switch(handshakeType)
{
case AlertDescription2.UnexpectedMessage:
case AlertDescription2.BadRecordMac:
case AlertDescription2.DecryptionFailed:
case AlertDescription2.RecordOverflow:
case AlertDescription2.DecompressionFailure:
case AlertDescription2.HandshakeFailure:
case AlertDescription2.BadCertificate:
case AlertDescription2.UnsupportedCertificate:
case AlertDescription2.CertificateRevoked:
case AlertDescription2.CertificateExpired:
case AlertDescription2.Reserved: break;
default:
// Both bounds are inclusive: a byte value of 111 or 117 passes, while 110 or 118 throws. The three
// Pseudo names in GetHandshakeTypeName are not listed above, so they are accepted only through
// this range test.
if((byte)handshakeType < 111 || (byte)handshakeType > 117) throw new TlsIllegalParameterException(StringFormatter.Format("The value is not defined (0x{0:X}).", handshakeType));
break;
}
}
/// <summary>
/// Only Inactive and Active pass. GetKeyUpdateRequestName shows them as UpdateNoRequested and
/// UpdateRequested.
/// </summary>
internal static void ValidateKeyUpdateRequest(ChangeCipherKind request)
{
if(request != ChangeCipherKind.Inactive && request != ChangeCipherKind.Active) throw new TlsIllegalParameterException(StringFormatter.Format("The value is not defined (0x{0:X}).", request));
}
/// <summary>
/// The five accepted suites are the ones CreateCipher, GetCipherSuiteName and
/// GetCipherSuiteDescription handle explicitly.
/// </summary>
internal static void ValidateCipherSuite(Tls13CipherSuite cipherSuite)
{
switch(cipherSuite)
{
case Tls13CipherSuite.Aes128GcmSha256:
case Tls13CipherSuite.Aes256GcmSha384:
case Tls13CipherSuite.Chacha20Poly1305Sha256:
case Tls13CipherSuite.Aes128CcmSha256:
case Tls13CipherSuite.Aes128Ccm8Sha256: break;
default: throw new TlsIllegalParameterException(StringFormatter.Format("The value is not defined (0x{0:X}).", cipherSuite));
}
}
/// <summary>
/// Unlisted values give the fixed text Unknown, so their number does not appear in the output.
/// </summary>
internal static string GetMessageDirectionName(MessageDirection direction) => direction switch
{
MessageDirection.Invalid => "Invalid",
MessageDirection.Receive => "Receive",
MessageDirection.Send => "Send",
MessageDirection.Other => "Other",
_ => "Unknown",
};
internal static string GetKeyUpdateRequestName(ChangeCipherKind request) => request switch
{
ChangeCipherKind.Active => "UpdateRequested",
ChangeCipherKind.Inactive => "UpdateNoRequested",
_ => "Unknown",
};
/// <summary>
/// Maps AlertDescription2 members to handshake message names, including the three Pseudo names.
/// Unlisted values read Unknown and lose their number.
/// </summary>
internal static string GetHandshakeTypeName(AlertDescription2 handshakeType) => handshakeType switch
{
AlertDescription2.UnexpectedMessage => "ClientHello",
AlertDescription2.BadRecordMac => "ServerHello",
AlertDescription2.DecryptionFailed => "NewSessionTicket",
AlertDescription2.RecordOverflow => "EndOfEarlyData",
AlertDescription2.DecompressionFailure => "EncryptedExtensions",
AlertDescription2.HandshakeFailure => "Certificate",
AlertDescription2.BadCertificate => "CertificateRequest",
AlertDescription2.UnsupportedCertificate => "CertificateVerify",
AlertDescription2.CertificateRevoked => "Finished",
AlertDescription2.CertificateExpired => "KeyUpdate",
AlertDescription2.Reserved => "MessageHash",
AlertDescription2.ProtocolVersionAlert => "PseudoClientStartHandshake",
AlertDescription2.InsufficientSecurity => "PseudoClientDisconnect",
AlertDescription2.InternalError => "PseudoEmpty",
_ => "Unknown",
};
/// <summary>
/// Only Null and Deflate have names; every other value reads Unknown.
/// </summary>
internal static string GetCompressionMethodName(CompressionKind method) => method switch
{
CompressionKind.Null => "null",
CompressionKind.Deflate => "deflate",
_ => "Unknown",
};
/// <summary>
/// Names a group in two stages. The ten ExtensionKind members are matched first; then the raw value
/// is reinterpreted as BrainpoolCurve for the three Brainpool names. Only if that also fails is it
/// shown as four-digit hex, so 0x1234 reads 0x1234 and 7 reads 0x0007.
/// </summary>
public static string GetNamedGroupName(ExtensionKind group) => group switch
{
ExtensionKind.RenegotiationInfo => "ffdhe2048",
ExtensionKind.ServerName => "ffdhe3072",
ExtensionKind.MaxFragmentLength => "ffdhe4096",
ExtensionKind.Padding => "ffdhe6144",
ExtensionKind.Alpn => "ffdhe8192",
ExtensionKind.ExtendedMasterSecret => "secp256r1",
ExtensionKind.TokenBinding => "secp384r1",
ExtensionKind.SessionTicket => "secp521r1",
ExtensionKind.KeyShare => "x25519",
ExtensionKind.PskKeyExchangeModes => "x448",
_ => (BrainpoolCurve)group switch
{
BrainpoolCurve.BrainpoolP256r1 => "brainpoolp256r1",
BrainpoolCurve.BrainpoolP384r1 => "brainpoolp384r1",
BrainpoolCurve.BrainpoolP512r1 => "brainpoolp512r1",
_ => FormatHex((ushort)group, 2),
},
};
/// <summary>
/// Unknown suites fall back to four-digit hex, so a suite value of 0x1234 reads 0x1234.
/// GetCipherSuiteDescription gives Unknown for the same input instead.
/// </summary>
public static string GetCipherSuiteName(Tls13CipherSuite cipherSuite) => cipherSuite switch
{
Tls13CipherSuite.Aes128GcmSha256 => "TLS_AES_128_GCM_SHA256",
Tls13CipherSuite.Aes256GcmSha384 => "TLS_AES_256_GCM_SHA384",
Tls13CipherSuite.Chacha20Poly1305Sha256 => "TLS_CHACHA20_POLY1305_SHA256",
Tls13CipherSuite.Aes128CcmSha256 => "TLS_AES_128_CCM_SHA256",
Tls13CipherSuite.Aes128Ccm8Sha256 => "TLS_AES_128_CCM_8_SHA256",
_ => FormatHex((ushort)cipherSuite, 2),
};
/// <summary>
/// Describes only the five suites ValidateCipherSuite accepts; any other value reads Unknown.
/// </summary>
internal static string GetCipherSuiteDescription(Tls13CipherSuite cipherSuite) => cipherSuite switch
{
Tls13CipherSuite.Aes128GcmSha256 => "AES with 128-bit key in GCM mode, SHA-256",
Tls13CipherSuite.Aes256GcmSha384 => "AES with 256-bit key in GCM mode, SHA-384",
Tls13CipherSuite.Chacha20Poly1305Sha256 => "ChaCha20-Poly1305, SHA-256",
Tls13CipherSuite.Aes128CcmSha256 => "AES with 128-bit key in CCM mode, SHA-256",
Tls13CipherSuite.Aes128Ccm8Sha256 => "AES with 128-bit key in CCM-8 mode, SHA-256",
_ => "Unknown",
};
/// <summary>
/// Uses underscores, unlike GetProtocolDisplayName. Unknown versions go through the one-argument
/// FormatHex and are padded to four digits, for example 0x0042.
/// </summary>
public static string GetProtocolVersionName(ProtocolVersion version) => version switch
{
ProtocolVersion.Tls10 => "TLS_1.0",
ProtocolVersion.Tls11 => "TLS_1.1",
ProtocolVersion.Tls12 => "TLS_1.2",
ProtocolVersion.Tls13 => "TLS_1.3",
_ => FormatHex((ushort)version),
};
/// <summary>
/// Unknown versions keep the TLS prefix in front of the hex, so 0x1234 reads TLS 0x1234.
/// </summary>
internal static string GetProtocolDisplayName(ProtocolVersion version) => version switch
{
ProtocolVersion.Tls10 => "TLS 1.0",
ProtocolVersion.Tls11 => "TLS 1.1",
ProtocolVersion.Tls12 => "TLS 1.2",
ProtocolVersion.Tls13 => "TLS 1.3",
_ => StringFormatter.Format("TLS {0}", FormatHex((ushort)version)),
};
/// <summary>
/// The value is cast to byte, but the one-argument FormatHex still pads to four digits, so a mode
/// of 2 reads 0x0002.
/// </summary>
public static string GetPskKeyExchangeModeName(FlagKind mode) => mode switch
{
FlagKind.Disabled => "psk_ke",
FlagKind.Enabled => "psk_dhe_ke",
_ => FormatHex((byte)mode),
};
/// <summary>
/// Unknown modes read Unknown followed by the same four-digit hex, for example Unknown 0x0002.
/// </summary>
internal static string GetPskKeyExchangeModeDescription(FlagKind mode) => mode switch
{
FlagKind.Disabled => "PSK-only",
FlagKind.Enabled => "PSK with (EC)DHE",
_ => StringFormatter.Format("Unknown {0}", FormatHex((byte)mode)),
};
/// <summary>
/// Three LogLevel2 members carry certificate type names; every other value reads Unknown.
/// </summary>
internal static string GetCertificateTypeName(LogLevel2 certificateType) => certificateType switch
{
LogLevel2.Debug => "X509",
LogLevel2.Information => "OpenPGP",
LogLevel2.Error => "RawPublicKey",
_ => "Unknown",
};
/// <summary>
/// Snake-case names for the 16 schemes ValidateSignatureScheme accepts; any other scheme becomes
/// four-digit hex.
/// </summary>
public static string GetSignatureSchemeName(SignatureScheme scheme) => scheme switch
{
SignatureScheme.RsaPkcs1Sha1 => "rsa_pkcs1_sha1",
SignatureScheme.EcdsaSha1 => "ecdsa_sha1",
SignatureScheme.RsaPkcs1Sha256 => "rsa_pkcs1_sha256",
SignatureScheme.EcdsaSecp256r1Sha256 => "ecdsa_secp256r1_sha256",
SignatureScheme.EcdsaSecp384r1Sha384 => "ecdsa_secp384r1_sha384",
SignatureScheme.RsaPkcs1Sha384 => "rsa_pkcs1_sha384",
SignatureScheme.RsaPkcs1Sha512 => "rsa_pkcs1_sha512",
SignatureScheme.EcdsaSecp521r1Sha512 => "ecdsa_secp521r1_sha512",
SignatureScheme.RsaPssRsaeSha256 => "rsa_pss_rsae_sha256",
SignatureScheme.RsaPssRsaeSha384 => "rsa_pss_rsae_sha384",
SignatureScheme.RsaPssRsaeSha512 => "rsa_pss_rsae_sha512",
SignatureScheme.Ed25519 => "ed25519",
SignatureScheme.Ed448 => "ed448",
SignatureScheme.RsaPssPssSha256 => "rsa_pss_pss_sha256",
SignatureScheme.RsaPssPssSha384 => "rsa_pss_pss_sha384",
SignatureScheme.RsaPssPssSha512 => "rsa_pss_pss_sha512",
_ => FormatHex((ushort)scheme, 2),
};
/// <summary>
/// byteCount 4 pads unknown modes to eight digits, so a mode of 5 reads 0x00000005.
/// </summary>
public static string GetCertificateChainModeName(CertificateChainMode mode) => mode switch
{
CertificateChainMode.WithoutRoot => "WithoutRoot",
CertificateChainMode.LeafOnly => "LeafOnly",
CertificateChainMode.CurrentChain => "CurrentChain",
CertificateChainMode.WithRoot => "WithRoot",
_ => FormatHex((int)mode, 4),
};
/// <summary>
/// Two-stage lookup. The first switch names 21 ExtensionType members. The value is then
/// reinterpreted as LegacyExtensionType for EcPointFormats and RenegotiationInfo. Only after both
/// stages miss is it shown as four-digit hex, for example 0x1234.
/// </summary>
internal static string GetExtensionTypeName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType) => extensionType switch
{
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerName => "ServerName",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.MaxFragmentLength => "MaxFragmentLength",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.StatusRequest => "StatusRequest",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups => "SupportedGroups",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms => "SignatureAlgorithms",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.UseSrtp => "UseSrtp",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Heartbeat => "Heartbeat",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation => "ApplicationLayerProtocolNegotiation",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignedCertificateTimestamp => "SignedCertificateTimestamp",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ClientCertificateType => "ClientCertificateType",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerCertificateType => "ServerCertificateType",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Padding => "Padding",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare => "KeyShare",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PreSharedKey => "PreSharedKey",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.EarlyData => "EarlyData",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedVersions => "SupportedVersions",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Cookie => "Cookie",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PskKeyExchangeModes => "PskKeyExchangeModes",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.CertificateAuthorities => "CertificateAuthorities",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.OidFilters => "OidFilters",
Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PostHandshakeAuth => "PostHandshakeAuth",
_ => (LegacyExtensionType)extensionType switch
{
LegacyExtensionType.EcPointFormats => "ECPointFormats",
LegacyExtensionType.RenegotiationInfo => "RenegotiationInfo",
_ => FormatHex((ushort)extensionType, 2),
},
};
/// <summary>
/// Unknown descriptions use byteCount 1, so 200 reads Unknown 0xC8. The same 27 members pass
/// ValidateAlertDescription, so validated values never take this path.
/// </summary>
internal static string GetAlertDescriptionName(AlertDescription3 description) => description switch
{
AlertDescription3.CloseNotify => "CloseNotify",
AlertDescription3.UnexpectedMessage => "UnexpectedMessage",
AlertDescription3.BadRecordMac => "BadRecordMac",
AlertDescription3.RecordOverflow => "RecordOverflow",
AlertDescription3.HandshakeFailure => "HandshakeFailure",
AlertDescription3.BadCertificate => "BadCertificate",
AlertDescription3.UnsupportedCertificate => "UnsupportedCertificate",
AlertDescription3.CertificateRevoked => "CertificateRevoked",
AlertDescription3.CertificateExpired => "CertificateExpired",
AlertDescription3.CertificateUnknown => "CertificateUnknown",
AlertDescription3.IllegalParameter => "IllegalParameter",
AlertDescription3.UnknownCa => "UnknownCa",
AlertDescription3.AccessDenied => "AccessDenied",
AlertDescription3.DecodeError => "DecodeError",
AlertDescription3.DecryptError => "DecryptError",
AlertDescription3.ProtocolVersion => "ProtocolVersion",
AlertDescription3.InsufficientSecurity => "InsufficientSecurity",
AlertDescription3.InternalError => "InternalError",
AlertDescription3.InappropriateFallback => "InappropriateFallback",
AlertDescription3.UserCanceled => "UserCanceled",
AlertDescription3.MissingExtension => "MissingExtension",
AlertDescription3.UnsupportedExtension => "UnsupportedExtension",
AlertDescription3.UnrecognizedName => "UnrecognizedName",
AlertDescription3.BadCertificateStatusResponse => "BadCertificateStatusResponse",
AlertDescription3.UnknownPskIdentity => "UnknownPskIdentity",
AlertDescription3.CertificateRequired => "CertificateRequired",
AlertDescription3.NoApplicationProtocol => "NoApplicationProtocol",
_ => StringFormatter.Format("Unknown {0}", FormatHex((byte)description, 1)),
};
/// <summary>
/// Unlisted levels read Unknown; ValidateAlertLevel rejects the same values.
/// </summary>
internal static string GetAlertLevelName(AlertLevel level) => level switch
{
AlertLevel.Warning => "Warning",
AlertLevel.Fatal => "Fatal",
_ => "Unknown",
};
/// <summary>
/// Only Local and Remote have names; other values read Unknown.
/// </summary>
internal static string GetEndpointName(Endpoint endpoint) => endpoint switch
{
Endpoint.Local => "Local",
Endpoint.Remote => "Remote",
_ => "Unknown",
};
/// <summary>
/// Same four types as IsTlsContentType; every other value reads Unknown.
/// </summary>
internal static string GetContentTypeName(RecordType2 type) => type switch
{
RecordType2.ChangeCipherSpec => "ChangeCipherSpec",
RecordType2.Alert => "Alert",
RecordType2.Handshake => "Handshake",
RecordType2.ApplicationData => "ApplicationData",
_ => "Unknown",
};
/// <summary>
/// The pattern match both rejects null, returning No key exchange, and unwraps the value into kind.
/// The ten listed groups match GetNamedGroupName's first stage. Anything else, Brainpool values
/// included, reads Unknown plus four-digit hex.
/// </summary>
internal static string GetKeyExchangeDescription(ExtensionKind? group)
{
if(!(group is ExtensionKind kind)) return "No key exchange";
switch(kind)
{
case ExtensionKind.RenegotiationInfo: return "Diffie-Hellman with 2048-bit prime";
case ExtensionKind.ServerName: return "Diffie-Hellman with 3072-bit prime";
case ExtensionKind.MaxFragmentLength: return "Diffie-Hellman with 4096-bit prime";
case ExtensionKind.Padding: return "Diffie-Hellman with 6144-bit prime";
case ExtensionKind.Alpn: return "Diffie-Hellman with 8192-bit prime";
case ExtensionKind.ExtendedMasterSecret: return "ECDH with secp256r1";
case ExtensionKind.TokenBinding: return "ECDH with secp384r1";
case ExtensionKind.SessionTicket: return "ECDH with secp521r1";
case ExtensionKind.KeyShare: return "ECDH with X25519";
case ExtensionKind.PskKeyExchangeModes: return "ECDH with X448";
}
// group.Value cannot throw here because the null case returned at the top of the method.
return StringFormatter.Format("Unknown {0}", FormatHex((ushort)group.Value, 2));
}
/// <summary>
/// Accepts exactly the two modes GetPskKeyExchangeModeName names.
/// </summary>
public static bool IsValidPskKeyExchangeMode(FlagKind mode) => mode == FlagKind.Disabled || mode == FlagKind.Enabled;
/// <summary>
/// True for the same four versions that GetProtocol maps to a protocol other than None.
/// </summary>
public static bool IsSupportedProtocolVersion(ProtocolVersion version) => version == ProtocolVersion.Tls10 || version == ProtocolVersion.Tls11 || version == ProtocolVersion.Tls12 || version == ProtocolVersion.Tls13;
/// <summary>
/// Upper-case names for single flag values. As a nested class it can call the enclosing class's
/// private FormatHex, so unnamed values appear as hex with at least four digits.
/// </summary>
public static class Flags
{
/// <summary>
/// Ed448 has no arm here, although GetSignatureSchemeName names the matching scheme, so any such
/// flag value is shown as hex.
/// </summary>
public static string GetSignatureSchemeFlagName(SignatureFlags flag) => flag switch
{
SignatureFlags.None => "None",
SignatureFlags.RsaPkcs1Sha256 => "RSA_PKCS1_SHA256",
SignatureFlags.RsaPkcs1Sha384 => "RSA_PKCS1_SHA384",
SignatureFlags.RsaPkcs1Sha512 => "RSA_PKCS1_SHA512",
SignatureFlags.EcdsaSecp256r1Sha256 => "ECDSA_SECP256R1_SHA256",
SignatureFlags.EcdsaSecp384r1Sha384 => "ECDSA_SECP384R1_SHA384",
SignatureFlags.EcdsaSecp521r1Sha512 => "ECDSA_SECP521R1_SHA512",
SignatureFlags.RsaPssRsaeSha256 => "RSA_PSS_RSAE_SHA256",
SignatureFlags.RsaPssRsaeSha384 => "RSA_PSS_RSAE_SHA384",
SignatureFlags.RsaPssRsaeSha512 => "RSA_PSS_RSAE_SHA512",
SignatureFlags.RsaPssPssSha256 => "RSA_PSS_PSS_SHA256",
SignatureFlags.RsaPssPssSha384 => "RSA_PSS_PSS_SHA384",
SignatureFlags.RsaPssPssSha512 => "RSA_PSS_PSS_SHA512",
SignatureFlags.Ed25519 => "ED25519",
SignatureFlags.RsaPkcs1Sha1 => "RSA_PKCS1_SHA1",
SignatureFlags.EcdsaSha1 => "ECDSA_SHA1",
_ => TlsValueHelpers.FormatHex((int)flag),
};
/// <summary>
/// Covers five DHE sizes and four ECDHE curves. There is no X448 arm, although GetNamedGroupName
/// names x448.
/// </summary>
public static string GetKeyExchangeFlagName(CurveFlags flag) => flag switch
{
CurveFlags.None => "None",
CurveFlags.Dhe2048 => "DHE_2048",
CurveFlags.Dhe3072 => "DHE_3072",
CurveFlags.Dhe4096 => "DHE_4096",
CurveFlags.Dhe6144 => "DHE_6144",
CurveFlags.Dhe8192 => "DHE_8192",
CurveFlags.EcdheSecp256r1 => "ECDHE_SECP256R1",
CurveFlags.EcdheSecp384r1 => "ECDHE_SECP384R1",
CurveFlags.EcdheSecp521r1 => "ECDHE_SECP521R1",
CurveFlags.EcdheX25519 => "ECDHE_X25519",
_ => TlsValueHelpers.FormatHex((int)flag),
};
}
}
