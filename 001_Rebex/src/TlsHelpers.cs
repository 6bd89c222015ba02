/*
 * Checks, converts and names TLS 1.3 enum values such as named groups, alerts, signature schemes,
 * handshake types and cipher suites. The Validate methods throw TlsProtocolException with the raw
 * value in hex when a value is outside the accepted set, and the Is methods run similar range
 * checks but return a bool. The Get*Name and Get*Description methods turn values into text; for
 * unmatched values most fall back to "Unknown" or to a hex string built by FormatHex. CreateCipher
 * turns a version, group and suite into a TlsCipher using the private ToTlsProtocol and
 * ToKeyExchangeAlgorithm. The class holds no state, so calls may come in any order, and the nested
 * Flags class names values of two flags enums.
 */
using Rebex.Net;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;
using System;

internal static class TlsHelpers
{
    /// <summary>
    /// Uses the default width, which the switch below sets to four hex digits, so FormatHex(26)
    /// gives "0x001A".
    /// </summary>
    private static string FormatHex(int value)
    {
        return FormatHex(value, 0);
    }

    /// <summary>
    /// byteCount sets the minimum number of hex digits as two per byte: 1 gives "0x05" for 5 and 4
    /// gives "0x00000005". Any other count, including the 0 from the one-argument overload, uses
    /// four digits. X formats only pad and never truncate, so a value wider than the chosen width
    /// still prints in full.
    /// </summary>
    private static string FormatHex(int value, int byteCount)
    {
        switch (byteCount)
        {
            case 1:
                return StringFormatter.Format("0x{0:X2}", value);
            case 2:
                return StringFormatter.Format("0x{0:X4}", value);
            case 3:
                return StringFormatter.Format("0x{0:X6}", value);
            case 4:
                return StringFormatter.Format("0x{0:X8}", value);
            default:
                return StringFormatter.Format("0x{0:X4}", value);
        }
    }

    /// <summary>
    /// Only the bulk cipher part depends on the suite. An unmatched suite leaves the algorithm None
    /// and the key length 0, and both CCM suites keep mode None because their cases never set it.
    /// The version and group are converted separately and passed in along with constant arguments.
    /// </summary>
    public static TlsCipher CreateCipher(ProtocolVersion version, NamedGroup group, CipherSuite suite)
    {
        TlsBulkCipherMode mode = TlsBulkCipherMode.None;
        int keyLength = 0;
        TlsBulkCipherAlgorithm algorithm = TlsBulkCipherAlgorithm.None;
        switch (suite)
        {
            case CipherSuite.Aes128GcmSha256:
                algorithm = TlsBulkCipherAlgorithm.AES;
                mode = TlsBulkCipherMode.GCM;
                keyLength = 16;
                break;
            case CipherSuite.Aes256GcmSha384:
                algorithm = TlsBulkCipherAlgorithm.AES;
                mode = TlsBulkCipherMode.GCM;
                keyLength = 32;
                break;
            // The mode is set to GCM here as well, the same as for the two AES-GCM suites.
            case CipherSuite.Chacha20Poly1305Sha256:
                algorithm = TlsBulkCipherAlgorithm.Chacha20Poly1305;
                mode = TlsBulkCipherMode.GCM;
                keyLength = 32;
                break;
            case CipherSuite.Aes128CcmSha256:
                algorithm = TlsBulkCipherAlgorithm.AES;
                keyLength = 16;
                break;
            case CipherSuite.Aes128Ccm8Sha256:
                algorithm = TlsBulkCipherAlgorithm.AES;
                keyLength = 16;
                break;
        }

        TlsProtocol protocol = ToTlsProtocol(version);
        TlsKeyExchangeAlgorithm keyExchange = ToKeyExchangeAlgorithm(group);
        // The same key length goes into two argument positions. The MAC algorithm is None, the
        // suite id is NULL, and the other numeric arguments are zero.
        return new TlsCipher(algorithm, TlsMacAlgorithm.None, mode, 0, keyLength, keyLength, 0, 0, 0, 0, protocol, keyExchange, TlsCipherSuiteId.NULL, SignatureHashAlgorithm.MD5, false);
    }

    /// <summary>
    /// Every group in the four ECDHE cases maps to ECDHE. For the other groups, the unsigned
    /// subtraction accepts exactly 256 through 260: a value below 256, such as 255, wraps to
    /// 4294967295 and fails the &lt;= 4 test.
    /// </summary>
    private static TlsKeyExchangeAlgorithm ToKeyExchangeAlgorithm(NamedGroup group)
    {
        switch (group)
        {
            case NamedGroup.Secp256r1:
            case NamedGroup.Secp384r1:
            case NamedGroup.Secp521r1:
            case NamedGroup.X25519:
                return TlsKeyExchangeAlgorithm.ECDHE;
            default:
                if ((uint)((ushort)group - 256) <= 4u)
                {
                    return (TlsKeyExchangeAlgorithm)8;
                }

                return TlsKeyExchangeAlgorithm.None;
        }
    }

