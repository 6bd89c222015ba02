#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// Two values carried together through a query (First, Second); compared by value.
/// </summary>
internal sealed class Pair<TFirst, TSecond>
{
    /// <summary>
    /// The first value carried.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TFirst first;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TSecond second;

    [DebuggerHidden]
    public Pair(TFirst first, TSecond second)
    {
        this.first = first;
        this.second = second;
    }

    public TFirst First => this.first;

    public TSecond Second => this.second;

    /// <summary>
    /// Both parts must be equal under their default comparers; nulls match nulls.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is Pair<TFirst, TSecond> other
        && EqualityComparer<TFirst>.Default.Equals(this.first, other.first)
        && EqualityComparer<TSecond>.Default.Equals(this.second, other.second);

    /// <summary>
    /// Hashes the same parts Equals compares; unchecked lets the multiply wrap instead of throwing.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TFirst>.Default.GetHashCode(this.first)) * -1521134295
            + EqualityComparer<TSecond>.Default.GetHashCode(this.second));

    /// <summary>
    /// A null part prints as an empty slot.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ first = {0}, second = {1} }}", this.first?.ToString(), this.second?.ToString());
}
