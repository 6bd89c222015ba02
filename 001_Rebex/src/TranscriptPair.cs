#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// The first stage of ClientHandshakeState's query chain: the received message and the list of messages the server flight builds; compared by value.
/// </summary>
internal sealed class TranscriptPair<TMessage, TMessages>
{
    /// <summary>
    /// Readonly fields keep this pair's equality and hash as constructed.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TMessage message;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TMessages messages;

    [DebuggerHidden]
    public TranscriptPair(TMessage message, TMessages messages)
    {
        this.message = message;
        this.messages = messages;
    }

    public TMessage Message => this.message;

    public TMessages Messages => this.messages;

    /// <summary>
    /// Equal when both the message and the message list are equal under their default comparers.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is TranscriptPair<TMessage, TMessages> other
        && EqualityComparer<TMessage>.Default.Equals(this.message, other.message)
        && EqualityComparer<TMessages>.Default.Equals(this.messages, other.messages);

    /// <summary>
    /// Order-sensitive mix of the two hashes. unchecked lets the products wrap instead of throwing.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TMessage>.Default.GetHashCode(this.message)) * -1521134295
            + EqualityComparer<TMessages>.Default.GetHashCode(this.messages));

    /// <summary>
    /// Null fields print as empty text. The doubled braces print as braces.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ message = {0}, messages = {1} }}", this.message?.ToString(), this.messages?.ToString());
}
