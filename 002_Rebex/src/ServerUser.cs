/*
 * Represents an account with a name and an optional salted SHA-256 password hash. The public
 * constructor hashes the UTF-8 password with a salt from AlgorithmFeatures.nke(64). VerifyPassword
 * hashes the candidate the same way and compares the bytes. Template-based copies share the name,
 * salt and hash, and ResolveTemplate leads back to the source user.
 */
using System;
using System.Text;
using Rebex.Net.Servers.Core;
using Rebex.Security.Cryptography;

internal class ServerUser {
    private const HashingAlgorithmId HashAlgorithm = HashingAlgorithmId.SHA256;
    private readonly ServerUser template;
    private readonly byte[] salt;
    private readonly byte[] passwordHash;
    private string userName;
    public string UserName {
        get => userName;
        private set => userName = value;
    }

    /// <summary>
    /// A user built from a template resolves to that template, and any other user resolves to
    /// itself.
    /// </summary>
    internal ServerUser ResolveTemplate() => this.template ?? this;

    public ServerUser(string userName, string password) {
        if (userName == null) {
            throw new ArgumentNullException(nameof(userName));
        }

        this.UserName = userName;
        // A null password leaves salt and hash null, so VerifyPassword returns false for every
        // input.
        if (password != null) {
            var bytes = Encoding.UTF8.GetBytes(password);

            using (var simpleHash = new HashProvider(HashAlgorithm)) {
                simpleHash.xbn = SignatureMode.Encoded2;
                this.salt = AlgorithmFeatures.nke(64);
                simpleHash.frr(this.salt);
                this.passwordHash = simpleHash.fsc(bytes);
            }
        }
    }

    internal ServerUser(ServerUser template) {
        this.template = template;
        this.UserName = template.UserName;
        // The copy refers to the same salt and hash arrays as the template, so both verify
        // passwords identically.
        this.passwordHash = template.passwordHash;
        this.salt = template.salt;
    }

    public bool VerifyPassword(string password) {
        if (password == null) {
            return false;
        }

        if (this.passwordHash == null) {
            return false;
        }

        var bytes = Encoding.UTF8.GetBytes(password);
        using (var simpleHash = new HashProvider(HashAlgorithm)) {
            // This must match the constructor: the same algorithm, SignatureMode.Encoded2 and
            // stored salt. Otherwise the correct password produces different bytes.
            simpleHash.xbn = SignatureMode.Encoded2;

            simpleHash.frr(this.salt);
            var bytes2 = simpleHash.fsc(bytes);
            var num = 0;
            bool result;
            // Walks the computed hash one byte at a time and returns false at the first mismatch.
            // It returns true once every byte of the computed hash has matched.
            while (true) {
                if (num < bytes2.Length) {
                    if (this.passwordHash[num] == bytes2[num]) {
                        num++;
                        continue;
                    }

                    result = false;
                    break;
                }

                result = true;
                break;
            }

            return result;
        }
    }

    public override string ToString() => this.UserName;
}
