using System.Collections.Generic;

namespace Rebex.SftpServer
{
    /// <summary>
    /// Fixed algorithm suites for host keys, key exchange, MAC and encryption, each exposed as an
    /// AlgorithmCatalog keyed by the three macro names below.
    /// </summary>
    internal static class AlgorithmSuites
    {
        /// <summary>
        /// Macro names are also keys in every catalog, so an entry equal to one of them is expanded
        /// instead of being treated as an algorithm name.
        /// </summary>
        public const string ModernMacro       = "__MODERN";
        public const string IntermediateMacro = "__INTERMEDIATE";
        public const string AllMacro          = "__ALL";

        /// <summary>
        /// Server's host key algorithms.
        /// Host key algorithm definition format is refering to on of the three macros (<see cref="ModernMacro"/>, <see cref="IntermediateMacro"/>, <see cref="AllMacro"/>) in a combination with multiple algorithms.
        /// <para><see cref="ModernMacro"/> contais algorithms considered as modern ones.</para>
        /// <para><see cref="IntermediateMacro"/> contains all algorithms from <see cref="ModernMacro"/> and algorithms still considered as acceptable.</para>
        /// <para><see cref="AllMacro"/> contains all <see cref="IntermediateMacro"/> ones plus roughly the weakest possible algorithms.</para>
        /// </summary>
        public static AlgorithmCatalog HostKey;

        /// <summary>
        /// Key exchange algorithms.
        /// Key exchange algorithm definition format is refering to on of the three macros (<see cref="ModernMacro"/>, <see cref="IntermediateMacro"/>, <see cref="AllMacro"/>) in a combination with multiple algorithms.
        /// <para><see cref="ModernMacro"/> contais algorithms considered as modern ones.</para>
        /// <para><see cref="IntermediateMacro"/> contains all algorithms from <see cref="ModernMacro"/> and algorithms still considered as acceptable.</para>
        /// <para><see cref="AllMacro"/> contains all <see cref="IntermediateMacro"/> ones plus roughly the weakest possible algorithms.</para>
        /// </summary>
        public static AlgorithmCatalog Kex;

        /// <summary>
        /// Message integrity codes.
        /// Message integrity code definition format is refering to on of the three macros (<see cref="ModernMacro"/>, <see cref="IntermediateMacro"/>, <see cref="AllMacro"/>) in a combination with multiple algorithms.
        /// <para><see cref="ModernMacro"/> contais algorithms considered as modern ones.</para>
        /// <para><see cref="IntermediateMacro"/> contains all algorithms from <see cref="ModernMacro"/> and algorithms still considered as acceptable.</para>
        /// <para><see cref="AllMacro"/> contains all <see cref="IntermediateMacro"/> ones plus roughly the weakest possible algorithms.</para>
        /// </summary>
        public static AlgorithmCatalog Mac;

        /// <summary>
        /// Encryption ciphers.
        /// Encryption cipher definition format is refering to on of the three macros (<see cref="ModernMacro"/>, <see cref="IntermediateMacro"/>, <see cref="AllMacro"/>) in a combination with multiple algorithms.
        /// <para><see cref="ModernMacro"/> contais algorithms considered as modern ones.</para>
        /// <para><see cref="IntermediateMacro"/> contains all algorithms from <see cref="ModernMacro"/> and algorithms still considered as acceptable.</para>
        /// <para><see cref="AllMacro"/> contains all <see cref="IntermediateMacro"/> ones plus roughly the weakest possible algorithms.</para>
        /// </summary>
        public static AlgorithmCatalog Encryption;