    /// <summary>
    /// C# switch order does not matter, so placing default first still lets the four named versions
    /// match. Any other version maps to TlsProtocol.None.
    /// </summary>
    private static TlsProtocol ToTlsProtocol(ProtocolVersion version)
    {
        switch (version)
        {
            default:
                return TlsProtocol.None;
            case ProtocolVersion.Tls10:
                return TlsProtocol.TLS10;
            case ProtocolVersion.Tls11:
                return TlsProtocol.TLS11;
            case ProtocolVersion.Tls12:
                return TlsProtocol.TLS12;
            case ProtocolVersion.Tls13:
                return TlsProtocol.TLS13;
        }
    }

    /// <summary>
    /// Extension method that turns a failed validation status into the alert to send. Valid has no
    /// alert and throws InvalidOperationException, so callers must rule out Valid first. Any status
    /// not listed falls through with the default label to CertificateUnknown.
    /// </summary>
    public static AlertDescription3 MapHashAlgorithm(this HashAlgorithmType status)
    {
        switch (status)
        {
            case HashAlgorithmType.Valid:
                throw new InvalidOperationException("Invalid use of method.");
            default:
            case HashAlgorithmType.NotTrusted:
            case HashAlgorithmType.Unknown:
            case HashAlgorithmType.Incomplete:
                return AlertDescription3.CertificateUnknown;
            case HashAlgorithmType.UnsupportedAlgorithm:
            case HashAlgorithmType.InvalidUsage:
                return AlertDescription3.UnsupportedCertificate;
            case HashAlgorithmType.InvalidSignature:
                return AlertDescription3.BadCertificate;
            case HashAlgorithmType.Revoked:
                return AlertDescription3.CertificateRevoked;
            case HashAlgorithmType.Expired:
                return AlertDescription3.CertificateExpired;
            case HashAlgorithmType.UnknownAuthority:
                return AlertDescription3.UnknownCa;
        }
    }

    /// <summary>
    /// Accepts three numeric bands: 23 to 25, 256 to 260 and 29 to 30. Each test uses the
    /// unsigned-wrap trick, so a value below a band's start becomes huge and fails that band. A
    /// group passes if any one band holds it, and only a value outside all three throws.
    /// </summary>
    public static void ValidateNamedGroup(NamedGroup group)
    {
        if ((uint)((ushort)group - 23) > 2u && (uint)((ushort)group - 256) > 4u && (uint)((ushort)group - 29) > 1u)
        {
            throw new TlsProtocolException($"The value is not defined (0x{group:X}).");
        }
    }

    /// <summary>
    /// Splits the byte value into three bands so each band can check its own accepted set. Any
    /// value that no band accepts, such as 41, reaches the throw at the end.
    /// </summary>
    public static void ValidateAlertDescription(AlertDescription3 description)
    {
        // In the band 0 to 40, only the four named descriptions and 0 pass.
        if ((byte)description <= 40u)
        {
            switch (description)
            {
                case AlertDescription3.UnexpectedMessage:
                case AlertDescription3.BadRecordMac:
                case AlertDescription3.RecordOverflow:
                case AlertDescription3.HandshakeFailure:
                    return;
            }

            if ((byte)description == 0)
            {
                return;
            }
        }
        else if ((byte)description <= 80u)
        {
            if ((uint)((byte)description - 42) <= 9u || (uint)((byte)description - 70) <= 1u || description == AlertDescription3.InternalError)
            {
                return;
            }
        }
        else
        {
            switch (description)
            {
                case AlertDescription3.InappropriateFallback:
                case AlertDescription3.UserCanceled:
                case AlertDescription3.MissingExtension:
                case AlertDescription3.UnsupportedExtension:
                case AlertDescription3.UnrecognizedName:
                case AlertDescription3.BadCertificateStatusResponse:
                case AlertDescription3.UnknownPskIdentity:
                case AlertDescription3.CertificateRequired:
                case AlertDescription3.NoApplicationProtocol:
                    return;
            }
        }

        throw new TlsProtocolException($"The value is not defined (0x{description:X}).");
    }

    internal static bool IsNone(NameType nameType)
    {
        return nameType == NameType.None;
    }

