/*
 * Bundles a serialized CertificateVerify message with a saved CertificateVerify message value into
 * one read-only object. Callers read the two parts through the properties. Equality, hashing and
 * ToString all use the same two fields in the same order, which keeps Equals and GetHashCode
 * consistent with each other.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class CertificateVerifyPair<TSerializedCertificateVerifyMessage, TSavedCertificateVerifyMessage>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TSerializedCertificateVerifyMessage serializedCertificateVerifyMessage;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TSavedCertificateVerifyMessage savedCertificateVerifyMessage;

    /// <summary>
    /// Stores the arguments as given, with no null check, so either value may be null.
    /// </summary>
    [DebuggerHidden]
    public CertificateVerifyPair(TSerializedCertificateVerifyMessage serializedCertificateVerifyMessage, TSavedCertificateVerifyMessage savedCertificateVerifyMessage)
    {
        this.serializedCertificateVerifyMessage = serializedCertificateVerifyMessage;
        this.savedCertificateVerifyMessage = savedCertificateVerifyMessage;
    }

    public TSerializedCertificateVerifyMessage SerializedCertificateVerifyMessage => this.serializedCertificateVerifyMessage;

    public TSavedCertificateVerifyMessage SavedCertificateVerifyMessage => this.savedCertificateVerifyMessage;

    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is CertificateVerifyPair<TSerializedCertificateVerifyMessage, TSavedCertificateVerifyMessage> other
        && EqualityComparer<TSerializedCertificateVerifyMessage>.Default.Equals(this.serializedCertificateVerifyMessage, other.serializedCertificateVerifyMessage)
        && EqualityComparer<TSavedCertificateVerifyMessage>.Default.Equals(this.savedCertificateVerifyMessage, other.savedCertificateVerifyMessage);

    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((1107381753 * -1521134295 + EqualityComparer<TSerializedCertificateVerifyMessage>.Default.GetHashCode(this.serializedCertificateVerifyMessage)) * -1521134295
            + EqualityComparer<TSavedCertificateVerifyMessage>.Default.GetHashCode(this.savedCertificateVerifyMessage));

    /// <summary>
    /// Doubled braces in the format emit literal braces, so values x and y print as "{
    /// serializedCertificateVerifyMessage = x, savedCertificateVerifyMessage = y }". A null field
    /// prints as empty text.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ serializedCertificateVerifyMessage = {0}, savedCertificateVerifyMessage = {1} }}", this.serializedCertificateVerifyMessage?.ToString(), this.savedCertificateVerifyMessage?.ToString());
}
