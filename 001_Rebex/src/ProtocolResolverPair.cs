/*
 * Binds a protocol to a resolver as one read-only value with matching Equals and GetHashCode, so
 * pairs can serve as dictionary or set keys.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class ProtocolResolverPair<TProtocol, TResolver>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TProtocol protocol;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TResolver resolver;

    [DebuggerHidden]
    public ProtocolResolverPair(TProtocol protocol, TResolver resolver)
    {
        this.protocol = protocol;
        this.resolver = resolver;
    }

    public TProtocol Protocol => this.protocol;

    public TResolver Resolver => this.resolver;

    /// <summary>
    /// Equal only when both protocol and resolver match under their type's default comparer; a null
    /// argument gives false.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is ProtocolResolverPair<TProtocol, TResolver> other
        && EqualityComparer<TProtocol>.Default.Equals(this.protocol, other.protocol)
        && EqualityComparer<TResolver>.Default.Equals(this.resolver, other.resolver);

    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-2062028990 * -1521134295 + EqualityComparer<TProtocol>.Default.GetHashCode(this.protocol)) * -1521134295
            + EqualityComparer<TResolver>.Default.GetHashCode(this.resolver));

    /// <summary>
    /// Output looks like "{ protocol = p, resolver = r }", with lower-case labels, and null fields
    /// print empty.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ protocol = {0}, resolver = {1} }}", this.protocol?.ToString(), this.resolver?.ToString());
}
