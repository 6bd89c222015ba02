/*
 * Holds a certificate request made of a request context and an extension buffer. An
 * extension-lookup wrapper is built once in the constructor, so FindExtensions, Count and Contains
 * only forward to it after the disposal check. Without a header, the base class later builds one
 * from GetMessageType and GetBodyLength. The handler receives the message through AcceptCore, and
 * ToString formats it via HandshakeMessages.WriteCertificateRequest.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Represents CertificateRequestMessage.
/// </summary>
internal class CertificateRequestMessage2 : HandshakeMessage2, IExtensionCollection
{
    /// <summary>
    /// Name of message ('CertificateRequest').
    /// </summary>
    public const string MessageName = "CertificateRequest";

    [Persisted]
    private DataBuffer<Extension> extensions;

    [Persisted]
    private DataBuffer<byte> certificateRequestContext;

    /// <summary>
    /// Created from the same buffer as extensions in the constructor. Neither field is reassigned
    /// afterwards, so the two stay consistent.
    /// </summary>
    private IExtensionCollection extensionContainigMessageWrapper;

    /// <summary>
    /// Ctor.
    /// </summary>
    public CertificateRequestMessage2(MessageHeader header, DataBuffer<byte> certificateRequestContext, DataBuffer<Extension> extensions) : base(header)
    {
        // Rejects a supplied header whose type differs from GetMessageType; null means the header
        // is built on demand.
        if ((header != null) && (header.MessageType != AlertDescription2.BadCertificate))
            throw new ArgumentException(nameof(header));

        this.certificateRequestContext = certificateRequestContext;
        this.extensions = extensions;

        // Runs after both fields are set; ExtensionList.Create receives the buffer exactly as
        // passed in.
        this.extensionContainigMessageWrapper = ExtensionList.Create(extensions);
    }

    /// <summary>
    /// Ctor.
    /// </summary>
    public CertificateRequestMessage2(DataBuffer<byte> certificateRequestContext, DataBuffer<Extension> extensions) : this(null, certificateRequestContext, extensions)
    {
    }

    /// <summary>
    /// Certificate request context.
    /// </summary>
    public DataBuffer<byte> CertificateRequestContext
    {
        get
        {
            ThrowIfDisposed();
            return certificateRequestContext;
        }
    }

    /// <summary>
    /// Extensions.
    /// </summary>
    public DataBuffer<Extension> Extensions
    {
        get
        {
            ThrowIfDisposed();
            return extensions;
        }
    }

    /// <inheritdoc />
    public IEnumerable<Extension> FindExtensions(ExtensionType extensionType)
    {
        ThrowIfDisposed();
        return extensionContainigMessageWrapper.FindExtensions(extensionType);
    }

    /// <inheritdoc />
    public int Count()
    {
        ThrowIfDisposed();
        // GetBodyLength adds this value to 1 plus the context length plus 2. For an empty context
        // and a Count of 3, that gives 1 + 0 + 2 + 3 = 6.
        return extensionContainigMessageWrapper.Count();
    }

    /// <inheritdoc />
    public bool Contains(ExtensionType extensionType)
    {
        ThrowIfDisposed();
        return extensionContainigMessageWrapper.Contains(extensionType);
    }

    /// <summary>
    /// Returns whether the certificate request context is not empty.
    /// </summary>
    public bool HasRequestContext()
    {
        ThrowIfDisposed();
        // True only for a non-empty context; an empty buffer yields false.
        return !certificateRequestContext.IsEmpty;
    }

    /// <inheritdoc />
    public override string GetName()
    {
        ThrowIfDisposed();
        return MessageName;
    }

    /// <summary>
    /// Returns string representation of this instance.
    /// </summary>
    public override string ToString()
    {
        ThrowIfDisposed();
        // Unlike CertificateMessage.ToString, this checks disposal first, so calling it after
        // Dispose throws.
        return HandshakeMessages.WriteCertificateRequest(this, new CodeWriter()).ToString();
    }

    /// <inheritdoc />
    protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler)
    {
        // Double dispatch to the handler overload for this concrete type.
        return handler.HandleMessage(this);
    }

    /// <summary>
    /// Computes length of whole handshake <b>message body</b>.
    /// </summary>
    protected override int GetBodyLength() => 1 + CertificateRequestContext.Count + 2 + this.Count();

    /// <inheritdoc />
    protected override AlertDescription2 GetMessageType() => AlertDescription2.BadCertificate;
}