    /// <summary>
    /// Only levels 1 and 2 pass. A level of 0 wraps to 4294967295 after the subtraction and throws.
    /// </summary>
    public static void ValidateAlertLevel(AlertLevel2 level)
    {
        if ((uint)((byte)level - 1) <= 1u)
        {
            return;
        }

        throw new TlsProtocolException($"The value is not defined (0x{level:X}).");
    }

    /// <summary>
    /// Throwing version of IsValidContentType, so both methods always agree on what counts as
    /// valid.
    /// </summary>
    public static void ValidateContentType(ContentType contentType)
    {
        if (!IsValidContentType(contentType))
        {
            throw new TlsProtocolException($"The value is not defined (0x{contentType:X}).");
        }
    }

    /// <summary>
    /// True only for byte values 20 through 23. For example, 19 wraps to a large unsigned number
    /// and 24 gives 4, both above 3.
    /// </summary>
    public static bool IsValidContentType(ContentType contentType)
    {
        return (uint)((byte)contentType - 20) <= 3u;
    }

    /// <summary>
    /// True for the twelve named extensions and for the two numeric ranges below. Every other
    /// value, including 46 unless it is one of the named members, returns false.
    /// </summary>
    public static bool IsSupportedExtension(ExtensionType extension)
    {
        switch (extension)
        {
            case ExtensionType.ServerName:
            case ExtensionType.MaxFragmentLength:
            case ExtensionType.StatusRequest:
            case ExtensionType.SupportedGroups:
            case ExtensionType.SignatureAlgorithms:
            case ExtensionType.UseSrtp:
            case ExtensionType.Heartbeat:
            case ExtensionType.ApplicationLayerProtocolNegotiation:
            case ExtensionType.SignedCertificateTimestamp:
            case ExtensionType.ClientCertificateType:
            case ExtensionType.ServerCertificateType:
            case ExtensionType.Padding:
                return true;
        }

        // Accepts 47 through 51.
        if ((uint)((ushort)extension - 47) <= 4u)
        {
            return true;
        }

        // Accepts 41 through 45.
        return (uint)((ushort)extension - 41) <= 4u;
    }

    /// <summary>
    /// Narrows the 16-bit value by band: up to 515, 516 to 1027, 1028 to 1283, and above 1283. Each
    /// band then accepts only its own few values, so a value that matches no entry in its band
    /// throws even if another band would have accepted it.
    /// </summary>
    public static void ValidateSignatureScheme(SignatureScheme scheme)
    {
        if ((ushort)scheme <= 1027u)
        {
            if ((ushort)scheme <= 515u)
            {
                // In the lowest band, only RsaPkcs1Sha1 and the raw value 515 pass.
                // GetSignatureSchemeName gives 515 the name "ecdsa_sha1".
                if (scheme != SignatureScheme.RsaPkcs1Sha1 && (ushort)scheme != 515)
                {
                    throw new TlsProtocolException($"The value is not defined (0x{scheme:X}).");
                }
            }
            else if (scheme != SignatureScheme.RsaPkcs1Sha256 && scheme != SignatureScheme.EcdsaSecp256r1Sha256)
            {
                throw new TlsProtocolException($"The value is not defined (0x{scheme:X}).");
            }
        }
        else if ((ushort)scheme <= 1283u)
        {
            if (scheme != SignatureScheme.RsaPkcs1Sha384 && scheme != SignatureScheme.EcdsaSecp384r1Sha384)
            {
                throw new TlsProtocolException($"The value is not defined (0x{scheme:X}).");
            }
        }
        else if (scheme != SignatureScheme.RsaPkcs1Sha512 && scheme != SignatureScheme.EcdsaSecp521r1Sha512 && (uint)((ushort)scheme - 2052) > 7u)
        {
            throw new TlsProtocolException($"The value is not defined (0x{scheme:X}).");
        }
    }

    /// <summary>
    /// Passes the ten named types, and also 20 and 111 through 117 through the numeric tests.
    /// Everything else throws.
    /// </summary>
    public static void ValidateHandshakeType(HandshakeType type)
    {
        switch (type)
        {
            case HandshakeType.ClientHello:
            case HandshakeType.ServerHello:
            case HandshakeType.NewSessionTicket:
            case HandshakeType.Certificate2:
            case HandshakeType.EncryptedExtensions:
            case HandshakeType.Certificate:
            case HandshakeType.CertificateRequest:
            case HandshakeType.CertificateVerify:
            case HandshakeType.KeyUpdate:
            case HandshakeType.MessageHash:
                return;
        }

        if ((byte)type == 20 || (uint)((byte)type - 111) <= 6u)
        {
            return;
        }

        throw new TlsProtocolException($"The value is not defined (0x{type:X}).");
    }

