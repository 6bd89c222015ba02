/*
 * Holds a handshake message that carries a certificate request context and a list of certificate
 * entries. It is built either from a parsed header or with none; with none, the base class builds
 * the header from GetMessageType and GetBodyLength the first time Header is read. Every accessor
 * checks disposal first. AcceptCore hands the instance to the handler's matching HandleMessage
 * overload, and ToString passes formatting to HandshakeMessages.WriteCertificate.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Represents Certificate message.
/// </summary>
internal class CertificateMessage : HandshakeMessage2
{
    [Persisted]
    private DataBuffer<byte> certificateRequestContext;

    [Persisted]
    private DataBuffer<CertificateEntry> certificates;

    /// <summary>
    /// Name of message ('Certificate').
    /// </summary>
    public const string MessageName = "Certificate";

    /// <summary>
    /// Ctor.
    /// </summary>
    public CertificateMessage(MessageHeader header, DataBuffer<byte> certificateRequestContext, DataBuffer<CertificateEntry> certificates) : base(header)
    {
        // A supplied header must carry the same type that GetMessageType returns. A null header is
        // allowed and makes the base class build one when Header is first read.
        if ((header != null) && (header.MessageType != AlertDescription2.HandshakeFailure))
            throw new ArgumentException(nameof(header));

        // Both buffers are stored as given, with no length check here, so GetBodyLength reflects
        // whatever they hold. For example, an empty context and entries totalling 500 bytes give 1
        // + 0 + 3 + 500 = 504.
        this.certificateRequestContext = certificateRequestContext;
        this.certificates = certificates;
    }

    /// <summary>
    /// Ctor.
    /// </summary>
    public CertificateMessage(DataBuffer<byte> certificateRequestContext, DataBuffer<CertificateEntry> certificates) : this(null, certificateRequestContext, certificates)
    {
    }

    /// <summary>
    /// Certificate request context.
    /// </summary>
    public DataBuffer<byte> CertificateRequestContext
    {
        get
        {
            // Throws once Dispose has run; the same guard comes before the other accessors in this
            // class.
            ThrowIfDisposed();
            return certificateRequestContext;
        }
    }

    /// <summary>
    /// Certificates.
    /// </summary>
    public DataBuffer<CertificateEntry> CertificateList
    {
        get
        {
            ThrowIfDisposed();
            return certificates;
        }
    }

    /// <summary>
    /// Computes length of whole handshake <b>message body</b>.
    /// </summary>
    protected override int GetBodyLength()
    {
        // 1 + [0..255] + 3
        return sizeof(byte) + CertificateRequestContext.Count + 3 + HandshakeExtensions.SumEntryLengths((IEnumerable<CertificateEntry>)CertificateList);
    }

    /// <inheritdoc />
    protected override AlertDescription2 GetMessageType()
    {
        // Must stay equal to the value checked in the constructor, because CreateHeader uses it
        // when building the header.
        return AlertDescription2.HandshakeFailure;
    }

    /// <inheritdoc />
    public override string GetName()
    {
        ThrowIfDisposed();
        return MessageName;
    }

    /// <inheritdoc />
    protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler)
    {
        // Double dispatch: overload resolution on this concrete type picks the handler method for
        // certificate messages.
        return handler.HandleMessage(this);
    }

    /// <summary>
    /// Returns string representation of this instance.
    /// </summary>
    public override string ToString()
    {
        return HandshakeMessages.WriteCertificate(this, new CodeWriter()).ToString();
    }
}
