/*
 * Represents a server account as a LiteDB document keyed by username: its password hash parts,
 * public keys, authentication modes, roles and virtual-to-physical path mappings. The hash, salt,
 * algorithm and salt order live in ignored fields and are persisted together as one string through
 * HashString, which HashSerializer formats and parses. ValidatePassword hashes a candidate with
 * UserManager.ComputeHash using the stored parameters and compares the bytes with the stored hash.
 * ToPhysicalPath picks the longest matching mapping, places the rest of the path under that
 * mapping's physical folder, and then uses IsWithinFolder to return null for any result that
 * resolves outside that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiteDB;
using Rebex.Security.Cryptography;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Users
{
    public class User
    {
        /// <summary>
        /// Raw password hash bytes; null means the user has no password, and ValidatePassword then
        /// returns false.
        /// </summary>
        [BsonIgnore]
        public byte[] Hash
        {
            get => hash;
            set => hash = value;
        }

        [BsonIgnore]
        public HashingAlgorithmId HashAlgorithm
        {
            get => hashAlgorithm;
            set => hashAlgorithm = value;
        }

        [BsonField("hash")]
        // ReSharper disable once UnusedMember.Global
        public string HashString
        {
            // Combines algorithm, salt, hash and salt order into the single string stored under
            // the "hash" field, since the four parts are not stored on their own.
            get => HashSerializer.ToString(HashAlgorithm, Salt, Hash, SaltOrder);
            set
            {
                // A missing stored value clears all four parts, so the user read back has no
                // password.
                if (value == null)
                {
                    HashAlgorithm = default;
                    Hash = null;
                    SaltOrder = default;
                    Salt = null;

                    return;
                }

                // The parsed tuple holds algorithm, salt, hash and salt order in that order, and
                // the assignments below map its items by position.
                var res = HashSerializer.ParseHash(value);
                HashAlgorithm = res.Item1;
                Hash = res.Item3;
                SaltOrder = res.Item4;
                Salt = res.Item2;
            }
        }

        public PublicKeySection[] Keys
        {
            get => keys;
            set => keys = value;
        }

        public AuthenticationMode PasswordAuth
        {
            get => passwordAuth;
            set => passwordAuth = value;
        }

        [BsonField("paths")]
        public IList<PathMapping> PathMappings
        {
            // Created on first read, so callers never get null, even after null was assigned.
            get => _pathMappings ?? (_pathMappings = new List<PathMapping>());
            set => _pathMappings = value;
        }

        public AuthenticationMode PublicKeyAuth
        {
            get => publicKeyAuth;
            set => publicKeyAuth = value;
        }

        public IList<string> Roles
        {
            get => roles;
            set => roles = value;
        }

        [BsonIgnore]
        public byte[] Salt
        {
            get => salt;
            set => salt = value;
        }


        [BsonIgnore]
        public SaltOrder SaltOrder
        {
            get => saltOrder;
            set => saltOrder = value;
        }

        /// <summary>
        /// An empty user, as the user database reads it back.
        /// </summary>
        public User()
        {
        }

        /// <summary>
        /// A new user of the given name, with no password, keys or paths yet.
        /// </summary>
        public User(string username)
        {
            Username = username;
        }

        /// <summary>
        /// Serves as the document id in the LiteDB collection, so each stored user has a distinct
        /// username.
        /// </summary>
        [BsonId]
        public string Username
        {
            get => username;
            set => username = value;
        }

        /// <summary>
        /// Only hash and salt are cleared; algorithm and salt order remain but have no effect once
        /// Hash is null.
        /// </summary>
        public void RemovePassword()
        {
            Hash = null;
            Salt = null;
        }

        public bool ValidatePassword(string password)
        {
            var ret = false;

            // Without a stored hash no candidate matches, not even an empty one.
            if (Hash != null)
            {
                // The candidate is hashed with this user's own algorithm, salt and salt order so
                // that its bytes can be compared with Hash.
                var hash = UserManager.ComputeHash(password, HashAlgorithm, Salt, SaltOrder);

                ret = Hash.SequenceEqual(hash);
            }

            return ret;
        }

        /// <summary>
        ///     Translates the given client-visible path to physical path.
        /// </summary>
        /// <param name="virtualPath">The client-visible path.</param>
        /// <returns>Physical path or null when the there is no mapping that corresponds to the given client-visible path.</returns>
        /// <exception cref="System.ArgumentNullException" accessor="get"><paramref name="virtualPath" /> is null.</exception>
        /// <exception cref="System.ArgumentException" accessor="get"
        ///     ><paramref name="virtualPath" /> is empty string or contains only spaces -or- <paramref name="virtualPath" /> does not start with <em>/</em>.</exception>
        // ReSharper disable once UnusedMethodReturnValue.Global
        public string ToPhysicalPath(string virtualPath)
        {
            if (virtualPath == null)
            {
                throw new ArgumentNullException(nameof(virtualPath));
            }

            if (string.IsNullOrWhiteSpace(virtualPath))
            {
                throw new ArgumentException("Virtual path cannot be empty");
            }

            if (!virtualPath.StartsWith("/"))
            {
                throw new ArgumentException("Virtual path is not rooted");
            }

            // With no mappings, no virtual path is visible, so every call yields null.
            if (PathMappings.Count == 0)
            {
                return null;
            }

            // Longest matching virtual prefix wins, case-insensitively; mappings "/" and "/data"
            // with "/data/x" pick "/data". The match ends at a segment boundary, so "/database" does
            // not match "/data".
            var pm = PathMappings.Where(pm => virtualPath.StartsWith(pm.VirtualPath, StringComparison.InvariantCultureIgnoreCase)
                    && (virtualPath.Length == pm.VirtualPath.Length || pm.VirtualPath.EndsWith("/") || virtualPath[pm.VirtualPath.Length] == '/'))
                .OrderByDescending(pm => pm.VirtualPath.Length)
                .FirstOrDefault();

            if (pm == null)
            {
                return null;
            }

            // With the mapping "/data" to "/srv/d", the path "/data/a/b" leaves "/a/b", which
            // becomes "a/b" with native separators and combines to "/srv/d/a/b".
            var rp = virtualPath.Substring(pm.VirtualPath.Length);

            var pp = Path.Combine(pm.PhysicalPath, rp.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

            // Returns null for results that resolve outside the mapped folder; "/data/.." becomes
            // ".." under the physical folder, and its full path is that folder's parent.
            if (!IsWithinFolder(pm.PhysicalPath, pp))
            {
                return null;
            }

            return pp;
        }

        /// <summary>
        /// Tells whether path, once made absolute, is the folder itself or lies beneath it.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            // Case is ignored where the separator is a backslash, as on Windows file systems.
            var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Empty input resolves to the current directory, and GetFullPath also collapses "."
            // and ".." segments before comparing.
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            var full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);

            // The folder itself counts as inside, with or without a trailing separator.
            if (string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(root), comparison))
            {
                return true;
            }

            // Requiring a trailing separator keeps a sibling such as "/srv/data2" from passing as
            // inside "/srv/data".
            var prefix = root.EndsWith(Path.DirectorySeparatorChar) || root.EndsWith(Path.AltDirectorySeparatorChar)
                ? root
                : root + Path.DirectorySeparatorChar;

            return full.StartsWith(prefix, comparison);
        }

        [BsonIgnore] private byte[] hash;

        [BsonIgnore] private HashingAlgorithmId hashAlgorithm;

        /// <summary>
        /// Password and public key authentication both start as Enabled for a new user.
        /// </summary>
        private AuthenticationMode passwordAuth = AuthenticationMode.Enabled;

        private IList<PathMapping> _pathMappings;

        private AuthenticationMode publicKeyAuth = AuthenticationMode.Enabled;

        /// <summary>
        /// Roles and keys start empty rather than null.
        /// </summary>
        private IList<string> roles = new List<string>(1);

        [BsonIgnore] private byte[] salt;

        [BsonIgnore] private SaltOrder saltOrder;

        private PublicKeySection[] keys = Array.Empty<PublicKeySection>();

        private string username;
    }
}