    /// <summary>
    /// Only 0 and 1 pass. Any byte above 1 throws.
    /// </summary>
    internal static void ValidateKeyUpdateRequest(KeyUpdateRequest request)
    {
        if ((byte)request > 1u)
        {
            throw new TlsProtocolException($"The value is not defined (0x{request:X}).");
        }
    }

    /// <summary>
    /// Accepts exactly the five values 4865 through 4869. Smaller values wrap to large unsigned
    /// numbers and fail the test.
    /// </summary>
    internal static void ValidateCipherSuite(CipherSuite suite)
    {
        if ((uint)((ushort)suite - 4865) > 4u)
        {
            throw new TlsProtocolException($"The value is not defined (0x{suite:X}).");
        }
    }

    /// <summary>
    /// Any value outside the four named members gives "Unknown".
    /// </summary>
    internal static string GetTransferDirectionName(DataRequestKind kind)
    {
        switch (kind)
        {
            case DataRequestKind.Invalid:
                return "Invalid";
            case DataRequestKind.Receive:
                return "Receive";
            case DataRequestKind.Send:
                return "Send";
            case DataRequestKind.Other:
                return "Other";
            default:
                return "Unknown";
        }
    }

    /// <summary>
    /// Checks 0 by its raw byte value and 1 through the named member, and any other byte gives
    /// "Unknown".
    /// </summary>
    internal static string GetKeyUpdateRequestName(KeyUpdateRequest request)
    {
        if ((byte)request == 0)
        {
            return "UpdateNoRequested";
        }

        if (request == KeyUpdateRequest.UpdateRequested)
        {
            return "UpdateRequested";
        }

        return "Unknown";
    }

    /// <summary>
    /// The Certificate2 member is reported as "EndOfEarlyData". The raw value 20 is named
    /// "Finished" through the numeric check below, and anything else gives "Unknown".
    /// </summary>
    internal static string GetHandshakeTypeName(HandshakeType type)
    {
        switch (type)
        {
            case HandshakeType.ClientHello:
                return "ClientHello";
            case HandshakeType.ServerHello:
                return "ServerHello";
            case HandshakeType.NewSessionTicket:
                return "NewSessionTicket";
            case HandshakeType.Certificate2:
                return "EndOfEarlyData";
            case HandshakeType.EncryptedExtensions:
                return "EncryptedExtensions";
            case HandshakeType.Certificate:
                return "Certificate";
            case HandshakeType.CertificateRequest:
                return "CertificateRequest";
            case HandshakeType.CertificateVerify:
                return "CertificateVerify";
            case HandshakeType.KeyUpdate:
                return "KeyUpdate";
            case HandshakeType.PseudoClientStartHandshake:
                return "PseudoClientStartHandshake";
            case HandshakeType.PseudoClientDisconnect:
                return "PseudoClientDisconnect";
            case HandshakeType.PseudoEmpty:
                return "PseudoEmpty";
            case HandshakeType.MessageHash:
                return "MessageHash";
        }

        if ((byte)type == 20)
        {
            return "Finished";
        }

        return "Unknown";
    }

    /// <summary>
    /// Byte 0 gives "null" and Deflate gives "deflate". Anything else gives "Unknown".
    /// </summary>
    internal static string GetCompressionMethodName(CompressionMethod3 method)
    {
        if ((byte)method == 0)
        {
            return "null";
        }

        if (method == CompressionMethod3.Deflate)
        {
            return "deflate";
        }

        return "Unknown";
    }

    /// <summary>
    /// The first switch covers the NamedGroup members. The second reads the same number as a
    /// BrainpoolCurve for three more names, and anything left prints as four hex digits, for
    /// example 66 gives "0x0042".
    /// </summary>
    public static string GetNamedGroupName(NamedGroup group)
    {
        switch (group)
        {
            case NamedGroup.Ffdhe2048:
                return "ffdhe2048";
            case NamedGroup.Ffdhe3072:
                return "ffdhe3072";
            case NamedGroup.Ffdhe4096:
                return "ffdhe4096";
            case NamedGroup.Ffdhe6144:
                return "ffdhe6144";
            case NamedGroup.Ffdhe8192:
                return "ffdhe8192";
            case NamedGroup.Secp256r1:
                return "secp256r1";
            case NamedGroup.Secp384r1:
                return "secp384r1";
            case NamedGroup.Secp521r1:
                return "secp521r1";
            case NamedGroup.X25519:
                return "x25519";
            case NamedGroup.X448:
                return "x448";
        }

        switch ((BrainpoolCurve)group)
        {
            case BrainpoolCurve.BrainpoolP256r1:
                return "brainpoolp256r1";
            case BrainpoolCurve.BrainpoolP384r1:
                return "brainpoolp384r1";
            case BrainpoolCurve.BrainpoolP512r1:
                return "brainpoolp512r1";
            default:
                return FormatHex((ushort)group, 2);
        }
    }

