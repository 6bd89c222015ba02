/*
 * Creates, loads and saves SSH private host keys through static helpers that share no state.
 * GetDefaultHostKeys registers plugins and generates a fixed ECDSA P-256, Ed25519 and RSA 2048 set
 * on each call. SaveDefaultHostKeys passes that set to SaveKeysToDirectory, which writes each key
 * in OpenSSH format to a file named from its algorithm and size. CreateKey checks a lowercase type
 * name and a bit size, and turns a size of 0 into a default for that algorithm.
 * LoadKeysFromLocations resolves each location and feeds it into one loader, then returns
 * everything that loader collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rebex.Net;
using Rebex.SftpServer;
using Rebex.SftpServer.KeyManagement;
using Serilog;

public class HostKeys
{
    public static void SaveDefaultHostKeys(string dirName, bool ignoreExisting)
    {
        var keys = GetDefaultHostKeys();

        SaveKeysToDirectory(keys, dirName, ignoreExisting);
    }

    public static ICollection<SshPrivateKeyWithLocation> LoadKeysFromLocations(string[] keyLocations)
    {
        // A null array throws, but an empty array is allowed and returns the loader's collection
        // without loading any location.
        if (keyLocations == null) throw new ArgumentNullException(nameof(keyLocations));

        // One loader is shared by every location, so the keys from all of them build up in the
        // single LoadedKeys collection returned below.
        var loader = new KeyDirectoryLoader(Array.Empty<string>());

        foreach (var keyLocation in keyLocations.Select(ConfigPaths.ResolveInAppDirectory))
        {
            Log.Debug("Importing key(s) from {KeyStorageLocation:l}", keyLocation);

            loader.LoadKeys(keyLocation);
        }

        return loader.LoadedKeys;
    }

    public static void SaveKeysToDirectory(ICollection<SshPrivateKey> keys, string dirName, bool ignoreExisting)
    {
        if (dirName == null)
        {
            throw new ArgumentNullException(nameof(dirName));
        }

        // This runs after the null check, so null gives ArgumentNullException while empty or
        // whitespace-only names give ArgumentException.
        if (string.IsNullOrWhiteSpace(dirName))
        {
            throw new ArgumentException();
        }

        // If the directory already exists, this call does nothing and the method goes on.
        Directory.CreateDirectory(dirName);

        var fileName = "";
        var filePath = "";
        var exists = false;

        foreach (var key in keys)
        {
            // The name comes from the enum names, lowercased: for example an RSA key of 2048 bits
            // goes to "key_rsa_2048". Two keys with the same algorithm and size map to the same
            // file, so the second one is skipped or causes a throw.
            fileName = $"key_{key.KeyAlgorithm}_{key.KeySize}".ToLowerInvariant();
            filePath = Path.GetFullPath(Path.Combine(dirName, fileName));
            exists = File.Exists(filePath);

            // An existing file is never overwritten. When ignoreExisting is false the method
            // throws, and any keys already written earlier in this loop stay on disk.
            if (exists)
            {
                if (ignoreExisting)
                {
                    Log.Warning("File {Path:l} already exists - skipping", filePath);
                    continue;
                }
                else
                {
                    throw ExceptionTracker.LogErrorFormat(new Exception("File already exists"), "File {Path:l} already exists.", filePath);
                }
            }

            try
            {
                key.Save(filePath, null, KeyFormat.OpenSsh);
                Log.Information("New SSH key saved to {Path:l}", Path.GetFullPath(filePath));
            }
            catch (Exception ex)
            {
                // The failure is logged and the original exception rethrown, so keys later in the
                // collection are not written.
                ExceptionTracker.LogErrorFormat(ex, "Key {KeyFile} cannot be saved: {ErrorMessage}.", filePath, ex.Message);
                throw;
            }

        }
    }

    /// <summary>
    /// Type names match case-sensitively, so "RSA" falls to the default branch and throws
    /// NotSupportedException.
    /// </summary>
    public static SshPrivateKey CreateKey(string keyType, int keySize)
    {
        int sizeIn;

        switch (keyType)
        {
            case "rsa":
                sizeIn = keySize;

                // For RSA, 0 becomes 4096. 512 and 1024 are allowed with a warning, and any other
                // value of 1024 or below, negatives included, is rejected.
                if (sizeIn <= 1024)
                {
                    if (sizeIn == 0)
                    {
                        keySize = 4096;
                    }
                    else
                    {
                        switch (sizeIn)
                        {
                            case 512: case 1024:
                                Log.Warning("Key size lower than 2048 is unsecure - consider using higher key size, such as 4096.");
                                break;
                            default:
                                throw ExceptionTracker.LogError(new NotSupportedException
                                    ("Invalid key size - supported and recommended sizes are 2048, 4096, 8192 bits."));
                        }
                    }
                }
                else
                {
                    // Above 1024, only the listed sizes pass. For example, 3072 reaches the
                    // default branch and throws, and 16384 is accepted with a warning about how
                    // long generation takes.
                    switch (sizeIn)
                    {
                        case 2048: case 4096: case 8192:
                            break;
                        case 16384:
                            Log.Warning("Generating key with key size higher than usual - can take up to several minutes.");
                            break;
                        default:
                            throw ExceptionTracker.LogError(new NotSupportedException
                                ("Invalid key size - supported and recommended sizes are 2048, 4096, 8192 bits."));
                    }
                }

                return SshPrivateKey.Generate(SshHostKeyAlgorithm.RSA, keySize);

            case "dsa":
                sizeIn = keySize;

                // For DSA, 0 becomes 1024 and only 512 or 1024 are otherwise accepted.
                switch (sizeIn)
                {
                    case 0:
                        keySize = 1024;
                        break;
                    case 512:
                    case 1024:
                        break;
                    default:
                        throw ExceptionTracker.LogError(new NotSupportedException
                            ("Invalid key size for DSA - supported sizes are 512 and 1024 bits."));

                }

                return SshPrivateKey.Generate(SshHostKeyAlgorithm.DSS, keySize);

            case "ecdsa":
                sizeIn = keySize;

                // For ECDSA, the size picks the NIST curve rather than being passed on, and 0
                // selects P-521.
                switch (sizeIn)
                {
                    case 256:
                        return SshPrivateKey.Generate(SshHostKeyAlgorithm.ECDsaNistP256);
                    case 384:
                        return SshPrivateKey.Generate(SshHostKeyAlgorithm.ECDsaNistP384);
                    case 0:
                    case 521:
                        return SshPrivateKey.Generate(SshHostKeyAlgorithm.ECDsaNistP521);
                    default:
                        throw ExceptionTracker.LogError(new NotSupportedException
                            ("ECDSA keys only accept the following key sizes: 256, 384 and 521."));
                }

            case "ed25519":
                // Ed25519 has a fixed size, so the argument only decides whether to warn: it warns
                // when the argument is nonzero and differs from the generated key's size.
                var key = SshPrivateKey.Generate(SshHostKeyAlgorithm.ED25519);

                if (keySize != 0 && keySize != key.KeySize)
                {
                    Log.Warning("The key size argument is ignored. Key size is set to {KeySize} bits.", key.KeySize);
                }

                return key;

            default:
                throw ExceptionTracker.LogError(new NotSupportedException($"Key type {keyType} is not supported."));
        }
    }

    /// <summary>
    /// Fresh keys are generated on each call, so two calls return different key material.
    /// </summary>
    public static SshPrivateKey[] GetDefaultHostKeys()
    {
        SshPrivateKey[] keys = null;

        // ensure that Rebex plugins are registered
        PluginRegistration.RegisterPlugins();

        // set up key generation parameters
        keys = new[]
        {
            // ECDSA 256 key
            SshPrivateKey.Generate(SshHostKeyAlgorithm.ECDsaNistP256),

            // Ed25519
            SshPrivateKey.Generate(SshHostKeyAlgorithm.ED25519),

            // RSA
            SshPrivateKey.Generate(SshHostKeyAlgorithm.RSA, 2048),
        };

        return keys;
    }

}
