/*
 * Pairs a protocol with a provider in one immutable object that is compared, hashed and printed by
 * value.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class ProtocolProviderPair<TProtocol, TProvider>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TProtocol protocol;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TProvider provider;

    /// <summary>
    /// Both values are kept as passed. A null protocol or provider is allowed and compares equal to
    /// another null.
    /// </summary>
    [DebuggerHidden]
    public ProtocolProviderPair(TProtocol protocol, TProvider provider)
    {
        this.protocol = protocol;
        this.provider = provider;
    }

    public TProtocol Protocol => this.protocol;

    public TProvider Provider => this.provider;

    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is ProtocolProviderPair<TProtocol, TProvider> other
        && EqualityComparer<TProtocol>.Default.Equals(this.protocol, other.protocol)
        && EqualityComparer<TProvider>.Default.Equals(this.provider, other.provider);

    /// <summary>
    /// Combines a fixed seed with the protocol hash and then the provider hash in unchecked
    /// arithmetic, so results wrap and depend on field order.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-1568841609 * -1521134295 + EqualityComparer<TProtocol>.Default.GetHashCode(this.protocol)) * -1521134295
            + EqualityComparer<TProvider>.Default.GetHashCode(this.provider));

    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ Protocol = {0}, Provider = {1} }}", this.protocol?.ToString(), this.provider?.ToString());
}
