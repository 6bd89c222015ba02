/*
 * Couples a Finished message with a handshake-message/key-schedule pair value as one immutable,
 * value-compared object. The constructor captures both, and the properties return them. Equals,
 * GetHashCode and ToString all read the same two fields, so two pairs built from equal parts are
 * interchangeable as keys.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class FinishedMessagePair<TFinishedMessage, THandshakeMessageKeySchedulePair>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TFinishedMessage finishedMessage;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly THandshakeMessageKeySchedulePair handshakeMessageKeySchedulePair;

    [DebuggerHidden]
    public FinishedMessagePair(TFinishedMessage finishedMessage, THandshakeMessageKeySchedulePair handshakeMessageKeySchedulePair)
    {
        this.finishedMessage = finishedMessage;
        this.handshakeMessageKeySchedulePair = handshakeMessageKeySchedulePair;
    }

    public TFinishedMessage FinishedMessage => this.finishedMessage;

    public THandshakeMessageKeySchedulePair HandshakeMessageKeySchedulePair => this.handshakeMessageKeySchedulePair;

    /// <summary>
    /// The is-pattern rejects null and other types before any field comparison runs. The second
    /// field is compared only when the first matched.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is FinishedMessagePair<TFinishedMessage, THandshakeMessageKeySchedulePair> other
        && EqualityComparer<TFinishedMessage>.Default.Equals(this.finishedMessage, other.finishedMessage)
        && EqualityComparer<THandshakeMessageKeySchedulePair>.Default.Equals(this.handshakeMessageKeySchedulePair, other.handshakeMessageKeySchedulePair);

    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-503827563 * -1521134295 + EqualityComparer<TFinishedMessage>.Default.GetHashCode(this.finishedMessage)) * -1521134295
            + EqualityComparer<THandshakeMessageKeySchedulePair>.Default.GetHashCode(this.handshakeMessageKeySchedulePair));

    /// <summary>
    /// A null field yields null from ?.ToString(), which string.Format prints as an empty string
    /// rather than throwing.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ finishedMessage = {0}, handshakeMessageKeySchedulePair = {1} }}", this.finishedMessage?.ToString(), this.handshakeMessageKeySchedulePair?.ToString());
}
