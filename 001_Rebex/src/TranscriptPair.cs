#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// The first stage of ClientHandshakeState's query chain: the received message and the list of messages the server flight builds; compared by value.
/// </summary>
internal sealed class TranscriptPair<TMessage, TLmo>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TMessage message;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TLmo _lmo;

    [DebuggerHidden]
    public TranscriptPair(TMessage message, TLmo _lmo)
    {
        this.message = message;
        this._lmo = _lmo;
    }

    public TMessage Message => this.message;

    public TLmo lmo => this._lmo;

    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is TranscriptPair<TMessage, TLmo> other
        && EqualityComparer<TMessage>.Default.Equals(this.message, other.message)
        && EqualityComparer<TLmo>.Default.Equals(this._lmo, other._lmo);

    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TMessage>.Default.GetHashCode(this.message)) * -1521134295
            + EqualityComparer<TLmo>.Default.GetHashCode(this._lmo));

    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ message = {0}, _lmo = {1} }}", this.message?.ToString(), this._lmo?.ToString());
}
