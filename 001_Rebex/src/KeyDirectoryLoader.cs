/*
 * Collects SSH private keys from directories or single key files into LoadedKeys and logs each
 * outcome. Every path given to a constructor passes through LoadKeys, which can also be called
 * later to add more. Each file is read by SshPrivateKeyWithLocation.FromFile. In a directory, a
 * key whose public key bytes match one already loaded is reported and not added. Messages go
 * through protected virtual methods that a subclass can override.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Rebex.Net;
using Rebex.Security.Certificates;
using Serilog;
using Rebex.SftpServer.KeyManagement;

internal class KeyDirectoryLoader
{
    public KeyDirectoryLoader(params string[] directories)
    {
        foreach (var directory in directories)
        {
            LoadKeys(directory);
        }
    }

    /// <summary>
    /// Logger is set before any loading, so the messages raised while loading go to this logger and
    /// not to the default one.
    /// </summary>
    public KeyDirectoryLoader(ILogger logger, params string[] directories)
    {
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));

        foreach (var directory in directories)
        {
            LoadKeys(directory);
        }
    }

    /// <summary>
    /// Defaults to the global Serilog logger, which the constructor without a logger keeps.
    /// </summary>
    public ILogger Logger { get; set; } = Serilog.Log.Logger;

    public ICollection<SshPrivateKeyWithLocation> LoadedKeys { get; } = new List<SshPrivateKeyWithLocation>();

    public void LoadKeys(string directory)
    {
        // A directory path loads each file directly inside it, not in subdirectories. A path to a
        // single file loads just that file, and a path that is neither adds nothing.
        if (Directory.Exists(directory))
        {
            var files = Directory.GetFiles(directory);

            if (files.Length == 0)
            {
                LogEmptyDirectory(directory);
            }

            foreach (var file in files)
            {
                // Passing false logs a file that is not a key as a warning, since a directory may
                // hold other files.
                SshPrivateKeyWithLocation key = TryLoadSshPrivateKeyFromFile(file, false);

                if (key != null)
                {
                    // A non-null result is the already loaded key with the same public key, so the
                    // new key is reported and skipped.
                    var result = TryAddKey(key);

                    if (result != null)
                    {
                        HandleDuplicateKey(key, result);
                    }
                    else
                    {
                        LoadedKeys.Add(key);
                        LogKeyAdded(key);
                    }
                }
            }
        }
        else if (File.Exists(directory))
        {
            // Passing true logs a file that fails to load as an error rather than a warning.
            var key = TryLoadSshPrivateKeyFromFile(directory, true);

            if (key != null)
            {
                LoadedKeys.Add(key);
                LogKeyAdded(key);
            }
        }
    }

    private SshPrivateKeyWithLocation TryLoadSshPrivateKeyFromFile(string fileName, bool expectKey)
    {
        SshPrivateKeyWithLocation key;

        try
        {
            // Any exception from reading or parsing the file is caught below and becomes a null
            // result, so one bad file does not stop the directory loop.
            key = SshPrivateKeyWithLocation.FromFile(fileName);
        }
        catch (CryptographicException ex)
        {
            key = null;
            LogKeyFileError(fileName, ex, expectKey);
        }
        catch (Exception ex)
        {
            key = null;
            LogKeyFileError(fileName, ex, expectKey);
        }

        return key;
    }

    private SshPrivateKeyWithLocation TryAddKey(SshPrivateKeyWithLocation privateKey)
    {
        // Compares the byte contents of the public keys, so the same key found in two files, or
        // the same file loaded twice, is matched. Returns null when nothing matches.
        var existingKey = LoadedKeys.FirstOrDefault(k => k.PublicKey.SequenceEqual(privateKey.PublicKey));
        return existingKey;
    }

    #region Logging
#pragma warning disable SA1204 // Static elements must appear before instance elements - it makes sense to leave the logging code at the end of the file

    protected virtual void HandleDuplicateKey(SshPrivateKeyWithLocation privateKey, SshPrivateKeyWithLocation existingKey)
    {
        if (privateKey.Location == existingKey.Location)
        {
            Logger.Warning(@"Key {Key} at {KeyLocation:l} was not added because the key was already added.", privateKey, privateKey.Location);
        }
        else
        {
            Logger.Warning(@"Key {Key} at {KeyLocation:l} was not added because the collection already contains the same key {existingKey.Location}.", privateKey, privateKey.Location);
        }
    }

    protected virtual void LogKeyAdded(SshPrivateKeyWithLocation privateKey)
    {
        Logger.Debug(@"Key {Key} at {KeyLocation:l} was added.", privateKey, privateKey.Location);
    }

    protected virtual void LogEmptyDirectory(string directory)
    {
        Logger.Error(@"Directory {Path:l} does not contain any key files.", directory);
    }

    protected virtual void LogKeyFileError(string fileName, Exception ex, bool expectKey)
    {
        if (expectKey)
        {
            Logger.Error(@"File {Path:l} is not a supported key file: {ErrorMessage}", fileName, ex.Message);
        }
        else
        {
            Logger.Warning(@"File {Path:l} is not a supported key file: {ErrorMessage}", fileName, ex.Message);
        }
    }
#pragma warning restore
    #endregion
}
