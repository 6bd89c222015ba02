/*
 * Carries a last-provider value together with an all-reference-equals value as one immutable
 * object compared by value. The constructor sets both and the properties expose them. The Equals,
 * GetHashCode and ToString overrides all work over the same two fields.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class ProviderCheckPair<TLastProvider, TAllReferenceEquals>
{
    /// <summary>
    /// Hidden in the debugger so that the LastProvider property is what a watch window lists.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TLastProvider lastProvider;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TAllReferenceEquals allReferenceEquals;

    [DebuggerHidden]
    public ProviderCheckPair(TLastProvider lastProvider, TAllReferenceEquals allReferenceEquals)
    {
        this.lastProvider = lastProvider;
        this.allReferenceEquals = allReferenceEquals;
    }

    public TLastProvider LastProvider => this.lastProvider;

    public TAllReferenceEquals AllReferenceEquals => this.allReferenceEquals;

    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is ProviderCheckPair<TLastProvider, TAllReferenceEquals> other
        && EqualityComparer<TLastProvider>.Default.Equals(this.lastProvider, other.lastProvider)
        && EqualityComparer<TAllReferenceEquals>.Default.Equals(this.allReferenceEquals, other.allReferenceEquals);

    /// <summary>
    /// If both fields hash to 0, as null references do under the default comparer, the result is
    /// the seed times the multiplier squared, wrapped to 32 bits.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-2054454782 * -1521134295 + EqualityComparer<TLastProvider>.Default.GetHashCode(this.lastProvider)) * -1521134295
            + EqualityComparer<TAllReferenceEquals>.Default.GetHashCode(this.allReferenceEquals));

    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ LastProvider = {0}, AllReferenceEquals = {1} }}", this.lastProvider?.ToString(), this.allReferenceEquals?.ToString());
}
