/*
 * Keeps an original path and a real path together as one read-only value. Equality, hashing and
 * text output all use both paths.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class PathPair<TOriginalPath, TRealPath>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TOriginalPath originalPath;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TRealPath realPath;

    /// <summary>
    /// Accepts any values, including null or two identical paths. Nothing is validated or
    /// normalized here.
    /// </summary>
    [DebuggerHidden]
    public PathPair(TOriginalPath originalPath, TRealPath realPath)
    {
        this.originalPath = originalPath;
        this.realPath = realPath;
    }

    public TOriginalPath OriginalPath => this.originalPath;

    public TRealPath RealPath => this.realPath;

    /// <summary>
    /// Each path is compared with the default comparer of its type. When the type argument is
    /// string, the comparison is ordinal and case-sensitive, so paths that differ only in letter
    /// case are unequal.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is PathPair<TOriginalPath, TRealPath> other
        && EqualityComparer<TOriginalPath>.Default.Equals(this.originalPath, other.originalPath)
        && EqualityComparer<TRealPath>.Default.Equals(this.realPath, other.realPath);

    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-1634859191 * -1521134295 + EqualityComparer<TOriginalPath>.Default.GetHashCode(this.originalPath)) * -1521134295
            + EqualityComparer<TRealPath>.Default.GetHashCode(this.realPath));

    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ OriginalPath = {0}, RealPath = {1} }}", this.originalPath?.ToString(), this.realPath?.ToString());
}
