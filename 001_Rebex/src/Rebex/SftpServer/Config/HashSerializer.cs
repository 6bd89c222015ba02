/*
 * Converts password hash records between a dollar-separated string and their parts: algorithm,
 * base64 salt, base64 hash and salt order. ParseHash reads both the three-part and the four-part
 * form, while ToString always writes four parts. Parsing accepts only the algorithms in
 * SupportedHashAlgorithms.
 */
using System;
using System.Linq;
using Rebex.Security.Cryptography;

namespace Rebex.SftpServer.Config
{
    internal static class HashSerializer
    {
        public static readonly HashingAlgorithmId[] SupportedHashAlgorithms =
            {
                HashingAlgorithmId.SHA256,
                HashingAlgorithmId.SHA384,
                HashingAlgorithmId.SHA512,
            };

        public static (HashingAlgorithmId AlgorithmId, byte[] Salt, byte[] Hash, SaltOrder SaltOrder) ParseHash(string hash)
        {
            // Whitespace-only input also throws ArgumentNullException.
            if (string.IsNullOrWhiteSpace(hash))
            {
                throw new ArgumentNullException(nameof(hash));
            }

            var parts = hash.Split('$');

            switch (parts.Length)
            {
                // Three parts, as in "SHA256$<salt>$<hash>", default to salt-then-password order;
                // a fourth part is the numeric SaltOrder value.
                case 3:
                    return (GetHashingAlgorithm(parts[0]), Convert.FromBase64String(parts[1]), Convert.FromBase64String(parts[2]), SaltOrder.SaltThenPassword);
                case 4:
                    return (GetHashingAlgorithm(parts[0]), Convert.FromBase64String(parts[1]), Convert.FromBase64String(parts[2]), (SaltOrder)int.Parse(parts[3]));
                default:
                    throw new ArgumentException("Hash format is invalid.");
            }
        }

        public static string ToString(HashingAlgorithmId algorithmId, byte[] salt, byte[] hash, SaltOrder saltOrder)
        {
            // A null hash yields null before the salt is checked.
            if (hash == null)
            {
                return null;
            }

            if (salt == null)
            {
                throw new ArgumentNullException(nameof(salt));
            }

            return $"{algorithmId}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}${(int)saltOrder}";
        }

        private static HashingAlgorithmId GetHashingAlgorithm(string id)
        {
            // Matching ignores case, so "sha256" is accepted. An unknown name throws
            // ArgumentException, while a known algorithm outside the supported list throws
            // NotSupportedException.
            if (!Enum.TryParse<HashingAlgorithmId>(id, ignoreCase: true, out var hashingAlgorithm))
            {
                throw new ArgumentException($"Hashing function {id} is not supported.");
            }

            if (!SupportedHashAlgorithms.Contains(hashingAlgorithm))
            {
                throw new NotSupportedException($"Hashing function {hashingAlgorithm} is not supported.");
            }

            return hashingAlgorithm;
        }
    }
}
