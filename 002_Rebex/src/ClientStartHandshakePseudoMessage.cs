using System;
using System.Collections.Generic;

/// <summary>
/// Represents instance which ask client for initial Client Hello.
/// </summary>
internal class ClientStartHandshakePseudoMessage : HandshakeMessage2
{
    [Persisted]
    private DataBuffer<ushort> protocolValues;

    private readonly HandshakeOptions settings;

    private KeyShareStore keyShares;

    /// <summary>
    /// Ctor.
    /// </summary>
    public ClientStartHandshakePseudoMessage(HandshakeOptions handshakeSettings)
    {
        if (handshakeSettings == null)
            throw new ArgumentNullException(nameof(handshakeSettings));

        this.settings = handshakeSettings;

        // Taken from the options once at construction; later changes to the options are not seen
        // here.
        protocolValues = HandshakeSettings.CipherSuiteIds;
        // Each instance owns its key shares and disposes them in Dispose, so contexts added here
        // must not be disposed elsewhere.
        keyShares = new KeyShareStore();
    }

    /// <summary>
    /// Settings of Client.
    /// </summary>
    public HandshakeOptions HandshakeSettings
    {
        get
        {
            ThrowIfDisposed();
            return settings;
        }
    }

    /// <summary>
    /// Cipher suite identifiers taken from the settings.
    /// </summary>
    public DataBuffer<ushort> ProtocolValues
    {
        get
        {
            ThrowIfDisposed();
            return protocolValues;
        }
    }

    /// <inheritdoc />
    public override bool IsPseudoMessage
    {
        get
        {
            ThrowIfDisposed();
            return true;
        }
    }

    /// <summary>
    /// Stored key exchange contexts.
    /// </summary>
    public IEnumerable<KeyExchangeContext> Extensions
    {
        get
        {
            ThrowIfDisposed();
            return keyShares.Keys;
        }
    }

    /// <summary>
    /// Adds key exchange context.
    /// </summary>
    public void AddExtension(KeyExchangeContext keyExchangeContext)
    {
        ThrowIfDisposed();
        keyShares.AddKey(keyExchangeContext);
    }

    /// <summary>
    /// Returns key exchange context of given kind.
    /// </summary>
    public KeyExchangeContext GetExtension(ExtensionKind kind)
    {
        ThrowIfDisposed();
        return keyShares.GetKey(kind);
    }

    /// <summary>
    /// Returns whether key exchange context of given kind is stored.
    /// </summary>
    public bool ContainsExtension(ExtensionKind kind)
    {
        ThrowIfDisposed();
        return keyShares.ContainsGroup(kind);
    }

    /// <summary>
    /// Disposes all stored key exchange contexts.
    /// </summary>
    public void ClearExtensions()
    {
        ThrowIfDisposed();
        // Disposes the stored contexts; after this, GetExtension and ContainsExtension depend on
        // what KeyShareStore does with disposed keys.
        keyShares.DisposeAllKeys();
    }

    /// <inheritdoc />
    public override string GetName()
    {
        ThrowIfDisposed();
        return "ClientStartHandshake";
    }

    /// <inheritdoc />
    protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler) => handler.HandleMessage(this);

    /// <inheritdoc />
    protected override int GetBodyLength() => 0;

    /// <inheritdoc />
    protected override AlertDescription2 GetMessageType() => AlertDescription2.ProtocolVersionAlert;

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Disposal runs before the base marks the instance disposed, so ClearExtensions can still
        // pass ThrowIfDisposed.
        if (disposing)
            ClearExtensions();
    }
}
