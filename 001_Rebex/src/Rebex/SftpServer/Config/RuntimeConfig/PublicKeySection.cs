/*
 * Captures an SSH public key as plain serializable fields: algorithm name, comment, size, base64
 * key bytes and a SHA-256 fingerprint. Loading tries the raw key format first, then a
 * PublicKeyInfo structure, and finally ASCII authorized_keys text, returning one section per key
 * found. Load and LoadFromFile turn an empty result into a CryptographicException.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using LiteDB;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
    public class PublicKeySection
    {
        public PublicKeySection()
        {
        }

        public PublicKeySection(SshPublicKey pubKey)
        {
            Algorithm = pubKey.KeyAlgorithm.ToString();
            Comment = pubKey.Comment;
            Size = pubKey.KeySize;
            Key = Convert.ToBase64String(pubKey.GetPublicKey());
            Fingerprint = pubKey.Fingerprint.ToArray(SignatureHashAlgorithm.SHA256);
        }

        public static PublicKeySection[] Load(byte[] key)
        {
            var result = TryLoad(key);
            if (result.Length == 0) throw new CryptographicException("Unable to load SSH public key. Supported formats are SSH2, PKCS#8 and authorized_keys");
            return result;
        }

        public static PublicKeySection[] LoadFromFile(string filePath)
        {
            var result = TryLoad(File.ReadAllBytes(filePath));
            if (result.Length == 0) throw new CryptographicException("Unable to load SSH public key from '" + filePath + "'. Supported formats are SSH2, PKCS#8 and authorized_keys");
            return result;
        }

        /// <summary>
        /// Each of the first two attempts catches only CryptographicException, so any other
        /// exception escapes; the text fallback may return several keys or none.
        /// </summary>
        private static PublicKeySection[] TryLoad(byte[] key)
        {
            try
            {
                return new[] {new PublicKeySection(new SshPublicKey(key))};
            }
            catch (CryptographicException)
            {
            }

            try
            {
                var pk = new PublicKeyInfo();
                using (var ms = new MemoryStream(key))
                {
                    pk.Load(ms);
                }

                return new[] {new PublicKeySection(new SshPublicKey(pk))};
            }
            catch (CryptographicException)
            {
            }

            var authorizedKeys = Encoding.ASCII.GetString(key);

            return FromAuthorizedKeys(authorizedKeys).Select(k => new PublicKeySection(k)).ToArray();
        }

        private static SshPublicKey[] FromAuthorizedKeys(string s)
        {
            // Multiline makes the anchors apply per line, and \r? accepts CRLF endings. Group 2 is
            // an optional options prefix that cannot start with '#', group 4 is the base64 key
            // body and group 6 the trailing comment.
            var regex = new Regex(@"^\s*(([^#].*) +)?(ecdsa-sha2-nistp256|ecdsa-sha2-nistp384|ecdsa-sha2-nistp521|ssh-ed25519|ssh-dss|ssh-rsa) +([a-zA-Z0-9+\/=]+)( +(.*))?\r?$",
                RegexOptions.Multiline);

            // Identical key bodies are kept once; a body that is not valid base64 makes
            // Convert.FromBase64String throw.
            var keys = regex.Matches(s).Cast<Match>()
                .Select(m => m.Groups[4].Value)
                .Distinct()
                .Select(Convert.FromBase64String)
                .Select(data => new SshPublicKey(data))
                .ToArray();

            return keys;
        }

        /// <summary>
        /// Rebuilt from Key on every access, and null while Key is unset.
        /// </summary>
        [BsonIgnore]
        [JsonIgnore]
        public SshPublicKey PublicKey => Key == null ? null : new SshPublicKey(Convert.FromBase64String(Key));

        [BsonIgnore]
        [JsonPropertyName("fingerprint")]
        public string FingerprintString
        {
            // Lower-case hex bytes joined by colons, e.g. {0xAB, 0x01} becomes "ab:01"; the setter
            // splits on colons and parses each part as hex, leaving null as null.
            get => Fingerprint == null
                ? null
                : BitConverter.ToString(Fingerprint).Replace('-', ':').ToLowerInvariant();

            set => Fingerprint = value?.Split(':').Select(s => byte.Parse(s, System.Globalization.NumberStyles.HexNumber)).ToArray();
        }

        [BsonField]
        [JsonIgnore]
        public byte[] Fingerprint { get; set; }

        [JsonPropertyName("serializedKey")]
        public string Key { get; set; }

        public string Algorithm { get; set; }
        public string Comment { get; set; }
        public int Size { get; set; }
    }
}
