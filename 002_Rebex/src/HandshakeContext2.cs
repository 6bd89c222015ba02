/*
 * Wraps one handshake message with an optional key-schedule state and decides at disposal which of
 * them to release. The constructor may take a shared copy of the key schedule, and IsDone records
 * that; only then does Dispose release the state. The message is released only when ownsMessage is
 * set. Reset clears IsDone, so a later Dispose leaves the key schedule alone.
 */
using System;

internal sealed class HandshakeContext2 : IDisposable
{
    private readonly HandshakeMessage2 handshakeMessage;
    private readonly bool ownsMessage;
    private readonly Optional<HandshakeStateBase> keySchedule;
    private bool disposed;
    private string label;
    private bool isDone;

    public HandshakeContext2(HandshakeMessage2 handshakeMessage, Optional<HandshakeStateBase> keySchedule, bool shareKeySchedule = false, bool ownsMessage = false)
    {
        if (handshakeMessage == null)
        {
            throw new ArgumentNullException("handshakeMessage");
        }
        if (keySchedule == null)
        {
            throw new ArgumentNullException("keySchedule");
        }
        IsDone = shareKeySchedule;
        this.handshakeMessage = handshakeMessage;
        this.ownsMessage = ownsMessage;
        // When shareKeySchedule is true, the held state is the result of Share() rather than the
        // caller's object, and that copy is what Dispose releases. An empty Optional stays empty.
        this.keySchedule = keySchedule.Map(state => shareKeySchedule ? state.Share() : state);
        // The label is read once here and then returned as stored.
        this.label = handshakeMessage.GetName();
        this.disposed = false;
    }

    public bool IsDone
    {
        get
        {
            return isDone;
        }
        private set
        {
            isDone = value;
        }
    }

    public HandshakeMessage2 HandshakeMessage
    {
        get
        {
            ThrowIfDisposed();
            return handshakeMessage;
        }
    }

    public Optional<HandshakeStateBase> KeySchedule
    {
        get
        {
            ThrowIfDisposed();
            return keySchedule;
        }
    }

    public string Label
    {
        get
        {
            ThrowIfDisposed();
            return label;
        }
    }

    public void Reset()
    {
        ThrowIfDisposed();
        IsDone = false;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        if (IsDone)
        {
            keySchedule.Match(state => state.Dispose(), () => { });
        }
        if (ownsMessage)
        {
            handshakeMessage.Dispose();
        }
        disposed = true;
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            ExceptionHelper.ThrowDisposed(GetType());
        }
    }
}
