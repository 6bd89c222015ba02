/*
 * Abstract contract for a channel's cipher slots, secrets, settings and disposal, implemented by
 * ChannelState and its proxy. The disposed flag is the only state stored here.
 */
using System;
using Rebex.Security.Cryptography;

internal abstract class ChannelStateBase : IDisposable
{
    bool isDisposed;

    public abstract Optional<CipherParameters2> ReceiveSlot { get; }

    public abstract Optional<RecordCipherContext> SendSlot { get; }

    public abstract Optional<CipherParameters2> PendingReceiveSlot { get; }

    public abstract Optional<RecordCipherContext> PendingSendSlot { get; }

    public abstract bool HasReceiveCipher { get; }

    public abstract bool HasSendCipher { get; }

    public abstract HandshakeContext3 HandshakeState { get; }

    public abstract HashingAlgorithmId HashAlgorithm { get; }

    public abstract CipherSuite PeerInfo { get; }

    public abstract RecordCounter2 RandomSource { get; }

    /// <summary>The record counter of these keys.</summary>
    public RecordCounter2 RecordCounter => RandomSource;

    public abstract KeySet Keys { get; }

    public abstract AlertLevel Settings { get; }

    /// <summary>
    /// Only subclasses can set it; ChannelState sets it after releasing resources, while the proxy
    /// never does.
    /// </summary>
    public bool IsDisposed
    {
        get
        {
            return isDisposed;
        }
        protected set
        {
            isDisposed = value;
        }
    }

    public abstract Optional<ChannelStateBase> Parent { get; }

    public abstract void Dispose();

    /// <summary>
    /// Implementations return the object that owns the resources, either itself or the state it
    /// wraps.
    /// </summary>
    public abstract ChannelStateBase Retain();

    /// <summary>
    /// Gives up ownership of the current send cipher so Dispose leaves it alone.
    /// </summary>
    public abstract void MarkSendComplete();

    public abstract void MarkReceiveComplete();
}
