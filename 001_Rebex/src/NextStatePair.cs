#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class NextStatePair<TPrevious, TNextState>
{
    /// <summary>
    /// The earlier stages of the chain.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TNextState nextState;

    [DebuggerHidden]
    public NextStatePair(TPrevious previous, TNextState nextState)
    {
        this.previous = previous;
        this.nextState = nextState;
    }

    public TPrevious Previous => this.previous;

    public TNextState NextState => this.nextState;

    /// <summary>
    /// Equal only when both the earlier stages and the next state are equal under their default
    /// comparers.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is NextStatePair<TPrevious, TNextState> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TNextState>.Default.Equals(this.nextState, other.nextState);

    /// <summary>
    /// Hashes the same parts Equals compares, so equal pairs hash alike; unchecked lets the
    /// multiply wrap.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TNextState>.Default.GetHashCode(this.nextState));

    /// <summary>
    /// A null part prints as an empty slot.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, nextState = {1} }}", this.previous?.ToString(), this.nextState?.ToString());
}
