#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A step's link of a query chain: the earlier value and the state that waits for the Certificate message; compared by value.
/// </summary>
internal sealed class WaitForCertificateStatePair<TEarlier, TWaitForCertificateState>
{
    /// <summary>
    /// Readonly, so the pair's fields stay as constructed, and so do equality and hash.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TEarlier earlier;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TWaitForCertificateState waitForCertificateState;

    [DebuggerHidden]
    public WaitForCertificateStatePair(TEarlier earlier, TWaitForCertificateState waitForCertificateState)
    {
        this.earlier = earlier;
        this.waitForCertificateState = waitForCertificateState;
    }

    public TEarlier Earlier => this.earlier;

    public TWaitForCertificateState WaitForCertificateState => this.waitForCertificateState;

    /// <summary>
    /// Only the same closed generic type can be equal. Both fields compare with their default
    /// comparers, so null matches null.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is WaitForCertificateStatePair<TEarlier, TWaitForCertificateState> other
        && EqualityComparer<TEarlier>.Default.Equals(this.earlier, other.earlier)
        && EqualityComparer<TWaitForCertificateState>.Default.Equals(this.waitForCertificateState, other.waitForCertificateState);

    /// <summary>
    /// The earlier value's hash is mixed in first and the waiting state's hash second. Overflow
    /// wraps.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TEarlier>.Default.GetHashCode(this.earlier)) * -1521134295
            + EqualityComparer<TWaitForCertificateState>.Default.GetHashCode(this.waitForCertificateState));

    /// <summary>
    /// Null fields print as empty text. The doubled braces produce literal braces.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ earlier = {0}, waitForCertificateState = {1} }}", this.earlier?.ToString(), this.waitForCertificateState?.ToString());
}
