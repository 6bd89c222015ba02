using System.Text;
using Rebex.Security.Cryptography;

/// <summary>
///     Represents the TLS 1.3 constants and key schedule labels.
/// </summary>
internal static class Tls13Constants {
    /// <summary>
    ///     Invalid (uninitialized) extension.
    /// </summary>
    public const string InvalidExtensionMessage = "Invalid (uninitialized) extension.";

    /// <summary>
    ///     Handshake messages must not span key changes.
    /// </summary>
    public const string KeyChangeMessage = "Handshake messages MUST NOT span key changes.";

    /// <summary>
    ///     Downgrade marker sent by a TLS 1.3 server negotiating TLS 1.2.
    /// </summary>
    public static readonly byte[] DowngradeMarkerTls13;

    /// <summary>
    ///     Downgrade marker sent by a TLS 1.3 server negotiating TLS 1.1 or below.
    /// </summary>
    public static readonly byte[] DowngradeMarkerTls12;

    /// <summary>
    ///     Hello retry request text.
    /// </summary>
    public const string HelloRetryRequestText = "HelloRetryRequest";

    /// <summary>
    ///     Hello retry request magic value.
    /// </summary>
    public static readonly byte[] HelloRetryRequestHash;

    /// <summary>
    ///     Key magic value.
    /// </summary>
    public const string LabelPrefixText = "tls13 ";

    /// <summary>
    ///     Client early traffic secret magic value.
    /// </summary>
    public const string ClientEarlyTrafficText = "c e traffic";

    /// <summary>
    ///     Client handshake secret magic value.
    /// </summary>
    public const string ClientHandshakeTrafficText = "c hs traffic";

    /// <summary>
    ///     Server handshake secret magic value.
    /// </summary>
    public const string ServerHandshakeTrafficText = "s hs traffic";

    /// <summary>
    ///     Client application secret magic value.
    /// </summary>
    public const string ClientApplicationTrafficText = "c ap traffic";

    /// <summary>
    ///     Server application secret magic value.
    /// </summary>
    public const string ServerApplicationTrafficText = "s ap traffic";

    /// <summary>
    ///     Traffic update secret magic value.
    /// </summary>
    public const string TrafficUpdateText = "traffic upd";

    /// <summary>
    ///     Derived secret magic value.
    /// </summary>
    public const string DerivedText = "derived";

    /// <summary>
    ///     Key magic value.
    /// </summary>
    public const string KeyText = "key";

    /// <summary>
    ///     Initialization vector magic value.
    /// </summary>
    public const string IvText = "iv";

    /// <summary>
    ///     Finished secret magic value.
    /// </summary>
    public const string FinishedText = "finished";

    /// <summary>
    ///     Resumption binder magic value.
    /// </summary>
    public const string ResumptionBinderText = "res binder";

    /// <summary>
    ///     Resumption master secret magic value.
    /// </summary>
    public const string ResumptionMasterText = "res master";

    /// <summary>
    ///     Resumption secret magic value.
    /// </summary>
    public const string ResumptionText = "resumption";

    /// <summary>
    ///     The client early traffic label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _clientEarlyTrafficLabel;

    /// <summary>
    ///     The client handshake traffic label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _clientHandshakeTrafficLabel;

    /// <summary>
    ///     The server handshake traffic label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _serverHandshakeTrafficLabel;

    /// <summary>
    ///     The client application traffic label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _clientApplicationTrafficLabel;

    /// <summary>
    ///     The server application traffic label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _serverApplicationTrafficLabel;

    /// <summary>
    ///     The traffic update label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _trafficUpdateLabel;

    /// <summary>
    ///     The derived label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _derivedLabel;

    /// <summary>
    ///     The key label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _keyLabel;

    /// <summary>
    ///     The initialization vector label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _ivLabel;

    /// <summary>
    ///     The finished label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _finishedLabel;

    /// <summary>
    ///     The resumption binder label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _resumptionBinderLabel;

    /// <summary>
    ///     The resumption master label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _resumptionMasterLabel;

    /// <summary>
    ///     The resumption label.
    /// </summary>
    [Sensitive]
    private static readonly ProtocolLabel _resumptionLabel;

    /// <summary>
    ///     The client early traffic label.
    /// </summary>
    public static ProtocolLabel ClientEarlyTrafficLabel => _clientEarlyTrafficLabel;

