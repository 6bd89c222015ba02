#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class HandshakeSecretsPair3<TPrevious, THandshakeSecrets>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly THandshakeSecrets handshakeSecrets;

    [DebuggerHidden]
    public HandshakeSecretsPair3(TPrevious previous, THandshakeSecrets handshakeSecrets)
    {
        this.previous = previous;
        this.handshakeSecrets = handshakeSecrets;
    }

    public TPrevious Previous => this.previous;

    public THandshakeSecrets HandshakeSecrets => this.handshakeSecrets;

    /// <summary>
    /// Both stages are compared with their default comparers, so separately built pairs holding
    /// equal stages are equal.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is HandshakeSecretsPair3<TPrevious, THandshakeSecrets> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<THandshakeSecrets>.Default.Equals(this.handshakeSecrets, other.handshakeSecrets);

    /// <summary>
    /// Mixes previous, then handshakeSecrets, with a fixed seed and multiplier; unchecked lets
    /// overflow wrap, and swapping the values changes the hash.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<THandshakeSecrets>.Default.GetHashCode(this.handshakeSecrets));

    /// <summary>
    /// Doubled braces print literal braces; a null member prints as empty text.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, handshakeSecrets = {1} }}", this.previous?.ToString(), this.handshakeSecrets?.ToString());
}
