/*
 * Holds one channel's current and pending cipher contexts, secret set, hash choice, peer suite and
 * record counter, and releases them on disposal. Each property read first checks that the object
 * has not been disposed. The send and receive ownership flags start true; MarkSendComplete and
 * MarkReceiveComplete clear them, so a later Dispose leaves those current ciphers alone. Pending
 * slots, keys and the counter are disposed in every case. CreateWrapper hands out a forwarding
 * proxy whose Dispose does nothing, so its holder can read and mark the state but cannot release
 * it.
 */
using System;
using Rebex.Security.Cryptography;

internal sealed class ChannelState : ChannelStateBase
{
    readonly CipherSuite peerInfo;
    readonly RecordCounter2 randomSource;
    readonly Optional<RecordCipherContext> sendSlot;
    readonly Optional<CipherParameters2> receiveSlot;
    readonly AlertLevel settings;
    readonly HashingAlgorithmId hashAlgorithm;
    readonly Optional<RecordCipherContext> pendingSendSlot;
    readonly Optional<CipherParameters2> pendingReceiveSlot;
    readonly HandshakeContext3 handshakeState;
    readonly KeySet keys;
    readonly Optional<ChannelStateBase> parent;
    /// <summary>
    /// While true, ReleaseResources disposes the current receive cipher; MarkReceiveComplete clears
    /// it and nothing sets it back.
    /// </summary>
    bool ownsReceiveSlot;
    bool ownsSendSlot;

    /// <summary>
    /// Shorter form with no pending slots and no parent; it forwards to the full constructor, so
    /// the same argument checks apply.
    /// </summary>
    public ChannelState(AlertLevel settings, HandshakeContext3 type, Optional<CipherParameters2> receiveSlot, Optional<RecordCipherContext> sendSlot, KeySet secrets, HashingAlgorithmId hashAlgorithm, CipherSuite peerInfo, RecordCounter2 randomSource = null) : this(settings, type, receiveSlot, sendSlot, Optional<CipherParameters2>.None, Optional<RecordCipherContext>.None, secrets, hashAlgorithm, peerInfo, null, randomSource)
    {
    }

    public ChannelState(AlertLevel settings, HandshakeContext3 type, Optional<CipherParameters2> receiveSlot, Optional<RecordCipherContext> sendSlot, Optional<CipherParameters2> pendingReceiveSlot, Optional<RecordCipherContext> pendingSendSlot, KeySet secrets, HashingAlgorithmId hashAlgorithm, CipherSuite peerInfo, Optional<ChannelStateBase> parent = null, RecordCounter2 randomSource = null)
    {
        // Only the secrets and the handshake type are checked; any slot may be None and peerInfo
        // is not checked.
        if (secrets == null)
        {
            throw new ArgumentNullException("secrets");
        }
        if (type == HandshakeContext3.None)
        {
            throw new ArgumentException("type");
        }
        this.settings = settings;
        handshakeState = type;
        keys = secrets;
        this.sendSlot = sendSlot;
        this.receiveSlot = receiveSlot;
        this.pendingSendSlot = pendingSendSlot;
        this.peerInfo = peerInfo;
        this.hashAlgorithm = hashAlgorithm;
        this.pendingReceiveSlot = pendingReceiveSlot;
        // A null parent becomes None, so Parent never returns null.
        this.parent = parent ?? Optional<ChannelStateBase>.None;
        // A counter created here or passed in is disposed by ReleaseResources along with
        // everything else.
        this.randomSource = randomSource ?? new RecordCounter2();
        IsDisposed = false;
        // Both current ciphers start as owned by this object until a Mark call gives them up.
        ownsSendSlot = ownsReceiveSlot = true;
    }

    public override Optional<CipherParameters2> ReceiveSlot
    {
        get
        {
            EnsureNotDisposed();
            return receiveSlot;
        }
    }

    public override Optional<RecordCipherContext> SendSlot
    {
        get
        {
            EnsureNotDisposed();
            return sendSlot;
        }
    }

    public override Optional<CipherParameters2> PendingReceiveSlot
    {
        get
        {
            EnsureNotDisposed();
            return pendingReceiveSlot;
        }
    }

    public override Optional<RecordCipherContext> PendingSendSlot
    {
        get
        {
            EnsureNotDisposed();
            return pendingSendSlot;
        }
    }

    public override bool HasReceiveCipher
    {
        get
        {
            EnsureNotDisposed();
            // Counts only the current receive slot; a pending receive cipher alone still gives
            // false.
            return ReceiveSlot.HasValue;
        }
    }

    public override bool HasSendCipher
    {
        get
        {
            EnsureNotDisposed();
            return SendSlot.HasValue;
        }
    }

    public override HandshakeContext3 HandshakeState
    {
        get
        {
            EnsureNotDisposed();
            return handshakeState;
        }
    }

    public override HashingAlgorithmId HashAlgorithm
    {
        get
        {
            EnsureNotDisposed();
            return hashAlgorithm;
        }
    }

