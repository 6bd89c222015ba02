/*
 * Manages server users over an IUserStore. Adds and updates pass through UserValidator, built from
 * the server configuration, before they reach the store; reads and removals go straight to it.
 * Passwords are never stored in plain form: SetUserPassword draws a random salt and hashes salt
 * then password with the chosen algorithm. It writes the salt, hash, order and algorithm onto the
 * User, so a later check can recompute the same hash through ComputeHash. The instance overload
 * takes the algorithm and salt size from the Users configuration section.
 */
using System;
using System.Collections.Generic;
using FluentValidation;
using FluentValidation.Results;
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

		#region User CRUD

		public void Add(User user)
		{
			var validator = new UserValidator(_serverConfiguration);

			// Adding runs the "name" rule set on top of "default"; Update runs only "default".
			validator.ValidateAndThrow(user, ruleSet: "default,name");

			if (_userStore.UserExists(user.Username))
				throw new ValidationException(new[] { new ValidationFailure(nameof(User.Username), "User already exists", user.Username), });

			// The store can still reject a duplicate that was added after the existence check, so
			// that exception is mapped to the same validation failure as the check above.
			try
			{
				_userStore.AddUser(user);

				Log.Information("Added user {Username}.", user.Username);
			}
			catch (UserAlreadyExistsException)
			{
				throw new ValidationException(new[] { new ValidationFailure(nameof(User.Username), "User already exists", user.Username), });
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

		public void SetUserPassword(User user, string password)
		{
			var usersSection = _serverConfiguration.Users;

			SetUserPassword(user, password, usersSection.PasswordHashAlgorithm, usersSection.PasswordSaltSize);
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
			var validator = new UserValidator(_serverConfiguration);

			validator.ValidateAndThrow(user, ruleSet: "default");

			_userStore.UpdateUser(user);
		}

		public static (byte[] salt, byte[] hash) HashPassword(string password, HashingAlgorithmId hashingAlgorithmId, int saltSize, SaltOrder saltOrder)
		{
			var salt = AlgorithmFeatures.CreateRandomBytes(saltSize);
			var hash = ComputeHash(password, hashingAlgorithmId, salt, saltOrder);

			return (salt, hash);
		}

		public static void SetUserPassword(User user, string password, HashingAlgorithmId hashingAlgorithmId, int saltSize)
		{
			// Every password set here uses salt-then-password. The order is saved on the user
			// because ComputeHash also supports the reverse order.
			var saltOrder = SaltOrder.SaltThenPassword;

			var (salt, hash) = HashPassword(password, hashingAlgorithmId, saltSize, saltOrder);

			user.Salt = salt;
			user.Hash = hash;
			user.SaltOrder = saltOrder;
			user.HashAlgorithm = hashingAlgorithmId;
		}
		#endregion
		#region Hashing

		internal static byte[] ComputeHash(string password, HashingAlgorithmId hashingAlgorithmId, byte[] salt, SaltOrder saltOrder)
		{
			if (password == null)
				throw new ArgumentNullException(nameof(password));

			if (string.IsNullOrWhiteSpace(password))
				throw new ArgumentException("Password cannot be empty", nameof(password));

			if (hashingAlgorithmId == HashingAlgorithmId.None)
				throw new ArgumentException("Hash algorithm is not set.", nameof(hashingAlgorithmId));

			// Trimming means " secret " and "secret" give the same hash; whitespace-only input was
			// already rejected above.
			var passwordBytes = global::System.Text.Encoding.UTF8.GetBytes(password.Trim());

			// Each call gets a fresh hash object, which is fed the salt and password bytes in the
			// stored order.
			var hash = new HashProvider(hashingAlgorithmId).GetHash();

			switch (saltOrder)
			{
				case SaltOrder.PasswordThenSalt:
					hash.Update(passwordBytes, 0, passwordBytes.Length);
					hash.Update(salt, 0, salt.Length);
					break;

				case SaltOrder.SaltThenPassword:
					hash.Update(salt, 0, salt.Length);
					hash.Update(passwordBytes, 0, passwordBytes.Length);
					break;
			}

			return hash.Finish2();
		}
		#endregion
	}
}