    /// <summary>
    /// Suites not listed print as four hex digits. For example, 4870 gives "0x1306".
    /// </summary>
    public static string GetCipherSuiteName(CipherSuite suite)
    {
        switch (suite)
        {
            default:
                return FormatHex((ushort)suite, 2);
            case CipherSuite.Aes128GcmSha256:
                return "TLS_AES_128_GCM_SHA256";
            case CipherSuite.Aes256GcmSha384:
                return "TLS_AES_256_GCM_SHA384";
            case CipherSuite.Chacha20Poly1305Sha256:
                return "TLS_CHACHA20_POLY1305_SHA256";
            case CipherSuite.Aes128CcmSha256:
                return "TLS_AES_128_CCM_SHA256";
            case CipherSuite.Aes128Ccm8Sha256:
                return "TLS_AES_128_CCM_8_SHA256";
        }
    }

    /// <summary>
    /// Unlike GetCipherSuiteName, unknown suites give "Unknown" rather than hex.
    /// </summary>
    internal static string GetCipherSuiteDescription(CipherSuite suite)
    {
        switch (suite)
        {
            default:
                return "Unknown";
            case CipherSuite.Aes128GcmSha256:
                return "AES with 128-bit key in GCM mode, SHA-256";
            case CipherSuite.Aes256GcmSha384:
                return "AES with 256-bit key in GCM mode, SHA-384";
            case CipherSuite.Chacha20Poly1305Sha256:
                return "ChaCha20-Poly1305, SHA-256";
            case CipherSuite.Aes128CcmSha256:
                return "AES with 128-bit key in CCM mode, SHA-256";
            case CipherSuite.Aes128Ccm8Sha256:
                return "AES with 128-bit key in CCM-8 mode, SHA-256";
        }
    }

    /// <summary>
    /// Unknown versions use FormatHex's default four-digit width, for example 768 gives "0x0300".
    /// </summary>
    public static string GetProtocolVersionName(ProtocolVersion version)
    {
        switch (version)
        {
            default:
                return FormatHex((ushort)version);
            case ProtocolVersion.Tls10:
                return "TLS_1.0";
            case ProtocolVersion.Tls11:
                return "TLS_1.1";
            case ProtocolVersion.Tls12:
                return "TLS_1.2";
            case ProtocolVersion.Tls13:
                return "TLS_1.3";
        }
    }

    /// <summary>
    /// Display form with spaces. An unknown version 768 gives "TLS 0x0300".
    /// </summary>
    internal static string GetProtocolDisplayName(ProtocolVersion version)
    {
        switch (version)
        {
            default:
                return StringFormatter.Format("TLS {0}", FormatHex((ushort)version));
            case ProtocolVersion.Tls10:
                return "TLS 1.0";
            case ProtocolVersion.Tls11:
                return "TLS 1.1";
            case ProtocolVersion.Tls12:
                return "TLS 1.2";
            case ProtocolVersion.Tls13:
                return "TLS 1.3";
        }
    }

    /// <summary>
    /// Mode 0 is checked by its raw byte value. An unknown mode prints with the default four
    /// digits, for example 2 gives "0x0002".
    /// </summary>
    public static string GetPskKeyExchangeModeName(PskKeyExchangeMode mode)
    {
        if ((byte)mode == 0)
        {
            return "psk_ke";
        }

        if (mode == PskKeyExchangeMode.PskDheKe)
        {
            return "psk_dhe_ke";
        }

        return FormatHex((byte)mode);
    }

    /// <summary>
    /// Same matching as GetPskKeyExchangeModeName, but an unknown mode 2 gives "Unknown 0x0002".
    /// </summary>
    internal static string GetPskKeyExchangeModeDescription(PskKeyExchangeMode mode)
    {
        if ((byte)mode == 0)
        {
            return "PSK-only";
        }

        if (mode == PskKeyExchangeMode.PskDheKe)
        {
            return "PSK with (EC)DHE";
        }

        return StringFormatter.Format("Unknown {0}", FormatHex((byte)mode));
    }

    internal static string GetCertificateTypeName(CertificateType type)
    {
        switch (type)
        {
            default:
                return "Unknown";
            case CertificateType.X509:
                return "X509";
            case CertificateType.OpenPgp:
                return "OpenPGP";
            case CertificateType.RawPublicKey:
                return "RawPublicKey";
        }
    }

