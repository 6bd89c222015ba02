/*
 * Pairs an earlier value with a certificate-authorities check result in one immutable object with
 * value equality, hashing and text. Both fields are set once by the constructor and exposed
 * through read-only properties. Equals and GetHashCode compare and hash the same two fields, so
 * equal pairs hash alike as long as each field type keeps its own Equals and GetHashCode
 * consistent.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class AuthorityCheckPair<TEarlier, TCheckCertificateAuthoritiesResult>
{
    /// <summary>
    /// Hidden from debugger views so that the Earlier and CheckCertificateAuthoritiesResult
    /// properties show the values instead.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TEarlier earlier;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TCheckCertificateAuthoritiesResult checkCertificateAuthoritiesResult;

    [DebuggerHidden]
    public AuthorityCheckPair(TEarlier earlier, TCheckCertificateAuthoritiesResult checkCertificateAuthoritiesResult)
    {
        this.earlier = earlier;
        this.checkCertificateAuthoritiesResult = checkCertificateAuthoritiesResult;
    }

    public TEarlier Earlier => this.earlier;

    public TCheckCertificateAuthoritiesResult CheckCertificateAuthoritiesResult => this.checkCertificateAuthoritiesResult;

    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is AuthorityCheckPair<TEarlier, TCheckCertificateAuthoritiesResult> other
        && EqualityComparer<TEarlier>.Default.Equals(this.earlier, other.earlier)
        && EqualityComparer<TCheckCertificateAuthoritiesResult>.Default.Equals(this.checkCertificateAuthoritiesResult, other.checkCertificateAuthoritiesResult);

    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-961699749 * -1521134295 + EqualityComparer<TEarlier>.Default.GetHashCode(this.earlier)) * -1521134295
            + EqualityComparer<TCheckCertificateAuthoritiesResult>.Default.GetHashCode(this.checkCertificateAuthoritiesResult));

    /// <summary>
    /// Null fields print as empty text. The first value is labelled with the fixed name in the
    /// format string, not as Earlier.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ <>h__TransparentIdentifier1 = {0}, checkCertificateAuthoritiesResult = {1} }}", this.earlier?.ToString(), this.checkCertificateAuthoritiesResult?.ToString());
}
