#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A step's link of a query chain: the earlier value and the state that waits for the CertificateVerify message; compared by value.
/// </summary>
internal sealed class WaitForCertificateVerifyStatePair<TEarlier, TWaitForCertificateVerifyState>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TEarlier earlier;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TWaitForCertificateVerifyState waitForCertificateVerifyState;

    [DebuggerHidden]
    public WaitForCertificateVerifyStatePair(TEarlier earlier, TWaitForCertificateVerifyState waitForCertificateVerifyState)
    {
        this.earlier = earlier;
        this.waitForCertificateVerifyState = waitForCertificateVerifyState;
    }

    public TEarlier Earlier => this.earlier;

    public TWaitForCertificateVerifyState WaitForCertificateVerifyState => this.waitForCertificateVerifyState;

    /// <summary>
    /// Equal only to a pair with the same type arguments whose two values match by their default
    /// comparers. Two nulls compare equal.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is WaitForCertificateVerifyStatePair<TEarlier, TWaitForCertificateVerifyState> other
        && EqualityComparer<TEarlier>.Default.Equals(this.earlier, other.earlier)
        && EqualityComparer<TWaitForCertificateVerifyState>.Default.Equals(this.waitForCertificateVerifyState, other.waitForCertificateVerifyState);

    /// <summary>
    /// Mixes both hashes with a fixed seed and multiplier, so equal pairs hash alike. A null value
    /// hashes as 0, and overflow wraps because the expression is unchecked.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TEarlier>.Default.GetHashCode(this.earlier)) * -1521134295
            + EqualityComparer<TWaitForCertificateVerifyState>.Default.GetHashCode(this.waitForCertificateVerifyState));

    /// <summary>
    /// A null value prints as empty, because string.Format writes a null argument as an empty
    /// string.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ earlier = {0}, waitForCertificateVerifyState = {1} }}", this.earlier?.ToString(), this.waitForCertificateVerifyState?.ToString());
}