    /// <summary>
    /// Named schemes return their lowercase wire names. The raw value 515 gets "ecdsa_sha1", and
    /// anything else prints as four hex digits.
    /// </summary>
    public static string GetSignatureSchemeName(SignatureScheme scheme)
    {
        switch (scheme)
        {
            case SignatureScheme.RsaPkcs1Sha1:
                return "rsa_pkcs1_sha1";
            case SignatureScheme.RsaPkcs1Sha256:
                return "rsa_pkcs1_sha256";
            case SignatureScheme.RsaPkcs1Sha384:
                return "rsa_pkcs1_sha384";
            case SignatureScheme.RsaPkcs1Sha512:
                return "rsa_pkcs1_sha512";
            case SignatureScheme.EcdsaSecp256r1Sha256:
                return "ecdsa_secp256r1_sha256";
            case SignatureScheme.EcdsaSecp384r1Sha384:
                return "ecdsa_secp384r1_sha384";
            case SignatureScheme.EcdsaSecp521r1Sha512:
                return "ecdsa_secp521r1_sha512";
            case SignatureScheme.RsaPssRsaeSha256:
                return "rsa_pss_rsae_sha256";
            case SignatureScheme.RsaPssRsaeSha384:
                return "rsa_pss_rsae_sha384";
            case SignatureScheme.RsaPssRsaeSha512:
                return "rsa_pss_rsae_sha512";
            case SignatureScheme.Ed25519:
                return "ed25519";
            case SignatureScheme.Ed448:
                return "ed448";
            case SignatureScheme.RsaPssPssSha256:
                return "rsa_pss_pss_sha256";
            case SignatureScheme.RsaPssPssSha384:
                return "rsa_pss_pss_sha384";
            case SignatureScheme.RsaPssPssSha512:
                return "rsa_pss_pss_sha512";
        }

        if ((ushort)scheme == 515)
        {
            return "ecdsa_sha1";
        }

        return FormatHex((ushort)scheme, 2);
    }

    /// <summary>
    /// Unknown modes print as eight hex digits, for example 5 gives "0x00000005".
    /// </summary>
    public static string GetCertificateChainModeName(CertificateChainMode mode)
    {
        switch (mode)
        {
            default:
                return FormatHex((int)mode, 4);
            case CertificateChainMode.WithoutRoot:
                return "WithoutRoot";
            case CertificateChainMode.LeafOnly:
                return "LeafOnly";
            case CertificateChainMode.CurrentChain:
                return "CurrentChain";
            case CertificateChainMode.WithRoot:
                return "WithRoot";
        }
    }

    /// <summary>
    /// The default branch reads the value as an ExtensionType2 to name two more extensions.
    /// Anything still unmatched prints as four hex digits.
    /// </summary>
    internal static string GetExtensionName(ExtensionType extension)
    {
        switch (extension)
        {
            default:
                switch ((ExtensionType2)extension)
                {
                    case ExtensionType2.RenegotiationInfo:
                        return "RenegotiationInfo";
                    case ExtensionType2.EcPointFormats:
                        return "ECPointFormats";
                    default:
                        return FormatHex((ushort)extension, 2);
                }
            case ExtensionType.ServerName:
                return "ServerName";
            case ExtensionType.MaxFragmentLength:
                return "MaxFragmentLength";
            case ExtensionType.StatusRequest:
                return "StatusRequest";
            case ExtensionType.SupportedGroups:
                return "SupportedGroups";
            case ExtensionType.SignatureAlgorithms:
                return "SignatureAlgorithms";
            case ExtensionType.UseSrtp:
                return "UseSrtp";
            case ExtensionType.Heartbeat:
                return "Heartbeat";
            case ExtensionType.ApplicationLayerProtocolNegotiation:
                return "ApplicationLayerProtocolNegotiation";
            case ExtensionType.SignedCertificateTimestamp:
                return "SignedCertificateTimestamp";
            case ExtensionType.ClientCertificateType:
                return "ClientCertificateType";
            case ExtensionType.ServerCertificateType:
                return "ServerCertificateType";
            case ExtensionType.Padding:
                return "Padding";
            case ExtensionType.KeyShare:
                return "KeyShare";
            case ExtensionType.PreSharedKey:
                return "PreSharedKey";
            case ExtensionType.EarlyData:
                return "EarlyData";
            case ExtensionType.SupportedVersions:
                return "SupportedVersions";
            case ExtensionType.Cookie:
                return "Cookie";
            case ExtensionType.PskKeyExchangeModes:
                return "PskKeyExchangeModes";
            case ExtensionType.CertificateAuthorities:
                return "CertificateAuthorities";
            case ExtensionType.OidFilters:
                return "OidFilters";
            case ExtensionType.PostHandshakeAuth:
                return "PostHandshakeAuth";
        }
    }

