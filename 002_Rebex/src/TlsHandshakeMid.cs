/*
 * Builds and checks the certificate parts of a handshake: it turns a CertificateChain into
 * CertificateEntry records and back, signs a pad plus transcript hash with a local private key,
 * and verifies a peer's signature over the same layout. The signature scheme comes from the
 * certificate's public-key OID. Three static switch helpers turn a scheme into the format, hash
 * and padding settings that signing and verifying both use. Each handshake operation calls
 * ThrowIfDisposed first, so it throws once Dispose has run. Four members only throw, so a derived
 * class must override them before they can be used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// Handles certificates for the handshake. Most members are virtual so a subclass can replace
/// single steps, while the scheme tables and mapping helpers are static and shared by every
/// instance.
/// </summary>
internal class TlsHandshakeMid : CertificateHandlerBase, ICertificateHandler, IDisposable
{
    /// <summary>
    /// Wraps the selected chain entries in a CertificateMessage. The role decides whether a request
    /// context may be present.
    /// </summary>
    public virtual CertificateMessage CreateCertificateMessage(CertificateChain chain, CertificateChainMode chainMode, ReadPhase role, DataBuffer<byte> certificateRequestContext)
    {
        ThrowIfDisposed();
        // A Header caller may pass any context. A Body caller must pass an empty one, or an
        // ArgumentException is thrown before any certificate is converted.
        switch (role) {
            case ReadPhase.Header:
                break;
            case ReadPhase.Body:
                if (!certificateRequestContext.IsEmpty) throw new ArgumentException(nameof(certificateRequestContext));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(role));
        }
        // The entries are cloned before they go into the message, so the message gets its own
        // buffer rather than the one SelectChainCertificates returned.
        var entries = SelectChainCertificates(chain, chainMode);
        return new CertificateMessage(certificateRequestContext, (DataBuffer<CertificateEntry>)entries.Clone());
    }

    /// <summary>
    /// Converts the first count certificates of the chain, in chain order, into entries. The mode
    /// sets count. The leaf must be present in every mode.
    /// </summary>
    public virtual DataBuffer<CertificateEntry> SelectChainCertificates(CertificateChain chain, CertificateChainMode chainMode)
    {
        ThrowIfDisposed();
        if (chain is null) throw new ArgumentNullException(nameof(chain));
        if (chain.LeafCertificate is null) throw new TlsIllegalParameterException("Chain doesn't contain Leaf certificate.");
        int count;
        switch (chainMode) {
            case CertificateChainMode.Hostname:
                // Hostname mode leaves out one certificate when a root is present, but never sends
                // fewer than one. Example: three certificates with a root give 3 - 1 = 2 entries,
                // and one certificate that is also the root gives Math.Max(1, 0) = 1.
                count = chain.RootCertificate is null ? chain.Count : Math.Max(1, chain.Count - 1);
                break;
            case CertificateChainMode.Default:
                // Default mode sends only chain[0].
                count = 1;
                break;
            case CertificateChainMode.Full:
                count = chain.Count;
                break;
            case CertificateChainMode.Validation:
                // Validation sends the same count as Full but first requires a root.
                if (chain.RootCertificate is null) throw new TlsIllegalParameterException("Chain doesn't contain Root certificate.");
                count = chain.Count;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(chainMode));
        }
        var entries = new List<CertificateEntry>();
        // Each entry is built by ConvertCertificate, which tags it with LogLevel2.Debug.
        // ParseCertificateChain accepts only that type, so a list built here can be parsed back.
        for (int i = 0; i < count; i++) {
            var entry = ConvertCertificate(chain[i]);
            entries.Add(entry);
        }
        return (DataBuffer<CertificateEntry>)entries.ToArray();
    }

    /// <summary>
    /// A shortcut that sends the whole chain.
    /// </summary>
    public virtual DataBuffer<CertificateEntry> SelectChainCertificates(CertificateChain chain)
        => SelectChainCertificates(chain, CertificateChainMode.Full);

    /// <summary>
    /// Signs pad + transcriptHash with the certificate's private key. It uses the first scheme that
    /// the key supports and the peer also lists.
    /// </summary>
    public virtual Signature CreateCertificateVerify(Certificate cert, IEnumerable<SignatureScheme> supportedAlgorithms, DataBuffer<byte> transcriptHash, ReadPhase role)
    {
        ThrowIfDisposed();
        if (cert is null) throw new ArgumentNullException(nameof(cert));
        // Checks run in this order: null certificate, empty hash, missing private key. The first
        // one that fails decides which exception the caller sees.
        if (transcriptHash.IsEmpty) throw new TlsIllegalParameterException(TranscriptHashIsRequired);
        if (!cert.HasPrivateKey()) throw new TlsIllegalParameterException(NoPrivateKeyError);
        // Passing true makes an unsupported key type throw here instead of returning
        // AnyAlgorithms. Intersect keeps the certificate's order, so with an RSA key and a peer
        // list of {RsaPssRsaeSha512, RsaPssRsaeSha256} the result is RsaPssRsaeSha256, because
        // RsaSignature lists SHA-256 first.
        var signature = GetSupportedSignatureAlgorithms(cert, true).Intersect(supportedAlgorithms).FirstOrDefault();
        if (signature == SignatureScheme.None) throw new TlsIllegalParameterException(NoCommonSignatureIsAvailable);
        byte[] pad;
        // The signer's role picks the pad. VerifySignature swaps the mapping, so a Header signer
        // and a Body verifier both use CertificateVerifyClientPad, and the reverse pair both use
        // the server pad.
        switch (role) {
            case ReadPhase.Header:
                pad = CertificateVerifyClientPad;
                break;
            case ReadPhase.Body:
                pad = CertificateVerifyServerPad;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(role));
        }
        // Each pad is 98 bytes, so a 32-byte hash gives a 130-byte buffer to sign. The pad fills
        // the front and the hash follows it.
        var data = new byte[pad.Length + transcriptHash.Length];
        Buffer.BlockCopy(pad, 0, data, 0, pad.Length);
        var parameters = new SignatureParameters() {
            Format = GetSignatureFormat(signature),
            HashAlgorithm = GetSignatureHashAlgorithm(signature),
            PaddingScheme = GetSignaturePaddingScheme(signature),
        };
        // The copy honours the buffer's Offset, so a hash that is a slice of a larger array is
        // copied correctly.
        Buffer.BlockCopy(transcriptHash.Array, transcriptHash.Offset, data, pad.Length, transcriptHash.Length);
        // The chosen scheme travels with the signature bytes, so the receiver knows which
        // parameters to verify with.
        return new Signature((DataBuffer<byte>)cert.Sign(data, parameters), signature);
    }

    /// <summary>
    /// Rebuilds a CertificateChain from received entries, keeping their order. An empty buffer
    /// gives None rather than an empty chain.
    /// </summary>
    public virtual Optional<CertificateChain> ParseCertificateChain(DataBuffer<CertificateEntry> entries)
    {
        ThrowIfDisposed();
        if (entries.IsEmpty) return Optional<CertificateChain>.None;
        var chain = new CertificateChain();
        foreach (var entry in entries) {
            var type = entry.CertificateType;
            // Only LogLevel2.Debug entries hold certificate data here. LogLevel2.Error gets a
            // fatal UnsupportedCertificate alert, and any other type is an argument error.
            if (type != LogLevel2.Debug) {
                if (type == LogLevel2.Error) throw BuildSignature404("Raw public key format is not supported.", AlertDescription3.UnsupportedCertificate);
                throw new ArgumentOutOfRangeException("CertificateEntry.Type");
            }
            try {
                var certificate = new Certificate(entry.CertData.ToArray());
                chain.Add(certificate);
            }
            catch (CertificateException) {
                return Optional<CertificateChain>.None;
            }
            catch (Exception ex) {
                throw new TlsDecodeErrorException(CertificateChainParsingError, ex);
            }
        }
        return (Optional<CertificateChain>)chain;
    }

    /// <summary>
    /// Checks a peer's signature over pad + transcriptHash. The caller gives the scheme, and it
    /// isn't checked against the certificate's key type.
    /// </summary>
    public virtual bool VerifySignature(Certificate cert, DataBuffer<byte> signature, SignatureScheme algorithm, DataBuffer<byte> transcriptHash, ReadPhase role)
    {
        ThrowIfDisposed();
        if (cert is null) throw new ArgumentNullException(nameof(cert));
        // An empty signature or hash is rejected with an exception rather than a false result, so
        // false means only that the certificate's Verify call failed.
        if (signature.IsEmpty) throw new TlsIllegalParameterException(NoSignatureIsSpecified);
        if (transcriptHash.IsEmpty) throw new TlsIllegalParameterException(TranscriptHashIsRequired);
        byte[] pad;
        // Mirrors the pad choice in CreateCertificateVerify: this side's role is the opposite of
        // the one the peer signed with.
        switch (role) {
            case ReadPhase.Header:
                pad = CertificateVerifyServerPad;
                break;
            case ReadPhase.Body:
                pad = CertificateVerifyClientPad;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(role));
        }
        var buffer = new byte[pad.Length + transcriptHash.Length];
        Buffer.BlockCopy(pad, 0, buffer, 0, pad.Length);
        // An Ed448 scheme makes these helpers throw a fatal IllegalParameter error, and an
        // unlisted scheme throws ArgumentOutOfRangeException, so bad input ends in an exception
        // and not in false.
        var parameters = new SignatureParameters() {
            Format = GetSignatureFormat(algorithm),
            HashAlgorithm = GetSignatureHashAlgorithm(algorithm),
            PaddingScheme = GetSignaturePaddingScheme(algorithm),
        };
        Buffer.BlockCopy(transcriptHash.Array, transcriptHash.Offset, buffer, pad.Length, transcriptHash.Length);
        // ToArray copies only the signature's visible bytes, so an offset buffer is handled.
        return cert.Verify(buffer, signature.ToArray(), parameters);
    }

    #region Not implemented.

    /// <summary>
    /// Checks for disposal first, so a disposed instance reports that before reporting that the
    /// method is unimplemented.
    /// </summary>
    public virtual Optional<CertificateChain> BuildClientChain(DataBuffer<DistinguishedName> acceptableAuthorities)
    {
        ThrowIfDisposed();
        throw new InvalidOperationException(NotImplemented);
    }

    public virtual Optional<CertificateChain> BuildChainWithSignatureFilter(DataBuffer<CertificateChain> chains, DataBuffer<SignatureScheme> signatureAlgorithms, DataBuffer<SignatureScheme> certificateSignatureAlgorithms)
    {
        ThrowIfDisposed();
        throw new InvalidOperationException(NotImplemented);
    }

    public virtual ErrorCode3 ValidateChain(CertificateChain chain, ServerNameExtension serverName)
    {
        ThrowIfDisposed();
        throw new InvalidOperationException(NotImplemented);
    }

    public virtual DataBuffer<DistinguishedName> GetAcceptableAuthorities(ServerNameExtension serverName)
    {
        ThrowIfDisposed();
        throw new InvalidOperationException(NotImplemented);
    }

    #endregion
    #region Additional API.

    /// <summary>
    /// Checks only membership in KnownSignatures. Ed448 is listed there, yet the format, padding
    /// and hash helpers throw for it.
    /// </summary>
    public virtual bool IsSupportedAlgorithm(SignatureScheme algorithm)
        => KnownSignatures.Contains(algorithm);

    /// <summary>
    /// Passes true, so a leaf key type other than the EC and RSA OIDs throws here rather than
    /// returning false.
    /// </summary>
    public virtual bool HasLeafAlgorithm(CertificateChain chain, SignatureScheme algorithm)
        => GetSupportedSignatureAlgorithms(chain.LeafCertificate, true).Contains(algorithm);

    #endregion

    /// <summary>
    /// Set after Dispose(true) returns. A second Dispose call is then a no-op.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// If the virtual Dispose(bool) throws, the flag stays false and a later call tries again.
    /// </summary>
    public void Dispose()
    {
        if (!_isDisposed) {
            Dispose(disposing: true);
            _isDisposed = true;
        }
    }

    /// <summary>
    /// An empty hook for subclasses that hold resources to release.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    protected void ThrowIfDisposed()
    {
        // The runtime type is passed, so a subclass is named in the disposed error.
        if (_isDisposed) ExceptionHelper.ThrowDisposed(GetType());
    }

    #region Static members.

    private const string NoSignatureIsSpecified = "No signature specified.";

    private const string TranscriptHashIsRequired = "No transcript hash specified.";

    private const string NoPrivateKeyError = "The certificate has no associated private key.";

    private const string UnknownKeyAlgorithmError = "The certificate has unknown key algorithm.";

    private const string CertificateChainParsingError = "Cannot parse specified certificate chain.";

    private const string NotImplemented = @"Specific implementation required.";

    private const string NoCommonSignatureIsAvailable = "Server and client have no common signature algorithm for CertificateVerify.";

    /// <summary>
    /// RsaSignature holds the schemes offered for an RSA public key: only RSAE-PSS, in SHA-256,
    /// 384, 512 order. That order decides the pick in CreateCertificateVerify.
    /// </summary>
    private static readonly SignatureScheme[] RsaSignature = new SignatureScheme[] {
        SignatureScheme.RsaPssRsaeSha256,
        SignatureScheme.RsaPssRsaeSha384,
        SignatureScheme.RsaPssRsaeSha512,
    };

    /// <summary>
    /// EdDsaSignature isn't returned by GetSupportedSignatureAlgorithms, which throws or returns
    /// AnyAlgorithms for that key OID.
    /// </summary>
    private static readonly SignatureScheme[] EdDsaSignature = new SignatureScheme[] {
        SignatureScheme.Ed25519,
    };

    private static readonly SignatureScheme[] RsaPssSignature = new SignatureScheme[] {
        SignatureScheme.RsaPssPssSha256,
        SignatureScheme.RsaPssPssSha384,
        SignatureScheme.RsaPssPssSha512,
    };

    /// <summary>
    /// EcDsaSignature holds the schemes offered for an EC public key. Each curve is paired with its
    /// own hash size.
    /// </summary>
    private static readonly SignatureScheme[] EcDsaSignature = new SignatureScheme[] {
        SignatureScheme.EcdsaSecp256r1Sha256,
        SignatureScheme.EcdsaSecp384r1Sha384,
        SignatureScheme.EcdsaSecp521r1Sha512,
    };

    /// <summary>
    /// KnownSignatures is the set that IsSupportedAlgorithm tests against.
    /// </summary>
    private static readonly SignatureScheme[] KnownSignatures = new SignatureScheme[] {
        SignatureScheme.EcdsaSecp256r1Sha256,
        SignatureScheme.EcdsaSecp384r1Sha384,
        SignatureScheme.EcdsaSecp521r1Sha512,

        SignatureScheme.RsaPssRsaeSha256,
        SignatureScheme.RsaPssRsaeSha384,
        SignatureScheme.RsaPssRsaeSha512,

        SignatureScheme.RsaPssPssSha256,
        SignatureScheme.RsaPssPssSha384,
        SignatureScheme.RsaPssPssSha512,

        SignatureScheme.Ed25519,
        SignatureScheme.Ed448,
    };

    /// <summary>
    /// AnyAlgorithms is a one-element array holding the enum's default value. It is returned for
    /// unsupported keys when the caller asks not to throw.
    /// </summary>
    public static readonly SignatureScheme[] AnyAlgorithms = new SignatureScheme[1];

    /// <summary>
    /// CertificateVerifyClientPad is the prefix placed before the transcript hash when signing or
    /// verifying under the client pad. It differs from CertificateVerifyServerPad only in the fifth
    /// row of bytes.
    /// </summary>
    private static readonly byte[] CertificateVerifyClientPad = new byte[] {
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x54, 0x4C, 0x53, 0x20, 0x31, 0x2E, 0x33, 0x2C, 0x20, 0x63, 0x6C, 0x69, 0x65, 0x6E, 0x74, 0x20,
        0x43, 0x65, 0x72, 0x74, 0x69, 0x66, 0x69, 0x63, 0x61, 0x74, 0x65, 0x56, 0x65, 0x72, 0x69, 0x66,
        0x79, 0x00,
    };

    private static readonly byte[] CertificateVerifyServerPad = new byte[] {
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x54, 0x4C, 0x53, 0x20, 0x31, 0x2E, 0x33, 0x2C, 0x20, 0x73, 0x65, 0x72, 0x76, 0x65, 0x72, 0x20,
        0x43, 0x65, 0x72, 0x74, 0x69, 0x66, 0x69, 0x63, 0x61, 0x74, 0x65, 0x56, 0x65, 0x72, 0x69, 0x66,
        0x79, 0x00,
    };

    /// <summary>
    /// Every RSA and ECDSA scheme gets Pkcs format and Ed25519 gets Raw. Ed448 fails with a fatal
    /// alert, and any other value fails as out of range.
    /// </summary>
    private static SignatureFormat GetSignatureFormat(SignatureScheme algorithm)
    {
        switch (algorithm) {
            case SignatureScheme.RsaPkcs1Sha1:
            case SignatureScheme.EcdsaSha1:
            case SignatureScheme.RsaPkcs1Sha256:
            case SignatureScheme.RsaPkcs1Sha384:
            case SignatureScheme.RsaPkcs1Sha512:
            case SignatureScheme.EcdsaSecp256r1Sha256:
            case SignatureScheme.EcdsaSecp384r1Sha384:
            case SignatureScheme.EcdsaSecp521r1Sha512:
            case SignatureScheme.RsaPssRsaeSha256:
            case SignatureScheme.RsaPssRsaeSha384:
            case SignatureScheme.RsaPssRsaeSha512:
            case SignatureScheme.RsaPssPssSha256:
            case SignatureScheme.RsaPssPssSha384:
            case SignatureScheme.RsaPssPssSha512:
                return SignatureFormat.Pkcs;
            case SignatureScheme.Ed25519:
                return SignatureFormat.Raw;
            case SignatureScheme.Ed448:
                throw BuildSignature404("ED448 algorithm is not supported.");
            default:
                throw new ArgumentOutOfRangeException(nameof(algorithm));
        }
    }

    /// <summary>
    /// Only the six RSA-PSS schemes, both RSAE and PSS key kinds, get Pss padding. PKCS#1, ECDSA
    /// and Ed25519 get Default.
    /// </summary>
    private static SignaturePaddingScheme GetSignaturePaddingScheme(SignatureScheme algorithm)
    {
        switch (algorithm) {
            case SignatureScheme.RsaPkcs1Sha1:
            case SignatureScheme.RsaPkcs1Sha256:
            case SignatureScheme.RsaPkcs1Sha384:
            case SignatureScheme.RsaPkcs1Sha512:
                return SignaturePaddingScheme.Default;
            case SignatureScheme.EcdsaSha1:
            case SignatureScheme.EcdsaSecp256r1Sha256:
            case SignatureScheme.EcdsaSecp384r1Sha384:
            case SignatureScheme.EcdsaSecp521r1Sha512:
                return SignaturePaddingScheme.Default;
            case SignatureScheme.RsaPssRsaeSha256:
            case SignatureScheme.RsaPssRsaeSha384:
            case SignatureScheme.RsaPssRsaeSha512:
            case SignatureScheme.RsaPssPssSha256:
            case SignatureScheme.RsaPssPssSha384:
            case SignatureScheme.RsaPssPssSha512:
                return SignaturePaddingScheme.Pss;
            case SignatureScheme.Ed25519:
                return SignaturePaddingScheme.Default;
            case SignatureScheme.Ed448:
                throw BuildSignature404("ED448 algorithm is not supported.");
            default:
                throw new ArgumentOutOfRangeException(nameof(algorithm));
        }
    }

    /// <summary>
    /// The digest size follows the suffix of the scheme name, and the two SHA-1 schemes map to
    /// SHA1. Ed25519 maps to SHA512.
    /// </summary>
    private static HashingAlgorithmId GetSignatureHashAlgorithm(SignatureScheme algorithm)
    {
        switch (algorithm) {
            case SignatureScheme.RsaPkcs1Sha1:
            case SignatureScheme.EcdsaSha1:
                return HashingAlgorithmId.SHA1;
            case SignatureScheme.RsaPkcs1Sha256:
            case SignatureScheme.EcdsaSecp256r1Sha256:
            case SignatureScheme.RsaPssRsaeSha256:
            case SignatureScheme.RsaPssPssSha256:
                return HashingAlgorithmId.SHA256;
            case SignatureScheme.RsaPkcs1Sha384:
            case SignatureScheme.EcdsaSecp384r1Sha384:
            case SignatureScheme.RsaPssRsaeSha384:
            case SignatureScheme.RsaPssPssSha384:
                return HashingAlgorithmId.SHA384;
            case SignatureScheme.RsaPkcs1Sha512:
            case SignatureScheme.EcdsaSecp521r1Sha512:
            case SignatureScheme.RsaPssRsaeSha512:
            case SignatureScheme.RsaPssPssSha512:
                return HashingAlgorithmId.SHA512;
            case SignatureScheme.Ed25519:
                return HashingAlgorithmId.SHA512;
            case SignatureScheme.Ed448:
                throw BuildSignature404("ED448 algorithm is not supported.");
            default:
                throw new ArgumentOutOfRangeException(nameof(algorithm));
        }
    }

    /// <summary>
    /// Builds an entry with the LogLevel2.Debug type, an empty first buffer, the raw certificate
    /// bytes and no extensions.
    /// </summary>
    private static CertificateEntry ConvertCertificate(Certificate certificate)
        => new CertificateEntry(LogLevel2.Debug, DataBuffer<byte>.Empty, (DataBuffer<byte>)certificate.ExportRawCertificate(), DataBuffer<Extension>.Empty);

    /// <summary>
    /// Uses IllegalParameter as the default alert description.
    /// </summary>
    private static TlsErrorException BuildSignature404(string message)
        => BuildSignature404(message, AlertDescription3.IllegalParameter);

    /// <summary>
    /// The alert is always Fatal, so these errors are meant to end the handshake.
    /// </summary>
    private static TlsErrorException BuildSignature404(string message, AlertDescription3 description)
        => new TlsErrorException(message, (Optional<TlsAlert2>)new TlsAlert2(AlertLevel.Fatal, description));

    private static string GetCertificatePublicKeyOid(Certificate certificate)
        => certificate.GetPublicKeyAlgorithm().Oid.Value;

    private static string GetCertificateSignatureOid(Certificate certificate)
        => certificate.GetCertificateSignatureAlgorithm().Oid.Value;

    #region Helpers.

    /// <summary>
    /// Maps the public-key OID to the schemes that key may sign with. Only the EC and RSA OIDs
    /// return a scheme list. Every other OID throws when throwIfUnsupported is true and returns
    /// AnyAlgorithms when it is false.
    /// </summary>
    protected static SignatureScheme[] GetSupportedSignatureAlgorithms(Certificate certificate, bool throwIfUnsupported)
    {
        var oid = GetCertificatePublicKeyOid(certificate);
        switch (oid) {
            case "1.2.840.10045.2.1":
                return EcDsaSignature;
            case "1.2.840.113549.1.1.1":
                return RsaSignature;
            case "1.2.840.113549.1.1.10":
                if (throwIfUnsupported) throw BuildSignature404("Certificate has RSASSA-PSS key, which is not supported yet.");
                return AnyAlgorithms;
            case "1.3.101.112":
                if (throwIfUnsupported) throw BuildSignature404("Certificate has ed25519 key, which is not supported yet.");
                return AnyAlgorithms;
            default:
                if (throwIfUnsupported) throw BuildSignature404(UnknownKeyAlgorithmError);
                return AnyAlgorithms;
        }
    }

    /// <summary>
    /// Maps the algorithm that signed the certificate itself to a SignatureScheme, and returns None
    /// when no case matches.
    /// </summary>
    protected static SignatureScheme GetSignatureAlgorithm(Certificate certificate, Certificate peerCertificate)
    {
        var oid = GetCertificateSignatureOid(certificate);
        switch (oid) {
            case "1.2.840.113549.1.1.10":
                // For the PSS signature OID, the RSAE or PSS variant depends on the peer's public
                // key. A null peer, or a peer key with any other OID, gives RsaPssRsaeShaNNN. A
                // peer key with the same OID gives RsaPssPssShaNNN.
                if (peerCertificate is null || GetCertificatePublicKeyOid(peerCertificate) != "1.2.840.113549.1.1.10") {
                    // Only SHA256, SHA384 and SHA512 signature hashes map to a scheme. Any other
                    // hash returns None, just like an unknown OID.
                    switch (certificate.GetSignatureHashAlgorithm()) {
                        case SignatureHashAlgorithm.SHA256:
                            return SignatureScheme.RsaPssRsaeSha256;
                        case SignatureHashAlgorithm.SHA384:
                            return SignatureScheme.RsaPssRsaeSha384;
                        case SignatureHashAlgorithm.SHA512:
                            return SignatureScheme.RsaPssRsaeSha512;
                        default:
                            return SignatureScheme.None;
                    }
                }
                else {
                    switch (certificate.GetSignatureHashAlgorithm()) {
                        case SignatureHashAlgorithm.SHA256:
                            return SignatureScheme.RsaPssPssSha256;
                        case SignatureHashAlgorithm.SHA384:
                            return SignatureScheme.RsaPssPssSha384;
                        case SignatureHashAlgorithm.SHA512:
                            return SignatureScheme.RsaPssPssSha512;
                        default:
                            return SignatureScheme.None;
                    }
                }
            case "1.3.101.112":
                return SignatureScheme.Ed25519;
            case "1.2.840.10045.4.1":
                return SignatureScheme.EcdsaSha1;
            case "1.2.840.10045.4.3.2":
                return SignatureScheme.EcdsaSecp256r1Sha256;
            case "1.2.840.10045.4.3.3":
                return SignatureScheme.EcdsaSecp384r1Sha384;
            case "1.2.840.10045.4.3.4":
                return SignatureScheme.EcdsaSecp521r1Sha512;
            case "1.2.840.113549.1.1.5":
                return SignatureScheme.RsaPkcs1Sha1;
            case "1.2.840.113549.1.1.11":
                return SignatureScheme.RsaPkcs1Sha256;
            case "1.2.840.113549.1.1.12":
                return SignatureScheme.RsaPkcs1Sha384;
            case "1.2.840.113549.1.1.13":
                return SignatureScheme.RsaPkcs1Sha512;
            default:
                return SignatureScheme.None;
        }
    }

    /// <summary>
    /// True only for the two SHA-1 schemes, RsaPkcs1Sha1 and EcdsaSha1. Schemes from
    /// GetSignatureAlgorithm can be tested with it.
    /// </summary>
    protected static bool IsSha1Signature(SignatureScheme algorithm)
        => algorithm == SignatureScheme.RsaPkcs1Sha1 || algorithm == SignatureScheme.EcdsaSha1;
    #endregion
    #endregion
}
