#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A step's link of a query chain: the earlier checks and the certificate authorities check of a CertificateRequest; compared by value.
/// </summary>
internal sealed class AuthoritiesCheckedPair<TEarlier, TAuthoritiesChecked>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TEarlier earlier;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TAuthoritiesChecked authoritiesChecked;

    [DebuggerHidden]
    public AuthoritiesCheckedPair(TEarlier earlier, TAuthoritiesChecked authoritiesChecked)
    {
        this.earlier = earlier;
        this.authoritiesChecked = authoritiesChecked;
    }

    public TEarlier Earlier => this.earlier;

    public TAuthoritiesChecked AuthoritiesChecked => this.authoritiesChecked;

    /// <summary>
    /// Nulls compare equal through the default comparer, and a pair with different type arguments
    /// never matches.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is AuthoritiesCheckedPair<TEarlier, TAuthoritiesChecked> other
        && EqualityComparer<TEarlier>.Default.Equals(this.earlier, other.earlier)
        && EqualityComparer<TAuthoritiesChecked>.Default.Equals(this.authoritiesChecked, other.authoritiesChecked);

    /// <summary>
    /// The hash computes (seed * -1521134295 + hash of earlier) * -1521134295 + hash of the check.
    /// Unchecked makes overflow wrap rather than throw.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TEarlier>.Default.GetHashCode(this.earlier)) * -1521134295
            + EqualityComparer<TAuthoritiesChecked>.Default.GetHashCode(this.authoritiesChecked));

    /// <summary>
    /// Null fields are formatted as empty text.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ earlier = {0}, authoritiesChecked = {1} }}", this.earlier?.ToString(), this.authoritiesChecked?.ToString());
}