    /// <summary>
    /// Matches the named descriptions first. In the default branch, byte 0 is named "CloseNotify",
    /// and any other unmatched byte prints with two digits, for example 255 gives "Unknown 0xFF".
    /// </summary>
    internal static string GetAlertDescriptionName(AlertDescription3 description)
    {
        switch (description)
        {
            case AlertDescription3.UnexpectedMessage:
                return "UnexpectedMessage";
            case AlertDescription3.BadRecordMac:
                return "BadRecordMac";
            case AlertDescription3.RecordOverflow:
                return "RecordOverflow";
            case AlertDescription3.HandshakeFailure:
                return "HandshakeFailure";
            case AlertDescription3.BadCertificate:
                return "BadCertificate";
            case AlertDescription3.UnsupportedCertificate:
                return "UnsupportedCertificate";
            case AlertDescription3.CertificateRevoked:
                return "CertificateRevoked";
            case AlertDescription3.CertificateExpired:
                return "CertificateExpired";
            case AlertDescription3.CertificateUnknown:
                return "CertificateUnknown";
            case AlertDescription3.IllegalParameter:
                return "IllegalParameter";
            case AlertDescription3.UnknownCa:
                return "UnknownCa";
            case AlertDescription3.AccessDenied:
                return "AccessDenied";
            case AlertDescription3.DecodeError:
                return "DecodeError";
            case AlertDescription3.DecryptError:
                return "DecryptError";
            case AlertDescription3.ProtocolVersion:
                return "ProtocolVersion";
            case AlertDescription3.InsufficientSecurity:
                return "InsufficientSecurity";
            case AlertDescription3.InternalError:
                return "InternalError";
            case AlertDescription3.InappropriateFallback:
                return "InappropriateFallback";
            case AlertDescription3.UserCanceled:
                return "UserCanceled";
            case AlertDescription3.MissingExtension:
                return "MissingExtension";
            case AlertDescription3.UnsupportedExtension:
                return "UnsupportedExtension";
            case AlertDescription3.UnrecognizedName:
                return "UnrecognizedName";
            case AlertDescription3.BadCertificateStatusResponse:
                return "BadCertificateStatusResponse";
            case AlertDescription3.UnknownPskIdentity:
                return "UnknownPskIdentity";
            case AlertDescription3.CertificateRequired:
                return "CertificateRequired";
            case AlertDescription3.NoApplicationProtocol:
                return "NoApplicationProtocol";
            default:
                if ((byte)description == 0)
                {
                    return "CloseNotify";
                }

                return StringFormatter.Format("Unknown {0}", FormatHex((byte)description, 1));
        }
    }

    internal static string GetAlertLevelName(AlertLevel2 level)
    {
        switch (level)
        {
            case AlertLevel2.Warning:
                return "Warning";
            case AlertLevel2.Fatal:
                return "Fatal";
            default:
                return "Unknown";
        }
    }

    /// <summary>
    /// Any value other than Local or Remote gives "Unknown".
    /// </summary>
    internal static string GetEndpointRoleName(EndpointRole role)
    {
        switch (role)
        {
            default:
                return "Unknown";
            case EndpointRole.Local:
                return "Local";
            case EndpointRole.Remote:
                return "Remote";
        }
    }

    internal static string GetContentTypeName(ContentType contentType)
    {
        switch (contentType)
        {
            default:
                return "Unknown";
            case ContentType.ChangeCipherSpec:
                return "ChangeCipherSpec";
            case ContentType.Alert:
                return "Alert";
            case ContentType.Handshake:
                return "Handshake";
            case ContentType.ApplicationData:
                return "ApplicationData";
        }
    }

    /// <summary>
    /// A null group gives "No key exchange". Group.Value in the default case cannot throw, because
    /// HasValue was already checked.
    /// </summary>
    internal static string GetKeyExchangeDescription(NamedGroup? group)
    {
        if (!group.HasValue)
        {
            return "No key exchange";
        }

        switch (group.GetValueOrDefault())
        {
            default:
                return StringFormatter.Format("Unknown {0}", FormatHex((ushort)group.Value, 2));
            case NamedGroup.Secp256r1:
                return "ECDH with secp256r1";
            case NamedGroup.Secp384r1:
                return "ECDH with secp384r1";
            case NamedGroup.Secp521r1:
                return "ECDH with secp521r1";
            case NamedGroup.X25519:
                return "ECDH with X25519";
            case NamedGroup.X448:
                return "ECDH with X448";
            case NamedGroup.Ffdhe2048:
                return "Diffie-Hellman with 2048-bit prime";
            case NamedGroup.Ffdhe3072:
                return "Diffie-Hellman with 3072-bit prime";
            case NamedGroup.Ffdhe4096:
                return "Diffie-Hellman with 4096-bit prime";
            case NamedGroup.Ffdhe6144:
                return "Diffie-Hellman with 6144-bit prime";
            case NamedGroup.Ffdhe8192:
                return "Diffie-Hellman with 8192-bit prime";
        }
    }