        /// <summary>
        /// Each higher level lists the lower macro as its first entry, so expanding it yields the
        /// lower level's algorithms before its own additions.
        /// </summary>
        static AlgorithmSuites()
        {
            /* Host key algorithms - RFC 4253, 6.6., RFC 4256, 7. */
            var hKeycategories = new Dictionary<string, string[]>();
            // Modern host key algorithms; this list refers to no other macro, so its expansion is
            // just these names in this order.
            hKeycategories.Add(ModernMacro, new string[] {
                 "ssh-ed25519",
                 "ecdsa-sha2-nistp521",
                 "ecdsa-sha2-nistp384",
                 "ecdsa-sha2-nistp256",
                 "rsa-sha2-512",
                 "ssh-rsa-sha256@ssh.com",
                 "rsa-sha2-256"
            });
            // Starts with ModernMacro, so expansion yields all modern host keys first, then these
            // legacy ones.
            hKeycategories.Add(IntermediateMacro, new string[] { ModernMacro, "ssh-dss", "ssh-rsa", "x509v3-sign-rsa", "x509v3-sign-dss" });
            // Adds nothing beyond IntermediateMacro, so the All host key suite expands to exactly
            // the intermediate list.
            hKeycategories.Add(AllMacro, new string[] { IntermediateMacro });
            HostKey = new AlgorithmCatalog(hKeycategories);

            /* Message integrity code algorithms - RFC 4253, 6.4. */
            var macCategories = new Dictionary<string, string[]>();
            // Modern MAC list, with the etm variants placed before the plain HMAC-SHA2 ones.
            macCategories.Add(ModernMacro, new string[] {
                "hmac-sha2-512-etm@openssh.com",
                "hmac-sha2-256-etm@openssh.com",
                "hmac-sha2-512",
                "hmac-sha2-256"
            });
            // Intermediate MACs: all modern ones followed by the SHA-1 based codes.
            macCategories.Add(IntermediateMacro, new string[] { ModernMacro, "hmac-sha1", "hmac-sha1-96" });
            // All MACs: intermediate plus the MD5 based codes, appended last.
            macCategories.Add(AllMacro, new string[] { IntermediateMacro, "hmac-md5", "hmac-md5-96" });
            Mac = new AlgorithmCatalog(macCategories);

            /* Key exchange algorithms - RFC 4253, 6.6.., RFC 4253, 7.2. */
            var kexCategories = new Dictionary<string, string[]>();
            // Modern key exchange methods; this list refers to no other macro.
            kexCategories.Add(ModernMacro, new string[] {
                        "curve25519-sha256",
                        "curve25519-sha256@libssh.org",
                        "ecdh-sha2-nistp521",
                        "ecdh-sha2-nistp384",
                        "ecdh-sha2-nistp256",
                        "diffie-hellman-group16-sha512",
                        "diffie-hellman-group15-sha512",
                        "diffie-hellman-group-exchange-sha256"
            });
            // Intermediate adds group14 and group-exchange SHA-1 after every modern method.
            kexCategories.Add(IntermediateMacro, new string[] { ModernMacro, "diffie-hellman-group14-sha256", "diffie-hellman-group14-sha1", "diffie-hellman-group-exchange-sha1" });
            // All adds only group1-sha1 to the intermediate set.
            kexCategories.Add(AllMacro, new string[] { IntermediateMacro, "diffie-hellman-group1-sha1" });


            Kex = new AlgorithmCatalog(kexCategories);

            /* Encryption methods - RFC 4253, 6.3. */
            var encryptionCategories = new Dictionary<string, string[]>();
            // Modern ciphers; ExpandNames keeps this order, so the GCM modes come first in the
            // expanded list.
            encryptionCategories.Add(ModernMacro, new string[] {
                "aes256-gcm@openssh.com",
                "aes128-gcm@openssh.com",
                "aes256-ctr",
                "aes256-cbc",
                "aes192-ctr",
                "aes192-cbc",
                "aes128-ctr",
                "aes128-cbc",
                "chacha20-poly1305@openssh.com",
                "twofish256-ctr",
                "twofish192-ctr",
                "twofish128-ctr"
            });
            // Intermediate adds the Twofish CBC and 3DES ciphers after the modern ones.
            encryptionCategories.Add(IntermediateMacro, new string[] { ModernMacro, "twofish256-cbc", "twofish192-cbc", "twofish128-cbc", "twofish-cbc", "3des-ctr", "3des-cbc" });
            // All adds the arcfour and blowfish ciphers, appended after everything intermediate.
            encryptionCategories.Add(AllMacro, new string[] { IntermediateMacro, "arcfour256", "arcfour128", "arcfour", "blowfish-ctr", "blowfish-cbc" });
            Encryption = new AlgorithmCatalog(encryptionCategories);
        }
    }
}
