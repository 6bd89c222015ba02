/*
 * Central constants for the key schedule: error message texts, two 8-byte downgrade markers, the
 * HelloRetryRequest hash, and the short label strings with a prebuilt HkdfLabel for each. Each
 * HkdfLabel is built from a literal made of Tls13Prefix followed by the matching short label. The
 * properties only return these shared static instances.
 */
using System.Text;

internal static class Tls13Labels
{
    public const string UninitializedExtensionMessage = "Invalid (uninitialized) extension.";
    public const string HandshakeSpanErrorMessage = "Handshake messages MUST NOT span key changes.";
    /// <summary>
    /// The two markers are identical except for the final byte, which is 1 here and 0 in
    /// Tls11DowngradeMarker.
    /// </summary>
    public static readonly byte[] Tls12DowngradeMarker = new byte[] { 68, 79, 87, 78, 71, 82, 68, 1 };
    public static readonly byte[] Tls11DowngradeMarker = new byte[] { 68, 79, 87, 78, 71, 82, 68, 0 };
    public const string HelloRetryRequestLabel = "HelloRetryRequest";
    /// <summary>
    /// Computed once when the class is initialized, as SHA-256 over the ASCII bytes of
    /// HelloRetryRequestLabel. Changing that label changes this value.
    /// </summary>
    public static readonly byte[] HelloRetryRequestHash = HashProvider.ComputeHash(Rebex.Security.Cryptography.HashingAlgorithmId.SHA256, Encoding.ASCII.GetBytes(HelloRetryRequestLabel));
    /// <summary>
    /// Every HkdfLabel literal below starts with this prefix; for example, ClientEarlyTrafficLabel
    /// gives "tls13 c e traffic".
    /// </summary>
    public const string Tls13Prefix = "tls13 ";
    public const string ClientEarlyTrafficLabel = "c e traffic";
    public const string ClientHandshakeTrafficLabel = "c hs traffic";
    public const string ServerHandshakeTrafficLabel = "s hs traffic";
    public const string ClientApplicationTrafficLabel = "c ap traffic";
    public const string ServerApplicationTrafficLabel = "s ap traffic";
    public const string TrafficUpdateLabel = "traffic upd";
    public const string DerivedLabel = "derived";
    public const string KeyLabel = "key";
    public const string IvLabel = "iv";
    public const string FinishedLabel = "finished";
    public const string ResumptionBinderLabel = "res binder";
    public const string ResumptionMasterLabel = "res master";
    public const string ResumptionLabel = "resumption";
    /// <summary>
    /// These literals repeat prefix plus label by hand instead of concatenating the constants.
    /// Editing a short label above therefore does not update its HkdfLabel, so the two must be kept
    /// in step.
    /// </summary>
    [Persisted]
    private static readonly HkdfLabel clientEarlyTrafficSecret = new HkdfLabel("tls13 c e traffic");
    [Persisted]
    private static readonly HkdfLabel clientHandshakeTrafficSecret = new HkdfLabel("tls13 c hs traffic");
    [Persisted]
    private static readonly HkdfLabel serverHandshakeTrafficSecret = new HkdfLabel("tls13 s hs traffic");
    [Persisted]
    private static readonly HkdfLabel clientApplicationTrafficSecret = new HkdfLabel("tls13 c ap traffic");
    [Persisted]
    private static readonly HkdfLabel serverApplicationTrafficSecret = new HkdfLabel("tls13 s ap traffic");
    [Persisted]
    private static readonly HkdfLabel trafficUpdateSecret = new HkdfLabel("tls13 traffic upd");
    [Persisted]
    private static readonly HkdfLabel derivedSecret = new HkdfLabel("tls13 derived");
    [Persisted]
    private static readonly HkdfLabel keySecret = new HkdfLabel("tls13 key");
    [Persisted]
    private static readonly HkdfLabel ivSecret = new HkdfLabel("tls13 iv");
    [Persisted]
    private static readonly HkdfLabel finishedSecret = new HkdfLabel("tls13 finished");
    [Persisted]
    private static readonly HkdfLabel resumptionBinderSecret = new HkdfLabel("tls13 res binder");
    [Persisted]
    private static readonly HkdfLabel resumptionMasterSecret = new HkdfLabel("tls13 res master");
    [Persisted]
    private static readonly HkdfLabel resumptionSecret = new HkdfLabel("tls13 resumption");

    public static HkdfLabel ClientEarlyTrafficSecret
    {
        get
        {
            return clientEarlyTrafficSecret;
        }
    }

    public static HkdfLabel ClientHandshakeTrafficSecret
    {
        get
        {
            return clientHandshakeTrafficSecret;
        }
    }

    public static HkdfLabel ServerHandshakeTrafficSecret
    {
        get
        {
            return serverHandshakeTrafficSecret;
        }
    }

    public static HkdfLabel ClientApplicationTrafficSecret
    {
        get
        {
            return clientApplicationTrafficSecret;
        }
    }

    public static HkdfLabel ServerApplicationTrafficSecret
    {
        get
        {
            return serverApplicationTrafficSecret;
        }
    }

    public static HkdfLabel TrafficUpdateSecret
    {
        get
        {
            return trafficUpdateSecret;
        }
    }

    public static HkdfLabel DerivedSecret
    {
        get
        {
            return derivedSecret;
        }
    }

    public static HkdfLabel KeySecret
    {
        get
        {
            return keySecret;
        }
    }

    public static HkdfLabel IvSecret
    {
        get
        {
            return ivSecret;
        }
    }

    public static HkdfLabel FinishedSecret
    {
        get
        {
            return finishedSecret;
        }
    }

    public static HkdfLabel ResumptionBinderSecret
    {
        get
        {
            return resumptionBinderSecret;
        }
    }

    public static HkdfLabel ResumptionMasterSecret
    {
        get
        {
            return resumptionMasterSecret;
        }
    }

    public static HkdfLabel ResumptionSecret
    {
        get
        {
            return resumptionSecret;
        }
    }
}
