/*
 * Pairs a loaded SSH private key with the path it came from and its public key bytes, which the
 * key loader compares to detect duplicates.
 */
using Rebex.Net;

namespace Rebex.SftpServer.KeyManagement
{
    public class SshPrivateKeyWithLocation
    {
        public SshPrivateKeyWithLocation()
        {
        }

        public SshPrivateKeyWithLocation(SshPrivateKey key, string location, byte[] publicKey = null)
        {
            Key = key;
            Location = location;
            PublicKey = publicKey;
        }

        public SshPrivateKey Key { get; set; }

        public string Location { get; set; }

        public byte[] PublicKey { get; set; }

        public static SshPrivateKeyWithLocation FromFile(string fileName)
        {
            // Load errors from the SshPrivateKey constructor are not caught here and reach the
            // caller.
            var key = new SshPrivateKey(fileName);

            var keyWithPath = new SshPrivateKeyWithLocation
            {
                 Key = key,
                 Location = fileName,
                 PublicKey = key.GetPublicKey()
            };

            return keyWithPath;
        }

        public override string ToString()
        {
            // Without a key this falls back to the type name; Serilog renders this text for the
            // {Key} placeholders.
            return Key == null ? base.ToString() : Key.ToDisplayString();
        }
    }
}
