/*
 * Holds a signature scheme and the signature bytes for a certificate verify message. The
 * constructor checks the header type against GetMessageType, rejects an empty signature and passes
 * the scheme to TlsValueHelpers.ValidateSignatureScheme before storing anything. GetBodyLength
 * counts two 2-byte fields plus the signature, so a 256-byte signature gives 2 + 2 + 256 = 260.
 */
using System;

/// <summary>
/// Represents CertificateVerifyMessage.
/// </summary>
internal class CertificateVerifyMessage : HandshakeMessage2
{
    /// <summary>
    /// Name of message ('CertificateVerify').
    /// </summary>
    public const string MessageName = "CertificateVerify";

    /// <summary>
    /// Readonly: fixed by the constructor and exposed through SignatureAlgorithm.
    /// </summary>
    private readonly SignatureScheme signatureAlgorithm;

    [Persisted]
    private DataBuffer<byte> signatureValue;

    /// <summary>
    /// Ctor.
    /// </summary>
    public CertificateVerifyMessage(MessageHeader header, SignatureScheme signatureAlgorithm, DataBuffer<byte> signature) : base(header)
    {
        if ((header != null) && (header.MessageType != AlertDescription2.UnsupportedCertificate))
            throw new ArgumentException(nameof(header));

        // An empty signature is rejected, so Signature.Count is at least 1 when GetBodyLength
        // runs.
        if (signature.IsEmpty)
            throw new ArgumentException(nameof(signature));

        // Runs after the header and signature checks, so errors for those arguments surface first.
        TlsValueHelpers.ValidateSignatureScheme(signatureAlgorithm);

        this.signatureAlgorithm = signatureAlgorithm;
        this.signatureValue = signature;
    }

    /// <summary>
    /// Ctor.
    /// </summary>
    public CertificateVerifyMessage(SignatureScheme signatureAlgorithm, DataBuffer<byte> signature) : this(null, signatureAlgorithm, signature)
    {
    }

    /// <summary>
    /// Algorithm name.
    /// </summary>
    public SignatureScheme SignatureAlgorithm
    {
        get
        {
            ThrowIfDisposed();
            return signatureAlgorithm;
        }
    }

    /// <summary>
    /// Signature value.
    /// </summary>
    public DataBuffer<byte> Signature
    {
        get
        {
            ThrowIfDisposed();
            return signatureValue;
        }
    }

    /// <inheritdoc />
    public override string GetName() => MessageName;

    /// <summary>
    /// Returns string representation of this instance.
    /// </summary>
    public override string ToString()
    {
        // Formatting is passed to HandshakeMessages.WriteCertificateVerify with a fresh
        // CodeWriter.
        return HandshakeMessages.WriteCertificateVerify(this, new CodeWriter()).ToString();
    }

    /// <summary>
    /// Computes length of whole handshake <b>message body</b>.
    /// </summary>
    protected override int GetBodyLength()
    {
        // 2 + 2 + Signature.Count
        return sizeof(ushort) + sizeof(ushort) + Signature.Count;
    }

    /// <inheritdoc />
    protected override AlertDescription2 GetMessageType()
    {
        // Must match the value compared in the constructor, since a header built from it is used
        // when none was supplied.
        return AlertDescription2.UnsupportedCertificate;
    }

    /// <inheritdoc />
    protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler)
    {
        // Double dispatch to the handler overload for certificate verify messages.
        return handler.HandleMessage(this);
    }
}
