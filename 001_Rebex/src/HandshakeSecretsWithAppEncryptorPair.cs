#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class HandshakeSecretsWithAppEncryptorPair<TPrevious, TAppKeys>
{
    /// <summary>
    /// The earlier stages, as the previous stage built them.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TAppKeys appKeys;

    [DebuggerHidden]
    public HandshakeSecretsWithAppEncryptorPair(TPrevious previous, TAppKeys appKeys)
    {
        this.previous = previous;
        this.appKeys = appKeys;
    }

    public TPrevious Previous => this.previous;

    public TAppKeys AppKeys => this.appKeys;

    /// <summary>
    /// Null parts compare equal to null parts through the default comparers, so a pair with a null
    /// stage still equals its copy.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is HandshakeSecretsWithAppEncryptorPair<TPrevious, TAppKeys> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TAppKeys>.Default.Equals(this.appKeys, other.appKeys);

    /// <summary>
    /// Hashes the same two parts that Equals compares, so equal pairs land in the same bucket;
    /// unchecked lets the multiply wrap instead of throwing in a checked build.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TAppKeys>.Default.GetHashCode(this.appKeys));

    /// <summary>
    /// A null part prints as an empty slot, not as "null".
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, appKeys = {1} }}", this.previous?.ToString(), this.appKeys?.ToString());
}
