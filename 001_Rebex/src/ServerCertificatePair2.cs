#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class ServerCertificatePair2<TPrevious, TServerCertificate>
{
    /// <summary>
    /// The fields are readonly, so the pair's own fields never change after construction.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TServerCertificate serverCertificate;

    [DebuggerHidden]
    public ServerCertificatePair2(TPrevious previous, TServerCertificate serverCertificate)
    {
        this.previous = previous;
        this.serverCertificate = serverCertificate;
    }

    public TPrevious Previous => this.previous;

    public TServerCertificate ServerCertificate => this.serverCertificate;

    /// <summary>
    /// Equal only to the same closed generic type. Both fields compare with their default
    /// comparers, so null equals null.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is ServerCertificatePair2<TPrevious, TServerCertificate> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TServerCertificate>.Default.Equals(this.serverCertificate, other.serverCertificate);

    /// <summary>
    /// Mixes both field hashes in order. unchecked lets the multiplications wrap instead of
    /// throwing.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TServerCertificate>.Default.GetHashCode(this.serverCertificate));

    /// <summary>
    /// A null field prints as empty text. The doubled braces are literal braces.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, serverCertificate = {1} }}", this.previous?.ToString(), this.serverCertificate?.ToString());
}
