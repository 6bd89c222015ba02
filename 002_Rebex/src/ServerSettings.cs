/*
 * Holds a server's configuration: plain flags and strings, two validated encodings, an algorithm
 * provider and a Diffie-Hellman key cache. The constructor fills in defaults and seeds the key
 * cache with built-in group parameters whose size the cache accepts. Only replacing the algorithm
 * provider or the key cache calls the owning server's ApplySettingsToSessions. The other setters
 * just store a value.
 */
using System;
using System.Text;
using Rebex.Security.Cryptography;

internal class ServerSettings : SshOptions, IPropertyBag {
    private readonly Server2 server;

    private AlgorithmProvider algorithms;
    private DiffieHellmanKeyCache keyCache;

    private Encoding textEncoding;
    private Encoding pathEncoding;
    private bool enabled;
    private string serverName;
    private string greeting;
    private bool allowAnonymous;
    private string loginBanner;
    private string subsystemName;
    private string hostKeyAlgorithm;
    private string keyExchange;
    private bool requirePassword;
    private bool allowPasswordAuth;
    private bool allowPublicKeyAuth;
    private bool compressionEnabled;

    internal ServerSettings(Server2 server) {
        this.server = server;
        // The fields are assigned directly rather than through Limits and Security, so
        // construction does not call ApplySettingsToSessions.
        this.algorithms = new AlgorithmProvider();
        this.keyCache = new DiffieHellmanKeyCache();

        // Enabled and RequirePassword start true. The other bool flags keep their default of
        // false, and the string settings stay null until set.
        this.Enabled = true;

        // Setup default charsets
        this.TextEncoding = (IsSupportedEncoding(TextEncodings.bwp) ? TextEncodings.bwp : Encoding.UTF8);
        // Both defaults go through the validating setters, so an encoding that fails
        // IsSupportedEncoding throws here.
        this.PathEncoding = Encoding.UTF8;
        this.RequirePassword = true;

        // Add default diffie hellman parameters
        byte[][] groups = ylq.wrk;
        // The cache supplies the inclusive bit-size range that its groups must fall within.
        int minSize, maxSize;
        this.keyCache.GetKeySizeRange(out minSize, out maxSize);

        // The table is read as consecutive P, G pairs, so it needs an even number of entries. Only
        // the length of P is checked. For example, a 256-byte P counts as 2048 bits and is added
        // only when minSize <= 2048 <= maxSize.
        for (int index = 0; index < groups.Length; index += 2) {
            var bits = groups[index].Length * 8;
            if (bits < minSize || bits > maxSize) {
                continue;
            }

            var parameters = new DiffieHellmanParameters { P = groups[index] };
            parameters.G = groups[index + 1];

            this.keyCache.AddToCache(parameters, bits);
        }
    }

    public bool Enabled {
        get => enabled;
        set => enabled = value;
    }

    public string ServerName {
        get => serverName;
        set => serverName = value;
    }

    public string Greeting {
        get => greeting;
        set => greeting = value;
    }

    public bool AllowAnonymous {
        get => allowAnonymous;
        set => allowAnonymous = value;
    }

    public string LoginBanner {
        get => loginBanner;
        set => loginBanner = value;
    }

    public string SubsystemName {
        get => subsystemName;
        set => subsystemName = value;
    }

    public string HostKeyAlgorithm {
        get => hostKeyAlgorithm;
        set => hostKeyAlgorithm = value;
    }

    public string KeyExchange {
        get => keyExchange;
        set => keyExchange = value;
    }

    public bool RequirePassword {
        get => requirePassword;
        set => requirePassword = value;
    }

    public bool AllowPasswordAuth {
        get => allowPasswordAuth;
        set => allowPasswordAuth = value;
    }

    public bool AllowPublicKeyAuth {
        get => allowPublicKeyAuth;
        set => allowPublicKeyAuth = value;
    }

    public bool CompressionEnabled {
        get => compressionEnabled;
        set => compressionEnabled = value;
    }

    /// <summary>
    /// Rejects null and any encoding that fails IsSupportedEncoding. The previous value is left in
    /// place when the setter throws.
    /// </summary>
    public Encoding TextEncoding {
        get => textEncoding;
        set {
            if (value == null) {
                throw new ArgumentNullException(nameof(value));
            }

            if (!IsSupportedEncoding(value)) {
                throw new NotSupportedException($"Specified charset is not supported.");
            }

            textEncoding = value;
        }
    }

    /// <summary>
    /// An encoding is accepted when either of the two TextEncodings checks accepts it.
    /// </summary>
    private static bool IsSupportedEncoding(Encoding encoding) => TextEncodings.gbf(encoding) || TextEncodings.gbe(encoding);

    public Encoding PathEncoding {
        get => pathEncoding;
        set {
            if (value == null) {
                throw new ArgumentNullException(nameof(value));
            }

            if (!IsSupportedEncoding(value)) {
                throw new NotSupportedException($"Specified charset is not supported.");
            }

            pathEncoding = value;
        }
    }

    /// <summary>
    /// Changing properties on the returned object does not notify the server. Only assigning a new
    /// provider calls ApplySettingsToSessions, and only after the null check passes.
    /// </summary>
    public AlgorithmProvider Limits {
        get => algorithms;
        set {
            if (value == null) {
                throw new ArgumentNullException(nameof(value));
            }

            this.algorithms = value;
            this.server.ApplySettingsToSessions();
        }
    }

    /// <summary>
    /// As with Limits, only assigning a new key cache calls ApplySettingsToSessions.
    /// </summary>
    public DiffieHellmanKeyCache Security {
        get => keyCache;
        set {
            if (value == null) {
                throw new ArgumentNullException(nameof(value));
            }

            keyCache = value;
            this.server.ApplySettingsToSessions();
        }
    }
}
