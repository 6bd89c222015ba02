/*
 * Authenticates SFTP users by password or public key. Each attempt then passes through the same
 * lockout bookkeeping as the lockout service. Authenticate resolves the user through the user
 * locator and checks the supplied credentials against that user's settings. It then records the
 * outcome in the login history store and lets the lockout policy override the credential result.
 * Every rejection and success is logged with a "user@address" client context so failed attempts
 * can be traced.
 */
using System;
using System.Linq;
using System.Net;
using Rebex.Net;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users.Extensions;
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

        /// <summary>
        /// Reports password and public key as the SSH methods this authenticator accepts.
        /// </summary>
        public AuthMethods2 SupportedAuthenticationMethods => AuthMethods2.Password | AuthMethods2.PublicKey;

        public UserLoginResult Authenticate(string username, string password, SshPublicKey publicKey, IPAddress clientAddress, out User user)
        {
            // Unknown usernames return before the history store is touched, so no login history is
            // recorded for names the locator cannot resolve.
            var unknownUser = !TryGetUser(username, out user, clientAddress);
            if (unknownUser) return UserLoginResult.InvalidUsernameOrPassword;
            var authenticated = Authenticate(user, password, publicKey, clientAddress);
            // The credential outcome is saved before the lockout decision. A lock reached here
            // therefore wins over a successful credential check on the next line.
            var lh = _lhStore.GetModifySave(username, l => l.UpdateLoginHistoryOnLogin(_lockoutPolicy, authenticated));
            var lockedOut = lh.IsLockedOut(_lockoutPolicy);
            if (lockedOut) return UserLoginResult.AccountLocked;
            return authenticated ? UserLoginResult.Success : UserLoginResult.InvalidUsernameOrPassword;
        }

        /// <summary>
        /// Password is tried before public key. If a password is supplied but the user has password
        /// auth disabled, the method returns false immediately, and any key supplied alongside it
        /// is never checked. The same applies to a disabled key mode. A wrong password, or a user
        /// with no hash, instead falls through to the key check.
        /// </summary>
        private bool Authenticate(User user, string password, SshPublicKey publicKey, IPAddress clientAddress)
        {
            var clientCtx = $"Client {user.Username}@{clientAddress}";

            if (password != null)
            {
                if (user.PasswordAuth == AuthenticationMode.Disabled)
                {
                    Log.Warning("{ClientId} supplied a password but the user has password authentication disabled.", clientCtx);
                    return false;
                }

                // A null hash skips validation entirely, and the attempt can then succeed only
                // through a matching public key.
                if (user.Hash != null)
                {
                    if (user.ValidatePassword(password))
                    {
                        Log.Debug("{ClientId} authenticated using password.", clientCtx);
                        return true;
                    }

                    Log.Warning("{ClientId} supplied a password but the password doesn't match.", clientCtx);
                }
                else
                {
                    Log.Warning("{ClientId} supplied a password but password authentication is disabled for the user.", clientCtx);
                }
            }

            if (publicKey != null)
            {
                if (user.PublicKeyAuth == AuthenticationMode.Disabled)
                {
                    Log.Warning("{ClientId} uses public key authentication but the user has PK authentication disabled.", clientCtx);
                    return false;
                }

                // Keys are compared with IsSame, and any single match is enough. An empty key list
                // is logged separately from a mismatch.
                if (user.Keys.Any())
                {
                    if (user.Keys.Any(k => k.PublicKey.IsSame(publicKey)))
                    {
                        Log.Debug("{ClientId} authenticated using public key {Fingerprint}.", clientCtx, publicKey.Fingerprint);
                        return true;
                    }

                    Log.Warning("{ClientId} uses public key authentication but the keys do not match. Client public key is {KeyAlgorithmId} {KeySize}-bit {Fingerprint}", clientCtx, publicKey.KeyAlgorithmId, publicKey.KeySize, publicKey.Fingerprint);
                }
                else
                {
                    Log.Warning("{ClientId} uses public key authentication but the user does not have any keys assigned. Client public key is {KeyAlgorithmId} {KeySize}-bit {Fingerprint}", clientCtx, publicKey.KeyAlgorithmId, publicKey.KeySize, publicKey.Fingerprint);
                }
            }


            // Reached when no credential was supplied, or when every supplied credential failed
            // without an early return.
            return false;
        }

        /// <summary>
        /// Wraps the locator lookup so that an unknown user is logged at information level with the
        /// client address. The out user is whatever the locator sets on failure.
        /// </summary>
        private bool TryGetUser(string username, out User user, IPAddress clientAddress)
        {
            if (!_users.TryGetUser(username, out user))
            {
                Log.Information("Client {Username}@{IPAddress} rejected - user unknown.", username, clientAddress);
                return false;
            }

            return true;
        }
    }
}
