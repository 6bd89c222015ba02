/*
 * Turns each login attempt into a final login result by first recording its outcome in the login
 * history store and then checking that history against the lockout policy. The stored history is
 * what carries failed attempts from one login to the next, so the order is record first, then
 * decide.
 */
using System;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Users
{
    /// <summary>
    /// An implementation of <see cref="IAccountLockoutService"/>.
    /// </summary>
    internal class AccountLockoutService : IAccountLockoutService
    {
        private readonly ILoginHistoryStore _lhStore;
        private readonly AccountLockoutPolicy _lockoutPolicy;

        public AccountLockoutService(ILoginHistoryStore lhStore, AccountLockoutPolicy lockoutPolicy)
        {
            _lhStore = lhStore ?? throw new ArgumentNullException(nameof(lhStore));
            _lockoutPolicy = lockoutPolicy ?? throw new ArgumentNullException(nameof(lockoutPolicy));
        }

        public UserLoginResult CheckLockoutStatus(string username, bool authenticated)
        {
            var lh = _lhStore.GetModifySave(username, lh => lh.UpdateLoginHistoryOnLogin(_lockoutPolicy, authenticated));
            // The lockout check runs on the history after this attempt is recorded, so a correct
            // password on a locked account still yields AccountLocked, and the failure that
            // crosses the policy limit is itself reported as locked.
            var lockedOut = lh.IsLockedOut(_lockoutPolicy);
            if (lockedOut) return UserLoginResult.AccountLocked;
            return authenticated ? UserLoginResult.Success : UserLoginResult.InvalidUsernameOrPassword;
        }
    }
}
