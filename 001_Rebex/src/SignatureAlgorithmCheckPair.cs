/*
 * Pairs an earlier value with a signature-algorithms check result in one immutable object with
 * value semantics. The result type is generic, so equality follows whatever Equals that type
 * defines. For a bool, for example, two pairs with the same earlier value differ when one check
 * passed and the other did not.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class SignatureAlgorithmCheckPair<TEarlier, TCheckSignatureAlgorithmsResult>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TEarlier earlier;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TCheckSignatureAlgorithmsResult checkSignatureAlgorithmsResult;

    [DebuggerHidden]
    public SignatureAlgorithmCheckPair(TEarlier earlier, TCheckSignatureAlgorithmsResult checkSignatureAlgorithmsResult)
    {
        this.earlier = earlier;
        this.checkSignatureAlgorithmsResult = checkSignatureAlgorithmsResult;
    }

    public TEarlier Earlier => this.earlier;

    public TCheckSignatureAlgorithmsResult CheckSignatureAlgorithmsResult => this.checkSignatureAlgorithmsResult;

    /// <summary>
    /// Rejects null and other types first. The check result is compared only after the earlier
    /// values are found equal.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is SignatureAlgorithmCheckPair<TEarlier, TCheckSignatureAlgorithmsResult> other
        && EqualityComparer<TEarlier>.Default.Equals(this.earlier, other.earlier)
        && EqualityComparer<TCheckSignatureAlgorithmsResult>.Default.Equals(this.checkSignatureAlgorithmsResult, other.checkSignatureAlgorithmsResult);

    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((2117598702 * -1521134295 + EqualityComparer<TEarlier>.Default.GetHashCode(this.earlier)) * -1521134295
            + EqualityComparer<TCheckSignatureAlgorithmsResult>.Default.GetHashCode(this.checkSignatureAlgorithmsResult));

    /// <summary>
    /// The first value is labelled with the fixed name in the format string instead of Earlier;
    /// null values print empty.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ <>h__TransparentIdentifier0 = {0}, checkSignatureAlgorithmsResult = {1} }}", this.earlier?.ToString(), this.checkSignatureAlgorithmsResult?.ToString());
}
