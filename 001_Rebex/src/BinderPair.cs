#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain: the earlier stages and the early key schedule; compared by value.
/// </summary>
internal sealed class BinderPair<TPrevious, TKeySchedule>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TKeySchedule keySchedule;

    [DebuggerHidden]
    public BinderPair(TPrevious previous, TKeySchedule keySchedule)
    {
        this.previous = previous;
        this.keySchedule = keySchedule;
    }

    public TPrevious Previous => this.previous;

    public TKeySchedule KeySchedule => this.keySchedule;

    /// <summary>
    /// Equality goes field by field through the default comparers, so two null key schedules match.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is BinderPair<TPrevious, TKeySchedule> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TKeySchedule>.Default.Equals(this.keySchedule, other.keySchedule);

    /// <summary>
    /// The hash folds both field hashes with the multiplier -1521134295. Unchecked arithmetic wraps
    /// on overflow.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TKeySchedule>.Default.GetHashCode(this.keySchedule));

    /// <summary>
    /// A null field shows as nothing in the text.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, keySchedule = {1} }}", this.previous?.ToString(), this.keySchedule?.ToString());
}