    /// <summary>
    /// True only for bytes 0 and 1, the same set GetPskKeyExchangeModeName names.
    /// </summary>
    public static bool IsValidPskMode(PskKeyExchangeMode mode)
    {
        if ((byte)mode <= 1u)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True only for 769 through 772. Values below 769 wrap to large unsigned numbers and fail the
    /// test.
    /// </summary>
    public static bool IsKnownProtocolVersion(ProtocolVersion version)
    {
        if ((uint)((ushort)version - 769) <= 3u)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Names values of flags enums that hold one flag. None of the shown cases handles a
    /// combination, so a value matching no case prints as hex.
    /// </summary>
    public static class Flags
    {
        public static string GetSignatureAlgorithmName(SignatureSchemeFlags schemes)
        {
            // The first switch compares the raw long against 0 and the four lowest bit values, for
            // example 8 gives "ECDSA_SECP256R1_SHA256". The second switch compares against the
            // named enum members.
            switch ((long)schemes)
            {
                case 0:
                    return "None";
                case 1:
                    return "RSA_PKCS1_SHA256";
                case 2:
                    return "RSA_PKCS1_SHA384";
                case 4:
                    return "RSA_PKCS1_SHA512";
                case 8:
                    return "ECDSA_SECP256R1_SHA256";
            }

            switch (schemes)
            {
                case SignatureSchemeFlags.EcdsaSecp384r1Sha384:
                    return "ECDSA_SECP384R1_SHA384";
                case SignatureSchemeFlags.EcdsaSecp521r1Sha512:
                    return "ECDSA_SECP521R1_SHA512";
                case SignatureSchemeFlags.RsaPssRsaeSha256:
                    return "RSA_PSS_RSAE_SHA256";
                case SignatureSchemeFlags.RsaPssRsaeSha384:
                    return "RSA_PSS_RSAE_SHA384";
                case SignatureSchemeFlags.RsaPssRsaeSha512:
                    return "RSA_PSS_RSAE_SHA512";
                case SignatureSchemeFlags.RsaPssPssSha256:
                    return "RSA_PSS_PSS_SHA256";
                case SignatureSchemeFlags.RsaPssPssSha384:
                    return "RSA_PSS_PSS_SHA384";
                case SignatureSchemeFlags.RsaPssPssSha512:
                    return "RSA_PSS_PSS_SHA512";
                case SignatureSchemeFlags.Ed25519:
                    return "ED25519";
                case SignatureSchemeFlags.RsaPkcs1Sha1:
                    return "RSA_PKCS1_SHA1";
                case SignatureSchemeFlags.EcdsaSha1:
                    return "ECDSA_SHA1";
                default:
                    // A value that matches no case is cast to int and printed with FormatHex's
                    // default minimum of four digits.
                    return TlsHelpers.FormatHex((int)(long)schemes);
            }
        }

        /// <summary>
        /// Works like GetSignatureAlgorithmName: the raw values 0, 1, 2, 4, 8 and 16 are matched
        /// first, then the four ECDHE members. Anything else goes to hex.
        /// </summary>
        public static string GetKeyExchangeGroupName(NamedGroupFlags groups)
        {
            switch ((long)groups)
            {
                case 0:
                    return "None";
                case 1:
                    return "DHE_2048";
                case 2:
                    return "DHE_3072";
                case 4:
                    return "DHE_4096";
                case 8:
                    return "DHE_6144";
                case 16:
                    return "DHE_8192";
            }

            switch (groups)
            {
                case NamedGroupFlags.EcdheSecp256r1:
                    return "ECDHE_SECP256R1";
                case NamedGroupFlags.EcdheSecp384r1:
                    return "ECDHE_SECP384R1";
                case NamedGroupFlags.EcdheSecp521r1:
                    return "ECDHE_SECP521R1";
                case NamedGroupFlags.EcdheX25519:
                    return "ECDHE_X25519";
                default:
                    return TlsHelpers.FormatHex((int)(long)groups);
            }
        }
    }
}
