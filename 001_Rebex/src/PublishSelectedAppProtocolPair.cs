#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class PublishSelectedAppProtocolPair<TPrevious, TServerNamePublished>
{
    /// <summary>
    /// The earlier stages of the chain.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TServerNamePublished serverNamePublished;

    [DebuggerHidden]
    public PublishSelectedAppProtocolPair(TPrevious previous, TServerNamePublished serverNamePublished)
    {
        this.previous = previous;
        this.serverNamePublished = serverNamePublished;
    }

    public TPrevious Previous => this.previous;

    public TServerNamePublished ServerNamePublished => this.serverNamePublished;

    /// <summary>
    /// Equal only when the earlier stages and serverNamePublished are both equal under their
    /// default comparers; nulls match nulls.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is PublishSelectedAppProtocolPair<TPrevious, TServerNamePublished> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TServerNamePublished>.Default.Equals(this.serverNamePublished, other.serverNamePublished);

    /// <summary>
    /// Hashes the same parts Equals compares, so equal stages hash alike; unchecked lets the
    /// multiply wrap instead of throwing.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TServerNamePublished>.Default.GetHashCode(this.serverNamePublished));

    /// <summary>
    /// A null part prints as an empty slot.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, serverNamePublished = {1} }}", this.previous?.ToString(), this.serverNamePublished?.ToString());
}
