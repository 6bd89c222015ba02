#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A step's link of a query chain: the request context check and the signature algorithms check of a CertificateRequest; compared by value.
/// </summary>
internal sealed class SignatureAlgorithmsCheckedPair<TEarlier, TSignatureAlgorithmsChecked>
{
    /// <summary>
    /// Readonly, so the pair's fields stay as constructed, and so do its equality and hash.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TEarlier earlier;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TSignatureAlgorithmsChecked signatureAlgorithmsChecked;

    [DebuggerHidden]
    public SignatureAlgorithmsCheckedPair(TEarlier earlier, TSignatureAlgorithmsChecked signatureAlgorithmsChecked)
    {
        this.earlier = earlier;
        this.signatureAlgorithmsChecked = signatureAlgorithmsChecked;
    }

    public TEarlier Earlier => this.earlier;

    public TSignatureAlgorithmsChecked SignatureAlgorithmsChecked => this.signatureAlgorithmsChecked;

    /// <summary>
    /// Instances of a different closed generic type are never equal. Fields compare with
    /// EqualityComparer defaults.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is SignatureAlgorithmsCheckedPair<TEarlier, TSignatureAlgorithmsChecked> other
        && EqualityComparer<TEarlier>.Default.Equals(this.earlier, other.earlier)
        && EqualityComparer<TSignatureAlgorithmsChecked>.Default.Equals(this.signatureAlgorithmsChecked, other.signatureAlgorithmsChecked);

    /// <summary>
    /// Combines the earlier value's hash with the check's hash. unchecked keeps overflow from
    /// throwing.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TEarlier>.Default.GetHashCode(this.earlier)) * -1521134295
            + EqualityComparer<TSignatureAlgorithmsChecked>.Default.GetHashCode(this.signatureAlgorithmsChecked));

    /// <summary>
    /// The format's doubled braces print as literal braces. A null field prints as empty text.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ earlier = {0}, signatureAlgorithmsChecked = {1} }}", this.earlier?.ToString(), this.signatureAlgorithmsChecked?.ToString());
}
