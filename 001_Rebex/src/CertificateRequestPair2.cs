#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class CertificateRequestPair2<TPrevious, TCertificateRequest>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TCertificateRequest certificateRequest;

    [DebuggerHidden]
    public CertificateRequestPair2(TPrevious previous, TCertificateRequest certificateRequest)
    {
        this.previous = previous;
        this.certificateRequest = certificateRequest;
    }

    public TPrevious Previous => this.previous;

    public TCertificateRequest CertificateRequest => this.certificateRequest;

    /// <summary>
    /// Both fields must match through their default comparers, and nulls count as equal.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is CertificateRequestPair2<TPrevious, TCertificateRequest> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TCertificateRequest>.Default.Equals(this.certificateRequest, other.certificateRequest);

    /// <summary>
    /// The seed and the two field hashes are combined with the multiplier -1521134295, wrapping on
    /// overflow.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TCertificateRequest>.Default.GetHashCode(this.certificateRequest));

    /// <summary>
    /// A null field is left blank in the output.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, certificateRequest = {1} }}", this.previous?.ToString(), this.certificateRequest?.ToString());
}
