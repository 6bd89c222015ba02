/*
 * Authenticates SFTP users by password or public key, then applies the lockout policy to their
 * stored login history. The public Authenticate looks up the user and runs the private credential
 * check. It then records the attempt and picks the result, ranking lockout above success. Unknown
 * usernames are rejected before any history is read or written.
 */
using System;
using System.Linq;
using System.Net;
using Rebex.Net;
using Rebex.SftpServer.Config.RuntimeConfig;
using Serilog;

namespace Rebex.SftpServer.Users
{
	internal class Authenticator : IUserAuthenticator
	{
		private readonly IUserLocator _users;
		private readonly ILoginHistoryStore _lhStore;
		private readonly AccountLockoutPolicy _lockoutPolicy;

		public Authenticator(IUserLocator users, ILoginHistoryStore lhStore, AccountLockoutPolicy lockoutPolicy)
		{
			_users = users ?? throw new ArgumentNullException(nameof(users));
			_lockoutPolicy = lockoutPolicy ?? throw new ArgumentNullException(nameof(lockoutPolicy));
			_lhStore = lhStore ?? throw new ArgumentNullException(nameof(lhStore));
		}

		public AuthenticationMethods SupportedAuthenticationMethods =>
			AuthenticationMethods.Password | AuthenticationMethods.PublicKey;

		public UserLoginResult Authenticate(string username, string password, SshPublicKey publicKey,
		                                    IPAddress clientAddress, out User user)
		{
			UserLoginResult ret;
			// An unknown user gets the same result as a wrong password, and no history entry is
			// written for that name.
			if (!TryGetUser(username, out user, clientAddress))
			{
				ret = UserLoginResult.InvalidUsernameOrPassword;
			}
			else
			{
				var authenticated = Authenticate(user, password, publicKey, clientAddress);
				// Recording first lets this attempt count toward the lockout. A locked account
				// yields AccountLocked even when the credentials were right.
				var loginHistory = _lhStore.GetModifySave(username,
					lh => lh.UpdateLoginHistoryOnLogin(_lockoutPolicy, authenticated));

				if (loginHistory.IsLockedOut(_lockoutPolicy))
				{
					ret = UserLoginResult.AccountLocked;
				}
				else if (authenticated)
				{
					ret = UserLoginResult.Success;
				}
				else
				{
					ret = UserLoginResult.InvalidUsernameOrPassword;
				}
			}

			return ret;
		}

		/// <summary>
		/// The password is checked first; the public key is tried only when no password was given
		/// or the password did not succeed.
		/// </summary>
		private bool Authenticate(User user, string password, SshPublicKey publicKey, IPAddress clientAddress)
		{
			var ret = false;
			var clientId = $"Client {user.Username}@{clientAddress}";

			if (password != null)
			{
				if (user.PasswordAuth == AuthenticationMode.Disabled)
				{
					Log.Warning("{ClientId} supplied a password but the user has password authentication disabled.",
					            clientId);
					// Returning here skips the public key check even if the client also sent a
					// key. A user whose Hash is null instead falls through to the key check.
					return false;
				}
				else if (user.Hash != null)
				{
					if (user.ValidatePassword(password))
					{
						Log.Debug("{ClientId} authenticated using password.", clientId);
						ret = true;
					}
					else
					{
						Log.Warning("{ClientId} supplied a password but the password doesn't match.", clientId);
					}
				}
				else
				{
					Log.Warning(
						"{ClientId} supplied a password but password authentication is disabled for the user.",
						clientId);
				}
			}

			if (!ret && publicKey != null)
			{
				if (user.PublicKeyAuth == AuthenticationMode.Disabled)
				{
					Log.Warning("{ClientId} uses public key authentication but the user has PK authentication disabled.",
					            clientId);
				}
				else if (user.Keys.Any())
				{
					// Each assigned key is compared with the client's key by IsSame, and one match
					// is enough.
					if (user.Keys.Any(k => k.PublicKey.IsSame(publicKey)))
					{
						Log.Debug("{ClientId} authenticated using public key {Fingerprint}.", clientId,
						          publicKey.Fingerprint);
						ret = true;
					}
					else
					{
						Log.Warning(
							"{ClientId} uses public key authentication but the keys do not match. " +
							"Client public key is {KeyAlgorithmId} {KeySize}-bit {Fingerprint}",
							clientId, publicKey.KeyAlgorithmId, publicKey.KeySize, publicKey.Fingerprint);
					}
				}
				else
				{
					Log.Warning(
						"{ClientId} uses public key authentication but the user does not have any keys assigned. " +
						"Client public key is {KeyAlgorithmId} {KeySize}-bit {Fingerprint}",
						clientId, publicKey.KeyAlgorithmId, publicKey.KeySize, publicKey.Fingerprint);
				}
			}

			return ret;
		}

		private bool TryGetUser(string username, out User user, IPAddress clientAddress)
		{
			var ret = false;
			if (!_users.TryGetUser(username, out user))
			{
				Log.Information("Client {Username}@{IPAddress} rejected - user unknown.",
				                username, clientAddress);
			}
			else
			{
				ret = true;
			}

			return ret;
		}
	}
}