    /// <summary>
    ///     The client handshake traffic label.
    /// </summary>
    public static ProtocolLabel ClientHandshakeTrafficLabel => _clientHandshakeTrafficLabel;

    /// <summary>
    ///     The server handshake traffic label.
    /// </summary>
    public static ProtocolLabel ServerHandshakeTrafficLabel => _serverHandshakeTrafficLabel;

    /// <summary>
    ///     The client application traffic label.
    /// </summary>
    public static ProtocolLabel ClientApplicationTrafficLabel => _clientApplicationTrafficLabel;

    /// <summary>
    ///     The server application traffic label.
    /// </summary>
    public static ProtocolLabel ServerApplicationTrafficLabel => _serverApplicationTrafficLabel;

    /// <summary>
    ///     The traffic update label.
    /// </summary>
    public static ProtocolLabel TrafficUpdateLabel => _trafficUpdateLabel;

    /// <summary>
    ///     The derived label.
    /// </summary>
    public static ProtocolLabel DerivedLabel => _derivedLabel;

    /// <summary>
    ///     The key label.
    /// </summary>
    public static ProtocolLabel KeyLabel => _keyLabel;

    /// <summary>
    ///     The initialization vector label.
    /// </summary>
    public static ProtocolLabel IvLabel => _ivLabel;

    /// <summary>
    ///     The finished label.
    /// </summary>
    public static ProtocolLabel FinishedLabel => _finishedLabel;

    /// <summary>
    ///     The resumption binder label.
    /// </summary>
    public static ProtocolLabel ResumptionBinderLabel => _resumptionBinderLabel;

    /// <summary>
    ///     The resumption master label.
    /// </summary>
    public static ProtocolLabel ResumptionMasterLabel => _resumptionMasterLabel;

    /// <summary>
    ///     The resumption label.
    /// </summary>
    public static ProtocolLabel ResumptionLabel => _resumptionLabel;

    /// <summary>
    ///     Initializes the
    ///     <see cref="Tls13Constants" />
    ///     class.
    ///     <para>
    ///         Static constructor.
    ///     </para>
    /// </summary>
    static Tls13Constants() {
        // These two markers differ only in their final byte, which is how the two downgrade cases
        // are told apart.
        DowngradeMarkerTls13 = new byte[] { 0x44, 0x4F, 0x57, 0x4E, 0x47, 0x52, 0x44, 0x01 };

        DowngradeMarkerTls12 = new byte[] { 0x44, 0x4F, 0x57, 0x4E, 0x47, 0x52, 0x44, 0x00 };

        // The value is computed once here as the SHA-256 of the ASCII text "HelloRetryRequest", so
        // it never has to be stored as literal bytes.
        HelloRetryRequestHash = HashProvider.ComputeHash(
            HashingAlgorithmId.SHA256,
            Encoding.ASCII.GetBytes(HelloRetryRequestText));

        // Each label is the shared prefix joined to its own text; for example, "tls13 " + "c e
        // traffic" gives "tls13 c e traffic".
        _clientEarlyTrafficLabel = new ProtocolLabel(LabelPrefixText + ClientEarlyTrafficText);

        _clientHandshakeTrafficLabel = new ProtocolLabel(LabelPrefixText + ClientHandshakeTrafficText);

        _serverHandshakeTrafficLabel = new ProtocolLabel(LabelPrefixText + ServerHandshakeTrafficText);

        _clientApplicationTrafficLabel = new ProtocolLabel(LabelPrefixText + ClientApplicationTrafficText);

        _serverApplicationTrafficLabel = new ProtocolLabel(LabelPrefixText + ServerApplicationTrafficText);

        _trafficUpdateLabel = new ProtocolLabel(LabelPrefixText + TrafficUpdateText);

        _derivedLabel = new ProtocolLabel(LabelPrefixText + DerivedText);

        _keyLabel = new ProtocolLabel(LabelPrefixText + KeyText);

        _ivLabel = new ProtocolLabel(LabelPrefixText + IvText);
        // This label uses the same prefix-plus-text rule as the others; the order of these
        // assignments does not matter, because each depends only on constants.
        _finishedLabel = new ProtocolLabel(LabelPrefixText + FinishedText);

        _resumptionBinderLabel = new ProtocolLabel(LabelPrefixText + ResumptionBinderText);

        _resumptionMasterLabel = new ProtocolLabel(LabelPrefixText + ResumptionMasterText);

        _resumptionLabel = new ProtocolLabel(LabelPrefixText + ResumptionText);
    }
}
