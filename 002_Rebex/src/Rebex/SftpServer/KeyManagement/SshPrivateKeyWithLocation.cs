using Rebex.Net;

namespace Rebex.SftpServer.KeyManagement
{
    /// <summary>
    /// Describes an SSH private key with its file path and it's public key (part of an SSH keypair).
    /// </summary>
    public class SshPrivateKeyWithLocation
    {
        /// <summary>
        /// Creates an instance with default field initialization.
        /// </summary>
        public SshPrivateKeyWithLocation()
        {
        }

        /// <summary>
        /// Creates an instance with the specified field values.
        /// </summary>
        /// <param name="key">
        /// The private key.
        /// </param>
        /// <param name="location">
        /// The file location of the private key file.
        /// </param>
        /// <param name="publicKey">
        /// The public key of the (private key, public key) pair.
        /// </param>
        public SshPrivateKeyWithLocation( SshPrivateKey key, string location, byte[]? publicKey = null )
        {
            Key = key;
            Location = location;
            // PublicKey can be left null through this constructor, and FindByPublicKey would then
            // fail on such an entry.
            PublicKey = publicKey;
        }

        /// <summary>
        /// The private key.
        /// </summary>
        public SshPrivateKey? Key { get; set; }

        /// <summary>
        /// The file location of the private key file.
        /// </summary>
        public string? Location { get; set; }

        /// <summary>
        /// The public key of the (private key, public key) pair.
        /// </summary>
        public byte[]? PublicKey { get; set; }

        /// <summary>
        /// Loads an SSH key from the specified file.
        /// </summary>
        /// <param name="fileName">
        /// The file location of the private key file.
        /// </param>
        /// <returns>
        /// An <see cref="SshPrivateKeyWithLocation"/> object describing the private key.
        /// </returns>
        public static SshPrivateKeyWithLocation FromFile( string fileName )
        {
            // A null password means only unencrypted key files load; an encrypted one throws, and
            // the loader logs and skips it.
            var key = new SshPrivateKey( fileName, null );
            var location = new SshPrivateKeyWithLocation
            {
                Key = key,
                Location = fileName,
                PublicKey = key.GetPublicKeyBlob()
            };

            return location;
        }

        /// <summary>
        /// Gets a string representation of the current object.
        /// </summary>
        /// <returns>
        /// A string representation of the current object, specifically
        /// the string representation of the private key (e.g. fingerprint, key size, algorithm).  
        /// </returns>
        /// <remarks>
        /// If the private key is null, the base string representation is returned.
        /// </remarks>
        public override string ToString() => Key != null ? Key.ToDisplayText() : base.ToString();
    }

}
