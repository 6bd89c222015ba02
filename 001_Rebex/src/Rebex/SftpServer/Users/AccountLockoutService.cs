/*
 * Records a login attempt in the stored login history and reports whether the account is locked
 * out, taking as given whether the credentials were accepted.
 */
using System;
using Rebex.SftpServer.Config.RuntimeConfig;
using Serilog;

namespace Rebex.SftpServer.Users
{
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
			UserLoginResult ret;
			// The attempt is saved before the lockout test, so this attempt itself can trigger a
			// lockout. A locked account then yields AccountLocked even when authenticated is true.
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

			return ret;
		}
	}
}
