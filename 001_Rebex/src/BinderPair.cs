#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain: the earlier stages and the early key schedule; compared by value.
/// </summary>
internal sealed class BinderPair<TFen, TFeo>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TFen _fen;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TFeo _feo;

    [DebuggerHidden]
    public BinderPair(TFen _fen, TFeo _feo)
    {
        this._fen = _fen;
        this._feo = _feo;
    }

    public TFen fen => this._fen;

    public TFeo feo => this._feo;

    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is BinderPair<TFen, TFeo> other
        && EqualityComparer<TFen>.Default.Equals(this._fen, other._fen)
        && EqualityComparer<TFeo>.Default.Equals(this._feo, other._feo);

    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TFen>.Default.GetHashCode(this._fen)) * -1521134295
            + EqualityComparer<TFeo>.Default.GetHashCode(this._feo));

    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ _fen = {0}, _feo = {1} }}", this._fen?.ToString(), this._feo?.ToString());
}
