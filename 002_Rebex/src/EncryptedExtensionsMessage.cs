using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Represents EncryptedExtensions message.
/// </summary>
internal class EncryptedExtensionsMessage : HandshakeMessage2, IExtensionCollection
{
    /// <summary>
    /// Name of Encrypted Extensions message ('EncryptedExtensions').
    /// </summary>
    public const string MessageName = "EncryptedExtensions";

    [Persisted]
    private DataBuffer<Extension> extensions;

    private IExtensionCollection extensionContainigMessageWrapper;

    /// <summary>
    /// Ctor.
    /// </summary>
    public EncryptedExtensionsMessage(MessageHeader header, DataBuffer<Extension> extensions) : base(header)
    {
        // The header type must equal GetMessageType for this class.
        if ((header != null) && (header.MessageType != AlertDescription2.DecompressionFailure))
            throw new ArgumentException(nameof(header));

        this.extensions = extensions;
        extensionContainigMessageWrapper = ExtensionList.Create(this.extensions);
    }

    /// <summary>
    /// Ctor.
    /// </summary>
    public EncryptedExtensionsMessage(DataBuffer<Extension> extensions) : this(null, extensions)
    {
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

    /// <summary>
    /// Returns extensions of such type.
    /// </summary>
    public IEnumerable<Extension> FindExtensions(ExtensionType extensionType)
    {
        ThrowIfDisposed();
        return extensionContainigMessageWrapper.FindExtensions(extensionType);
    }

    /// <summary>
    /// Returns number of sent extensions.
    /// </summary>
    public int Count()
    {
        ThrowIfDisposed();
        return extensionContainigMessageWrapper.Count();
    }

    /// <summary>
    /// Returns whether there are any extensions of such type.
    /// </summary>
    public bool Contains(ExtensionType extensionType)
    {
        ThrowIfDisposed();
        return extensionContainigMessageWrapper.Contains(extensionType);
    }

    /// <inheritdoc />
    public override string GetName()
    {
        ThrowIfDisposed();
        return MessageName;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        ThrowIfDisposed();
        return HandshakeMessages.WriteEncryptedExtensions(this, new CodeWriter()).ToString();
    }

    /// <inheritdoc />
    protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler) => handler.HandleMessage(this);

    /// <inheritdoc />
    protected override int GetBodyLength() => 2 + this.Count();

    /// <inheritdoc />
    protected override AlertDescription2 GetMessageType() => AlertDescription2.DecompressionFailure;
}
