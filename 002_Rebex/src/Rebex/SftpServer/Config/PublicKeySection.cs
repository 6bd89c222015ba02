/*
 * Holds one SSH public key in a form that can be stored with LiteDB and sent as JSON: the key as
 * Base64 text, its comment, size, algorithm name and SHA-256 fingerprint. Load and LoadFromFile
 * pass raw bytes to TryLoad. TryLoad tries three formats in a fixed order and returns every key it
 * finds. An empty result becomes a CryptographicException. PublicKey rebuilds a live SshPublicKey
 * from the stored Base64 text.
 */
using LiteDB;
using Rebex.Net;
using Rebex.Security.Cryptography.Pkcs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Rebex.SftpServer.Config
{
    public class PublicKeySection
    {

        private string _algorithm;
        private string _comment;
        private byte[] _fingerprint;
        private string _key;
        private int _size;

        public PublicKeySection()
        {

        }

        /// <summary>
        /// Copies everything from the parsed key up front, so the stored section no longer needs
        /// the original key object; the fingerprint is kept as raw SHA-256 bytes.
        /// </summary>
        public PublicKeySection(SshPublicKey pubKey)
        {
            Key = Convert.ToBase64String(pubKey.GetPublicKey());
            Comment = pubKey.Comment;
            Size = pubKey.KeySize;
            Fingerprint = pubKey.Fingerprint.ToArray(Security.Certificates.SignatureHashAlgorithm.SHA256);
            SshHostKeyAlgorithm algo = pubKey.KeyAlgorithm;
            Algorithm = algo.ToString();
        }

        public string Algorithm { get => _algorithm; set => _algorithm = value; }
        public string Comment { get => _comment; set => _comment = value; }

        /// <summary>
        /// Only the text form goes to JSON, and only the byte form goes to BSON. Bytes {0xAB, 0x01}
        /// read as "ab:01"; the setter splits on ':' and parses each piece as hex to get the bytes
        /// back.
        /// </summary>
        [BsonIgnore]
        [JsonPropertyName("fingerprint")]
        public string FingerprintString { get => Fingerprint == null ? null : BitConverter.ToString(Fingerprint).Replace('-', ':').ToLowerInvariant(); set => Fingerprint = value == null ? null : value.Split(':').Select(s => byte.Parse(s, System.Globalization.NumberStyles.HexNumber)).ToArray(); }

        [BsonField]
        [JsonIgnore]
        public byte[] Fingerprint { get => _fingerprint; set => _fingerprint = value; }

        [JsonPropertyName("serializedKey")]
        public string Key { get => _key; set => _key = value; }

        public int Size { get => _size; set => _size = value; }

        /// <summary>
        /// Attempts to automatically parse <see cref="PublicKeySection"/> from <paramref name="key"/>.
        /// </summary>
        /// <param name="key"><see cref="PublicKeySection"/> in <see cref="Encoding.ASCII"/> formatted bytes.</param>
        /// <returns>Result of the parse.</returns>
        /// <exception cref="CryptographicException">Failed to parse <paramref name="key"/>.</exception>
        public static PublicKeySection[] Load(byte[] key)
        {
            PublicKeySection[] parsed = TryLoad(key);
            // TryLoad signals failure with an empty array rather than an exception, so an empty
            // array is turned into the exception here.
            return parsed.Length > 0 ? parsed : throw new CryptographicException("Unable to load SSH public key. Supported formats are SSH2, PKCS#8 and authorized_keys");
        }

        /// <summary>
        /// Automatically parses <see cref="PublicKeySection"/> from <paramref name="filePath"/>.
        /// </summary>
        /// <param name="filePath">Path to file containing public key bytes.</param>
        /// <returns>Result of the parse.</returns>
        /// <exception cref="CryptographicException">Failed to parse <paramref name="filePath"/>.</exception>
        public static PublicKeySection[] LoadFromFile(string filePath)
        {
            PublicKeySection[] parsed = TryLoad(File.ReadAllBytes(filePath));
            return parsed.Length > 0 ? parsed : throw new CryptographicException($"Unable to load SSH public key from '{filePath}'. Supported formats are SSH2, PKCS#8 and authorized_keys");
        }

        /// <summary>
        /// Attempts to load <paramref name="key"/> in any known format.
        /// </summary>
        /// <param name="key">Key in bytes.</param>
        /// <returns>Result of the parse.</returns>
        private static PublicKeySection[] TryLoad(byte[] key)
        {
            // SSH2 blob first, then PKCS#8 public key info, then authorized_keys text. Only a
            // CryptographicException moves on to the next format; any other exception propagates.
            try
            {
                return new[] { new PublicKeySection(new SshPublicKey(key)) };
            }
            catch (CryptographicException)
            {
                // key is not in ssh2 format, try again in pkcs#8
            }

            try
            {
                var publicKeyInfo = new PublicKeyInfo();
                using (var ms = new MemoryStream(key))
                {
                    publicKeyInfo.Load(ms);
                }
                
                return new[] { new PublicKeySection(new SshPublicKey(publicKeyInfo)) };
            }
            catch (CryptographicException)
            {
                // key is not in pkcs#8 format, maybe authorized_keys?
            }
            
            // The authorized_keys path never throws for "no match": text with no key lines yields
            // an empty array.
            string parsedKey = Encoding.ASCII.GetString(key);
            SshPublicKey[] keys = FromAuthorizedKeys(parsedKey);
            return keys.Select(k => new PublicKeySection(k)).ToArray();
        }

        private static SshPublicKey[] FromAuthorizedKeys(string s)
        {
            // Multiline makes each line match on its own, and \r? accepts CRLF endings. The
            // optional prefix before the algorithm name cannot start with '#', so commented-out
            // lines do not match. Group 4 is the Base64 key.
            const string pattern = "^\\s*(([^#].*) +)?(ecdsa-sha2-nistp256|ecdsa-sha2-nistp384|ecdsa-sha2-nistp521|ssh-ed25519|ssh-dss|ssh-rsa) +([a-zA-Z0-9+\\/=]+)( +(.*))?\\r?$";
            var r = new Regex(pattern, RegexOptions.Multiline);
            IEnumerable<Match> matches = r.Matches(s).Cast<Match>();
            // Distinct works on the Base64 text, so a key listed twice yields one entry; the
            // line's options and trailing comment are dropped.
            IEnumerable<string> data = matches.Select(m => m.Groups[4].Value).Distinct();
            return data.Select(Convert.FromBase64String).Select(bytes => new SshPublicKey(bytes)).ToArray();
        }

        /// <summary>
        /// Decodes Key on every read and returns null when Key is null.
        /// </summary>
        [BsonIgnore]
        [JsonIgnore]
        public SshPublicKey PublicKey { get => Key == null ? null : new SshPublicKey(Convert.FromBase64String(Key)); }
    }
}
