using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Rebex.SftpServer.KeyManagement;
using Serilog;

/// <summary>
/// A collection of SSH private keys, where keys are acquired by their SSH public keys.
/// </summary>
/// <remarks>
/// The constructor loads the keys from the specified paths.
/// </remarks>
class KeyFileLoader
{
    /// <summary>
    /// Starts as the global Serilog logger, so keys loaded by the constructor taking only paths are
    /// logged there; the other constructor swaps it only after loading has finished.
    /// </summary>
    private ILogger _logger = Log.Logger;
    private readonly List<SshPrivateKeyWithLocation> _keys = new List<SshPrivateKeyWithLocation>();

    /// <summary>
    /// Paths are loaded in order, and a path that is neither a directory nor a file is skipped
    /// without logging.
    /// </summary>
    public KeyFileLoader( params string[] paths )
    {
        foreach( string path in paths )
            LoadKeys( path );
    }

    /// <summary>
    /// The chained constructor loads every path before this body runs, so messages from that
    /// loading go to the global logger rather than the one passed in.
    /// </summary>
    public KeyFileLoader( ILogger logger, params string[] paths )
        : this( paths )
    {
        if( logger is null ) throw new ArgumentNullException( nameof(logger) );
        Logger = logger;
    }


    /// <summary>
    /// The logger that logs errors that could occur while loading keys.
    /// </summary>
    public ILogger Logger
    {
        get => _logger;
        set => _logger = value;
    }

    /// <summary>
    /// The underlying collection of SSH keys.
    /// </summary>
    public ICollection<SshPrivateKeyWithLocation> Keys => _keys;

    /// <summary>
    /// Loads the keys from the specified path.
    /// </summary>
    /// <param name="path">
    /// The path to a directory that contains the SSH keys, or a path to a single SSH key file.
    /// </param>
    /// <remarks>
    /// Loading of each key is logged and any errors that occur are also logged using <see cref="Logger"/>.
    /// </remarks>
    public void LoadKeys( string path )
    {
        // A directory is scanned only at its top level; each unreadable file there is logged as a
        // warning and skipped.
        if( Directory.Exists( path ) )
        {
            string[] files = Directory.GetFiles( path );
            if( files.Length == 0 )
            {
                OnEmptyDirectory( path );
            }

            foreach( string file in files )
            {
                var sshkey = TryReadKeyFile( file, false );
                if( sshkey is null ) continue;

                // Duplicates are matched by public key bytes, so the same key in two files is
                // added once, from the file found first.
                SshPrivateKeyWithLocation? existing = FindByPublicKey( sshkey );
                if( existing != null )
                {
                    OnDuplicateKey( sshkey, existing );
                    continue;
                }

                _keys.Add( sshkey );
                OnKeyAdded( sshkey );
            }
        }
        else if( File.Exists( path ) )
        {
            // A single file is never checked for duplicates, so it can add a key whose public key
            // is already in the collection.
            var sshkey = TryReadKeyFile( path, true );
            if( sshkey is null ) return;

            _keys.Add( sshkey );
            OnKeyAdded( sshkey );
        }
    }

    /// <summary>
    /// No exception escapes; throwOnError only raises the log level to Error, and the caller always
    /// gets null on failure.
    /// </summary>
    private SshPrivateKeyWithLocation? TryReadKeyFile( string path, bool throwOnError )
    {
        try
        {
            return SshPrivateKeyWithLocation.FromFile( path );
        }
        catch( CryptographicException cex )
        {
            OnLoadError( path, cex, throwOnError );
            return null;
        }
        catch( Exception ex )
        {
            OnLoadError( path, ex, throwOnError );
            return null;
        }
    }

    private SshPrivateKeyWithLocation? FindByPublicKey( SshPrivateKeyWithLocation key )
    {
        // This is a linear scan, so loading a directory of n keys makes on the order of n squared
        // comparisons.
        var existingKey = _keys.FirstOrDefault( k => k.PublicKey.SequenceEqual( key.PublicKey ) );
        return existingKey;
    }

    protected virtual void OnDuplicateKey( SshPrivateKeyWithLocation key, SshPrivateKeyWithLocation existingKey )
    {
        // Equal locations mean the same file was loaded twice, for example when a directory is
        // passed more than once.
        if( existingKey.Location == key.Location )
        {
            Logger.Warning( "Key {Key} at {KeyLocation:l} was not added because the key was already added.", key, key.Location );
        }
        else
        {
            Logger.Warning( "Key {Key} at {KeyLocation:l} was not added because the collection already contains the same key {ExistingKeyLocation:l}.", key, key.Location, existingKey.Location );
        }
    }

    protected virtual void OnKeyAdded( SshPrivateKeyWithLocation key )
    {
        Logger.Debug( "Key {Key} at {KeyLocation:l} was added.", key, key.Location );
    }

    protected virtual void OnEmptyDirectory( string path )
    {
        Logger.Error( "Directory {Path:l} does not contain any key files.", path );
    }

    protected virtual void OnLoadError( string path, Exception ex, bool throwOnError )
    {
        const string MESSAGE = "File {Path:l} is not a supported key file: {ErrorMessage}";
        // A file named directly is logged as an Error, while a bad file inside a directory is only
        // a Warning.
        if( throwOnError )
        {
            Logger.Error( MESSAGE, path, ex.Message );
        }
        else
        {

            Logger.Warning( MESSAGE, path, ex.Message );
        }
    }
}
