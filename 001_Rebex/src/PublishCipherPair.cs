#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class PublishCipherPair<TPrevious, TCipherPublished>
{
    /// <summary>
    /// The earlier stages of the chain.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TCipherPublished cipherPublished;

    [DebuggerHidden]
    public PublishCipherPair(TPrevious previous, TCipherPublished cipherPublished)
    {
        this.previous = previous;
        this.cipherPublished = cipherPublished;
    }

    public TPrevious Previous => this.previous;

    public TCipherPublished CipherPublished => this.cipherPublished;

    /// <summary>
    /// Equal only when the earlier stages and the published cipher are both equal under their
    /// default comparers.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is PublishCipherPair<TPrevious, TCipherPublished> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TCipherPublished>.Default.Equals(this.cipherPublished, other.cipherPublished);

    /// <summary>
    /// Hashes the same parts Equals compares, so equal stages hash alike; unchecked lets the
    /// multiply wrap instead of throwing.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TCipherPublished>.Default.GetHashCode(this.cipherPublished));

    /// <summary>
    /// A null part prints as an empty slot.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, cipherPublished = {1} }}", this.previous?.ToString(), this.cipherPublished?.ToString());
}
