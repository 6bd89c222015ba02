#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class CreateFinishedPair2<TPrevious, TFinished>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TFinished finished;

    [DebuggerHidden]
    public CreateFinishedPair2(TPrevious previous, TFinished finished)
    {
        this.previous = previous;
        this.finished = finished;
    }

    public TPrevious Previous => this.previous;

    public TFinished Finished => this.finished;

    /// <summary>
    /// Both stages are compared with their default comparers, so separately built pairs holding
    /// equal stages are equal.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is CreateFinishedPair2<TPrevious, TFinished> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TFinished>.Default.Equals(this.finished, other.finished);

    /// <summary>
    /// Mixes previous, then finished, with a fixed seed and multiplier; unchecked lets overflow
    /// wrap, and swapping the two values changes the hash.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TFinished>.Default.GetHashCode(this.finished));

    /// <summary>
    /// Doubled braces print literal braces; a null member prints as empty text.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, finished = {1} }}", this.previous?.ToString(), this.finished?.ToString());
}
