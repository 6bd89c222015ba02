#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class StoreManagedServerCertificatePair<TPrevious, TServerCertificateStored>
{
    /// <summary>
    /// Never reassigned after construction, so a pair keeps its equality and hash for its whole
    /// life.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TServerCertificateStored serverCertificateStored;

    [DebuggerHidden]
    public StoreManagedServerCertificatePair(TPrevious previous, TServerCertificateStored serverCertificateStored)
    {
        this.previous = previous;
        this.serverCertificateStored = serverCertificateStored;
    }

    public TPrevious Previous => this.previous;

    public TServerCertificateStored ServerCertificateStored => this.serverCertificateStored;

    /// <summary>
    /// Value equality over both fields, null-tolerant through the default comparers. Only the same
    /// closed generic type can match.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is StoreManagedServerCertificatePair<TPrevious, TServerCertificateStored> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TServerCertificateStored>.Default.Equals(this.serverCertificateStored, other.serverCertificateStored);

    /// <summary>
    /// The hash depends on both fields in order. unchecked lets the intermediate products wrap.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TServerCertificateStored>.Default.GetHashCode(this.serverCertificateStored));

    /// <summary>
    /// Null fields print as empty text. The doubled braces are literal.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, serverCertificateStored = {1} }}", this.previous?.ToString(), this.serverCertificateStored?.ToString());
}