    public override CipherSuite PeerInfo
    {
        get
        {
            EnsureNotDisposed();
            return peerInfo;
        }
    }

    public override RecordCounter2 RandomSource
    {
        get
        {
            EnsureNotDisposed();
            return randomSource;
        }
    }

    public override KeySet Keys
    {
        get
        {
            EnsureNotDisposed();
            return keys;
        }
    }

    public override AlertLevel Settings
    {
        get
        {
            EnsureNotDisposed();
            return settings;
        }
    }

    public override Optional<ChannelStateBase> Parent
    {
        get
        {
            EnsureNotDisposed();
            return parent;
        }
    }

    public override void Dispose()
    {
        if (!IsDisposed)
        {
            // IsDisposed is set only after release finishes, so a throw during release leaves the
            // object readable and a later Dispose tries again.
            ReleaseResources(true);
            IsDisposed = true;
        }
    }

    /// <summary>
    /// Returns this same instance; no count or copy is taken.
    /// </summary>
    public override ChannelStateBase Retain()
    {
        return this;
    }

    public override void MarkSendComplete()
    {
        ownsSendSlot = false;
    }

    public override void MarkReceiveComplete()
    {
        ownsReceiveSlot = false;
    }

    void EnsureNotDisposed()
    {
        if (IsDisposed)
        {
            ThrowHelper.ThrowObjectDisposed(GetType());
        }
    }

    /// <summary>
    /// Only called with true here; false releases nothing.
    /// </summary>
    void ReleaseResources(bool disposing)
    {
        if (!disposing)
        {
            return;
        }
        if (ownsReceiveSlot)
        {
            Optional<CipherParameters2> receive = receiveSlot;
            // Match with an empty second action disposes the cipher when present and does nothing
            // for None.
            receive.Match(cipher => cipher.Dispose(), () =>
            {
            });
        }
        if (ownsSendSlot)
        {
            Optional<RecordCipherContext> send = sendSlot;
            send.Match(cipher => cipher.Dispose(), () =>
            {
            });
        }
        // Pending slots are disposed regardless of the ownership flags.
        Optional<CipherParameters2> pendingReceive = pendingReceiveSlot;
        pendingReceive.Match(cipher => cipher.Dispose(), () =>
        {
        });
        Optional<RecordCipherContext> pendingSend = pendingSendSlot;
        pendingSend.Match(cipher => cipher.Dispose(), () =>
        {
        });
        // Clears the stored secrets, so any reader of Keys after this throws.
        keys.Dispose();
        randomSource.Dispose();
    }

    /// <summary>
    /// Each call builds a new proxy over this object.
    /// </summary>
    internal ChannelStateBase CreateWrapper()
    {
        return new ChannelStateProxy(this);
    }

    /// <summary>
    /// Forwards every read and Mark call to the wrapped state; its IsDisposed stays false, so after
    /// the inner state is disposed the reads throw from the inner object instead.
    /// </summary>
    private class ChannelStateProxy : ChannelStateBase
    {
        readonly ChannelStateBase inner;

        public ChannelStateProxy(ChannelStateBase inner)
        {
            this.inner = inner;
        }

        public override Optional<CipherParameters2> ReceiveSlot
        {
            get { return inner.ReceiveSlot; }
        }

        public override Optional<RecordCipherContext> SendSlot
        {
            get { return inner.SendSlot; }
        }

        public override Optional<CipherParameters2> PendingReceiveSlot
        {
            get { return inner.PendingReceiveSlot; }
        }

        public override Optional<RecordCipherContext> PendingSendSlot
        {
            get { return inner.PendingSendSlot; }
        }

        public override bool HasReceiveCipher
        {
            get { return inner.HasReceiveCipher; }
        }

        public override bool HasSendCipher
        {
            get { return inner.HasSendCipher; }
        }

        public override HandshakeContext3 HandshakeState
        {
            get { return inner.HandshakeState; }
        }

        public override HashingAlgorithmId HashAlgorithm
        {
            get { return inner.HashAlgorithm; }
        }

        public override CipherSuite PeerInfo
        {
            get { return inner.PeerInfo; }
        }

        public override RecordCounter2 RandomSource
        {
            get { return inner.RandomSource; }
        }

        public override KeySet Keys
        {
            get { return inner.Keys; }
        }

        public override AlertLevel Settings
        {
            get { return inner.Settings; }
        }

        public override Optional<ChannelStateBase> Parent
        {
            get { return inner.Parent; }
        }

        /// <summary>
        /// Does nothing, so disposing a proxy never releases the inner ciphers, keys or counter.
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Returns the wrapped state, not the proxy, so the caller gets the object whose Dispose
        /// releases resources.
        /// </summary>
        public override ChannelStateBase Retain()
        {
            return inner;
        }

        public override void MarkSendComplete()
        {
            // Forwarded, so giving up send ownership through a proxy affects the inner state's
            // later Dispose.
            inner.MarkSendComplete();
        }

        public override void MarkReceiveComplete()
        {
            inner.MarkReceiveComplete();
        }
    }
}
