/*
 * Holds a lower-layer channel, the TLS socket wrapper, an older SecureSocket and an entry node
 * factory, all fixed once the object is constructed.
 */
using System;

class TlsConnectionContext
{
    /// <summary>
    /// Every argument is required; a null one throws an ArgumentNullException before any property
    /// is set.
    /// </summary>
    public TlsConnectionContext(
        IChannel lowerLayerChannel,
        ISocketWrapper socket, // the TLS socket itself
        SecureSocket oldTlsSocket,
        EntryNodeFactory entryNodesFactory
    )
    {
        if (lowerLayerChannel == null)
            throw new ArgumentNullException("lowerLayerChannel");
        if (socket == null)
            throw new ArgumentNullException("socket");
        if (oldTlsSocket == null)
            throw new ArgumentNullException("oldTlsSocket");
        if (entryNodesFactory == null)
            throw new ArgumentNullException("entryNodesFactory");

        this.LowerLayerChannel = lowerLayerChannel;
        this.Socket = socket;
        this.OldTlsSocket = oldTlsSocket;
        this.EntryNodesFactory = entryNodesFactory;
    }

    public IChannel LowerLayerChannel { get; private set; }
    public ISocketWrapper Socket { get; private set; }
    public SecureSocket OldTlsSocket { get; private set; }
    public EntryNodeFactory EntryNodesFactory { get; private set; }
}
