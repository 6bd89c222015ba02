/*
 * Defines tiered SSH algorithm suites for encryption, host keys, key exchange and MACs, each held
 * in an AlgorithmSet. In every set the intermediate tier lists the modern macro and the all tier
 * lists the intermediate macro, so expanding a macro pulls in each lower tier ahead of the tier's
 * own additions. The static constructor builds each set in its own block, reusing the local name
 * categories.
 */
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer
{
    internal static class AlgorithmSuites
    {
        /// <summary>
        /// The suite that includes only algorithms considered safe by today's standards.
        /// </summary>
        public const string ModernMacro = "__MODERN";

        /// <summary>
        /// The suite that includes recommended intermediate security algorithms.
        /// </summary>
        public const string IntermediateMacro = "__INTERMEDIATE";

        /// <summary>
        /// The suite that includes every algorithm supported by Pritemex.
        /// </summary>
        public const string AllMacro = "__ALL";

        /// <summary>
        /// Filled once by the static constructor before the class is first used.
        /// </summary>
        public static AlgorithmSet Encryption;
        public static AlgorithmSet HostKey;
        public static AlgorithmSet Kex;

        public static AlgorithmSet Mac;

        /// <summary>
        /// Each block fills a fresh dictionary, so no set shares its category map with another.
        /// </summary>
        static AlgorithmSuites()
        {
            {
                var categories = new System.Collections.Generic.Dictionary<string, string[]>();

                // Modern entries are all plain algorithm names, so this tier expands to exactly
                // this list.
                categories.Add(ModernMacro, new[]
                {
                    "aes256-gcm@openssh.com", "aes128-gcm@openssh.com", "aes256-ctr", "aes256-cbc", "aes192-ctr",
                    "aes192-cbc", "aes128-ctr", "aes128-cbc", "chacha20-poly1305@openssh.com", "twofish256-ctr", "twofish192-ctr", "twofish128-ctr"
                });
                // Expanding IntermediateMacro yields the 12 modern names followed by these 6, 18
                // in all.
                categories.Add(IntermediateMacro, new[] { ModernMacro, "twofish256-cbc", "twofish192-cbc", "twofish128-cbc", "twofish-cbc", "3des-ctr", "3des-cbc" });
                // Expanding AllMacro gives 12 + 6 + 5 = 23 distinct encryption names.
                categories.Add(AllMacro, new[] { IntermediateMacro, "arcfour256", "arcfour128", "arcfour", "blowfish-ctr", "blowfish-cbc" });

                Encryption = new AlgorithmSet(categories);
            }

            {
                var categories = new System.Collections.Generic.Dictionary<string, string[]>();

                categories.Add(ModernMacro, new[]
                {
                    "ssh-ed25519",
                    "ecdsa-sha2-nistp521", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp256",
                    "rsa-sha2-512", "ssh-rsa-sha256@ssh.com", "rsa-sha2-256"
                });

                categories.Add(IntermediateMacro, new[] { ModernMacro, "ssh-dss", "ssh-rsa", "x509v3-sign-rsa", "x509v3-sign-dss" });

                // The all tier adds nothing, so AllMacro and IntermediateMacro expand to the same
                // 11 host key names.
                categories.Add(AllMacro, new[] { IntermediateMacro });

                HostKey = new AlgorithmSet(categories);
            }

            {
                var categories = new System.Collections.Generic.Dictionary<string, string[]>();

                categories.Add(ModernMacro, new[]
                {
                    "curve25519-sha256", "curve25519-sha256@libssh.org",
                    "ecdh-sha2-nistp521", "ecdh-sha2-nistp384", "ecdh-sha2-nistp256",
                    "diffie-hellman-group16-sha512", "diffie-hellman-group15-sha512",
                    "diffie-hellman-group-exchange-sha256"
                });
                categories.Add(IntermediateMacro, new[] { ModernMacro, "diffie-hellman-group14-sha256", "diffie-hellman-group14-sha1", "diffie-hellman-group-exchange-sha1" });
                // Key exchange tiers expand to 8, 11 and 12 names.
                categories.Add(AllMacro, new[] { IntermediateMacro, "diffie-hellman-group1-sha1" });

                Kex = new AlgorithmSet(categories);
            }

            {
                var categories = new System.Collections.Generic.Dictionary<string, string[]>();

                categories.Add(ModernMacro, new[] { "hmac-sha2-512-etm@openssh.com", "hmac-sha2-256-etm@openssh.com", "hmac-sha2-512", "hmac-sha2-256" });
                categories.Add(IntermediateMacro, new[] { ModernMacro, "hmac-sha1", "hmac-sha1-96" });
                // MAC tiers expand to 4, 6 and 8 names.
                categories.Add(AllMacro, new[] { IntermediateMacro, "hmac-md5", "hmac-md5-96" });

                Mac = new AlgorithmSet(categories);
            }
        }
    }
}
