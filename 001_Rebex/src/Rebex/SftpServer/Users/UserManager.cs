/*
 * Manages server users on top of an IUserStore: adds and updates them after FluentValidation
 * checks against the server configuration, and passes lookups, listing and removal straight to the
 * store. Passwords reach the User only as salt and hash. SetUserPassword creates a new salt,
 * hashes the trimmed password, and writes salt, hash, salt order and algorithm onto the User.
 * ComputeHash recomputes a hash from those same stored values, so both must feed the bytes in the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FluentValidation;
using Rebex.Security.Cryptography;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.Config.RuntimeConfig;
using Serilog;

namespace Rebex.SftpServer.Users
{
    public class UserManager
    {
        private readonly ServerConfiguration _serverConfiguration;
        private readonly IUserStore _userStore;

        public UserManager(ServerConfiguration config, IUserStore userStore)
        {
            _serverConfiguration = config ?? throw new ArgumentNullException(nameof(config));
            _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
        }

        public User this[string username] => _userStore[username];


        public void Add(User user)
        {
            // Runs both the default and name rule sets, and a failure throws ValidationException
            // before the store is touched.
            new UserValidator(_serverConfiguration).ValidateAndThrow(user, "default,name");

            // A duplicate name is reported as a ValidationException on Username, the same type the
            // validator throws, so callers handle one error type.
            if (_userStore.UserExists(user.Username))
                throw new ValidationException(new[] { new FluentValidation.Results.ValidationFailure(nameof(user.Username), "User already exists", user.Username) });

            try
            {
                _userStore.AddUser(user);
                Log.Information("Added user {Username}.", user.Username);
            }
            catch (UserAlreadyExistsException)
            {
                // The store can still reject a duplicate that the earlier check did not see, and
                // its exception is translated into the same ValidationException.
                throw new ValidationException(new[] { new FluentValidation.Results.ValidationFailure(nameof(user.Username), "User already exists", user.Username) });
            }
        }

        public IReadOnlyCollection<User> AllUsers()
        {
            return _userStore.AllUsers();
        }

        public bool Exists(string username)
        {
            return _userStore.UserExists(username);
        }

        /// <summary>
        /// Sets the user password hash and salt.
        /// </summary>
        public void SetUserPassword(User user, string password)
        {
            // Algorithm and salt size come from the Users section of the configuration, so
            // changing them affects only passwords set afterwards.
            var securityConfig = _serverConfiguration.Users;
            SetUserPassword(user, password, securityConfig.PasswordHashAlgorithm, securityConfig.PasswordSaltSize);
        }

        public bool TryGet(string username, out User user)
        {
            return _userStore.TryGetUser(username, out user);
        }

        public bool TryRemove(string username)
        {
            return _userStore.TryRemoveUser(username);
        }

        public void Update(User user)
        {
            // Only the default rule set runs here, unlike Add, so the name rules are not rechecked
            // on update.
            new UserValidator(_serverConfiguration).ValidateAndThrow(user, "default");
            _userStore.UpdateUser(user);
        }

        public static (byte[] Salt, byte[] Hash) HashPassword(string password, HashingAlgorithmId hashingAlgorithmId, int saltSize, SaltOrder saltOrder)
        {
            var salt = ConfigWarnings.GenerateSalt(saltSize);
            byte[] hash = ComputeHash(password, hashingAlgorithmId, salt, saltOrder);

            return (salt, hash);
        }

        /// <summary>
        /// Sets the user password hash and salt.
        /// </summary>
        public static void SetUserPassword(User user, string password, HashingAlgorithmId hashingAlgorithmId, int saltSize)
        {
            // New passwords always use salt-then-password, and the order and algorithm are kept on
            // the user so a later ComputeHash can reproduce the hash.
            SaltOrder saltOrder = SaltOrder.SaltThenPassword;
            var (salt, hash) = HashPassword(password, hashingAlgorithmId, saltSize, saltOrder);
            user.Salt = salt;
            user.Hash = hash;
            user.SaltOrder = saltOrder;
            user.HashAlgorithm = hashingAlgorithmId;
        }

        internal static byte[] ComputeHash(string password, HashingAlgorithmId hashingAlgorithmId, byte[] salt, SaltOrder saltOrder)
        {
            if (password == null)
                throw new ArgumentNullException(nameof(password));

            // Whitespace-only input is rejected because trimming below would leave nothing to
            // hash.
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("Password cannot be empty", nameof(password));

            if (hashingAlgorithmId == default)
                throw new ArgumentException("Hash algorithm is not set.", nameof(hashingAlgorithmId));

            // Surrounding whitespace is trimmed before UTF-8 encoding, so " secret " and "secret"
            // give the same hash.
            var hashRaw = Encoding.UTF8.GetBytes(password.Trim());
            IHashAlgorithm hashAlgorithm = new HashProvider(hashingAlgorithmId).CreateHashAlgorithm();

            // The order must match the one used when the hash was stored, because salt then
            // password gives a different digest than password then salt.
            switch (saltOrder)
            {
                case SaltOrder.SaltThenPassword:
                    hashAlgorithm.Update(salt, 0, salt.Length);
                    hashAlgorithm.Update(hashRaw, 0, hashRaw.Length);
                    break;

                case SaltOrder.PasswordThenSalt:
                    hashAlgorithm.Update(hashRaw, 0, hashRaw.Length);
                    hashAlgorithm.Update(salt, 0, salt.Length);
                    break;
            }

            return hashAlgorithm.ComputeHash();
        }
    }
}
