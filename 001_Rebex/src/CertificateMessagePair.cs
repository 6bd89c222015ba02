/*
 * Keeps a serialized certificate message together with a stored certificate message as one
 * value-compared object. Nothing can be reassigned after construction, so a pair used as a
 * dictionary key or in a set keeps its hash unless a field's own hash changes.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class CertificateMessagePair<TSerializedCertificateMessage, TStoreCertificateMessage>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TSerializedCertificateMessage serializedCertificateMessage;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TStoreCertificateMessage storeCertificateMessage;

    [DebuggerHidden]
    public CertificateMessagePair(TSerializedCertificateMessage serializedCertificateMessage, TStoreCertificateMessage storeCertificateMessage)
    {
        this.serializedCertificateMessage = serializedCertificateMessage;
        this.storeCertificateMessage = storeCertificateMessage;
    }

    public TSerializedCertificateMessage SerializedCertificateMessage => this.serializedCertificateMessage;

    public TStoreCertificateMessage StoreCertificateMessage => this.storeCertificateMessage;

    /// <summary>
    /// Uses the default comparer of each type parameter. Two null fields therefore count as equal,
    /// and reference types without their own Equals compare by identity.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is CertificateMessagePair<TSerializedCertificateMessage, TStoreCertificateMessage> other
        && EqualityComparer<TSerializedCertificateMessage>.Default.Equals(this.serializedCertificateMessage, other.serializedCertificateMessage)
        && EqualityComparer<TStoreCertificateMessage>.Default.Equals(this.storeCertificateMessage, other.storeCertificateMessage);

    /// <summary>
    /// Computes (seed * -1521134295 + h1) * -1521134295 + h2 in unchecked arithmetic, where h1 and
    /// h2 are the two field hashes. Overflow wraps instead of throwing.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((1043782467 * -1521134295 + EqualityComparer<TSerializedCertificateMessage>.Default.GetHashCode(this.serializedCertificateMessage)) * -1521134295
            + EqualityComparer<TStoreCertificateMessage>.Default.GetHashCode(this.storeCertificateMessage));

    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ serializedCertificateMessage = {0}, storeCertificateMessage = {1} }}", this.serializedCertificateMessage?.ToString(), this.storeCertificateMessage?.ToString());
}
