/*
 * Wraps a required account lockout policy; the constructor rejects null, so AccountLockoutPolicy
 * never returns null.
 */
using System;
using Rebex.SftpServer.Config.ConfigFile;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	public class SecuritySection
	{
		private readonly AccountLockoutPolicy _alp;

		public SecuritySection(AccountLockoutPolicy alp)
		{
			_alp = alp ?? throw new ArgumentNullException(nameof(alp));
		}

		public AccountLockoutPolicy AccountLockoutPolicy => _alp;
	}
}
