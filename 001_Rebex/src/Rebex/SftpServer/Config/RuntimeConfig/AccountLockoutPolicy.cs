/*
 * Holds an immutable, validated set of account lockout settings: an optional failed-attempt
 * threshold, how long a lockout lasts, and the period after which the counter resets. The
 * constructor rejects bad combinations up front, and a shared Default instance is built from
 * configuration constants.
 */
using Rebex.SftpServer.Config.ConfigFile;
using System;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
    public class AccountLockoutPolicy
    {
        public AccountLockoutPolicy(int? threshold, TimeSpan lockoutDuration, TimeSpan resetCounterPeriod)
        {
            // A null threshold passes this check and zero is accepted; only a negative value is
            // rejected.
            if (threshold is < 0)
                throw new ArgumentException("Threshold must be a positive number");

            if (lockoutDuration <= TimeSpan.Zero)
                throw new ArgumentException("Lockout duration must be a positive time interval");

            if (resetCounterPeriod <= TimeSpan.Zero)
                throw new ArgumentException("Reset counter period must be a positive time period");

            if (resetCounterPeriod < lockoutDuration)
                throw new ArgumentException("Reset counter period must be greater than lockout duration");

            Threshold = threshold;
            LockoutDuration = lockoutDuration;
            ResetCounterPeriod = resetCounterPeriod;
        }

        public static AccountLockoutPolicy Default { get; } = new AccountLockoutPolicy(
            ConfigConstants.DefaultAccountLockoutThreshold,
            ConfigConstants.DefaultAccountLockoutDuration,
            ConfigConstants.DefaultAccountResetCounterPeriod
        );

        public TimeSpan LockoutDuration { get; }

        public TimeSpan ResetCounterPeriod { get; }

        public int? Threshold { get; }
    }
}
