/*
 * Wraps an account lockout policy as a read-only security setting; the constructor rejects a null
 * policy with ArgumentNullException.
 */
using System;
using System.Security.Cryptography;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
    public class SecuritySection
    {
        public SecuritySection(AccountLockoutPolicy alp)
        {
            AccountLockoutPolicy = alp ?? throw new ArgumentNullException(nameof(alp));
        }

        public AccountLockoutPolicy AccountLockoutPolicy { get; }
    }
}
