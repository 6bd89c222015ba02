/*
 * Holds a post-handshake-auth-allowed result and a non-empty-context check result side by side as
 * one immutable object that compares, hashes and prints by value. The constructor fixes both
 * fields and the read-only properties hand them back. Equals and GetHashCode agree with each other
 * because both run each field through EqualityComparer<T>.Default.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class AuthResultPair<TPostHandshakeAuthAllowedResult, TCheckNonEmptyContextResult>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPostHandshakeAuthAllowedResult postHandshakeAuthAllowedResult;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TCheckNonEmptyContextResult checkNonEmptyContextResult;

    [DebuggerHidden]
    public AuthResultPair(TPostHandshakeAuthAllowedResult postHandshakeAuthAllowedResult, TCheckNonEmptyContextResult checkNonEmptyContextResult)
    {
        this.postHandshakeAuthAllowedResult = postHandshakeAuthAllowedResult;
        this.checkNonEmptyContextResult = checkNonEmptyContextResult;
    }

    public TPostHandshakeAuthAllowedResult PostHandshakeAuthAllowedResult => this.postHandshakeAuthAllowedResult;

    public TCheckNonEmptyContextResult CheckNonEmptyContextResult => this.checkNonEmptyContextResult;

    /// <summary>
    /// False for null or for any object not of this exact generic instantiation. Otherwise both
    /// fields must match, and the first is checked before the second.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is AuthResultPair<TPostHandshakeAuthAllowedResult, TCheckNonEmptyContextResult> other
        && EqualityComparer<TPostHandshakeAuthAllowedResult>.Default.Equals(this.postHandshakeAuthAllowedResult, other.postHandshakeAuthAllowedResult)
        && EqualityComparer<TCheckNonEmptyContextResult>.Default.Equals(this.checkNonEmptyContextResult, other.checkNonEmptyContextResult);

    /// <summary>
    /// Mixes a fixed seed with each field's hash in order, wrapping on overflow, so swapping the
    /// two values changes the result. A null field contributes 0.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((49456548 * -1521134295 + EqualityComparer<TPostHandshakeAuthAllowedResult>.Default.GetHashCode(this.postHandshakeAuthAllowedResult)) * -1521134295
            + EqualityComparer<TCheckNonEmptyContextResult>.Default.GetHashCode(this.checkNonEmptyContextResult));

    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ postHandshakeAuthAllowedResult = {0}, checkNonEmptyContextResult = {1} }}", this.postHandshakeAuthAllowedResult?.ToString(), this.checkNonEmptyContextResult?.ToString());
}
