/*
 * Holds one account record that LiteDB stores with the username as its document id: password hash
 * data, public keys, authentication modes, roles and virtual-to-physical path mappings. The
 * algorithm, salt, hash and salt order live in separate properties that LiteDB ignores, and
 * HashString packs them into the single stored "hash" field through HashSerializer.
 * ValidatePassword runs UserManager.ComputeHash with those stored values and compares the bytes.
 * ToPhysicalPath picks the longest matching mapping, and IsWithinFolder then checks that the
 * result stays under that mapping's physical folder.
 */
using Rebex.Security.Cryptography;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.Config.RuntimeConfig;
using static Rebex.SftpServer.Config.HashSerializer;
using LiteDB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rebex.SftpServer.Users
{
    public class User
    {
        private byte[] hash;
        private HashingAlgorithmId hashAlgorithm;
        private IList<PathMapping> _pathMappings;
        private byte[] salt;
        private SaltOrder saltOrder;
        private string username;
        private PublicKeySection[] keys = new PublicKeySection[0];
        private AuthenticationMode passwordAuth = AuthenticationMode.Enabled;
        private AuthenticationMode publicKeyAuth = AuthenticationMode.Enabled;
        private IList<string> roles = new List<string>(1);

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
        public string HashString
        {
            // This getter packs the four ignored fields into the stored string, and the setter
            // below unpacks them again.
            get => HashSerializer.ToString(HashAlgorithm, Salt, Hash, SaltOrder);
            set
            {
                // A null stored value clears all four fields, so the user has no password and
                // ValidatePassword returns false.
                if (value == null)
                {
                    HashAlgorithm = 0;
                    Salt = null;
                    Hash = null;
                    SaltOrder = 0;
                    return;
                }

                var (algorithm, saltB, hashB, saltOrder) = ParseHash(value);
                HashAlgorithm = algorithm;
                Hash = hashB;
                SaltOrder = saltOrder;
                Salt = saltB;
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

        /// <summary>
        /// List of mappings.
        /// </summary>
        [BsonField("paths")]
        public IList<PathMapping> PathMappings
        {
            // The empty list is created on first read, so callers get a list even when the
            // document had no "paths" field or null was assigned.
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

        [BsonId]
        public string Username
        {
            get => username;
            set => username = value;
        }

        public void RemovePassword()
        {
            // Clearing Hash is enough to make ValidatePassword fail; HashAlgorithm and SaltOrder
            // keep their values.
            Salt = null;
            Hash = null;
        }

        public bool ValidatePassword(string password)
        {
            bool dataToCheckPasswordAgainst;

            dataToCheckPasswordAgainst = Hash != null;

            if (dataToCheckPasswordAgainst == false)
            {
                return false;
            }
            var computedHash = UserManager.ComputeHash(password, HashAlgorithm, Salt, SaltOrder);
            // SequenceEqual compares the arrays element by element, and arrays of different
            // lengths compare unequal.
            return Hash.SequenceEqual(computedHash);
        }
        /// <summary>
        /// Returns a physical path matching the virtual path in this user's directory mapping.
        /// </summary>
        /// <param name="virtualPath">Rooted virtual path.</param>
        /// <exception cref="ArgumentException">Thrown if virtual path is not rooted or empty.</exception>
        public string ToPhysicalPath(string virtualPath)
        {
            if (virtualPath == null)
                throw new ArgumentNullException(nameof(virtualPath));
            if (string.IsNullOrWhiteSpace(virtualPath))
                throw new ArgumentException("Virtual path cannot be empty");
            if (virtualPath.StartsWith("/") == false)
                throw new ArgumentException($"Virtual path is not rooted");

            // With no mappings, null means the virtual path has no physical counterpart.
            if (PathMappings.Count == 0)
                return null;
            // The longest matching virtual prefix wins, so a mapping for "/data/in" beats one for
            // "/data" for the path "/data/in/a.txt". Matching ignores case and ends at a segment
            // boundary, so "/data" does not match "/database".
            PathMapping pathMapping = PathMappings
                .Where(pm => virtualPath.StartsWith(pm.VirtualPath, StringComparison.InvariantCultureIgnoreCase)
                    && (virtualPath.Length == pm.VirtualPath.Length || pm.VirtualPath.EndsWith("/") || virtualPath[pm.VirtualPath.Length] == '/'))
                .OrderByDescending(pm => pm.VirtualPath.Length).FirstOrDefault();
            if (pathMapping == null)
                return null;
            // For mapping "/data" to "C:\srv\data" and the path "/data/in/a.txt", the residue is
            // "/in/a.txt", which becomes "in\a.txt" on Windows, giving "C:\srv\data\in\a.txt". The
            // leading slash is trimmed because Path.Combine returns a rooted second argument on
            // its own and drops the folder.
            var residualPath = virtualPath.Substring(pathMapping.VirtualPath.Length);

            var physicalPath = Path.Combine(pathMapping.PhysicalPath,
                residualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

            // The residue can hold ".." segments: "/data/../etc" becomes "C:\srv\data\..\etc",
            // which resolves to "C:\srv\etc" and is rejected.
            if (!IsWithinFolder(pathMapping.PhysicalPath, physicalPath))
                return null;

            return physicalPath;
        }

        private static bool IsWithinFolder(string folder, string path)
        {
            // An empty string is treated as the current directory, and GetFullPath resolves "."
            // and ".." before the comparison.
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            var full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            // Trailing separators are trimmed so that "C:\srv\data\" and "C:\srv\data" compare
            // equal. The comparison is ordinal, so it is case-sensitive.
            var trimmedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), trimmedRoot, StringComparison.Ordinal))
                return true;
            // Appending a separator keeps "C:\srv\database" from counting as inside "C:\srv\data".
            return full.StartsWith(trimmedRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }
    }
    class UserAlreadyExistsException : ApplicationException
    {
        public UserAlreadyExistsException()
        {
        }
    }
}
