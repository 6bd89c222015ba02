#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain: the earlier stage and the transcript hash; compared by value.
/// </summary>
internal sealed class TranscriptHashPair<TDkc, TDkd>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TDkc _dkc;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TDkd _dkd;

    [DebuggerHidden]
    public TranscriptHashPair(TDkc _dkc, TDkd _dkd)
    {
        this._dkc = _dkc;
        this._dkd = _dkd;
    }

    public TDkc dkc => this._dkc;

    public TDkd dkd => this._dkd;

    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is TranscriptHashPair<TDkc, TDkd> other
        && EqualityComparer<TDkc>.Default.Equals(this._dkc, other._dkc)
        && EqualityComparer<TDkd>.Default.Equals(this._dkd, other._dkd);

    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TDkc>.Default.GetHashCode(this._dkc)) * -1521134295
            + EqualityComparer<TDkd>.Default.GetHashCode(this._dkd));

    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ _dkc = {0}, _dkd = {1} }}", this._dkc?.ToString(), this._dkd?.ToString());
}
