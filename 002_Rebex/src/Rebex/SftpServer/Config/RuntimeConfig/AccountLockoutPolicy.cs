/*
 * Holds one account lockout policy: a failed-attempt threshold, how long a lockout lasts, and the
 * period after which the failure counter resets. The constructor checks all three values before
 * storing them, and the read-only properties expose them unchanged. Default builds an instance
 * from ConfigConstants values through the same checks.
 */
using System;
using Rebex.SftpServer.Config.ConfigFile;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
    public class AccountLockoutPolicy
    {
        public static AccountLockoutPolicy Default { get; } = new AccountLockoutPolicy(
            ConfigConstants.DefaultAccountLockoutThreshold,
            ConfigConstants.DefaultAccountLockoutDuration,
            ConfigConstants.DefaultAccountResetCounterPeriod
        );

        private readonly TimeSpan _lockoutDuration;
        private readonly TimeSpan _resetCounterPeriod;
        private readonly int? _threshold;


        public AccountLockoutPolicy(int? threshold, TimeSpan lockoutDuration, TimeSpan resetCounterPeriod)
        {
            // A null threshold makes the lifted comparison false and passes; zero also passes,
            // only negatives throw.
            if (threshold < 0) throw new ArgumentException("Threshold must be a positive number");
            if (lockoutDuration <= TimeSpan.Zero)
                throw new ArgumentException("Lockout duration must be a positive time interval");
            if (resetCounterPeriod <= TimeSpan.Zero)
                throw new ArgumentException("Reset counter period must be a positive time period");
            // Equal durations are accepted; for example, a 15-minute lockout with a 10-minute
            // reset period throws.
            if (resetCounterPeriod < lockoutDuration)
                throw new ArgumentException("Reset counter period must be greater than lockout duration");

            _threshold = threshold;
            _lockoutDuration = lockoutDuration;
            _resetCounterPeriod = resetCounterPeriod;
        }

        public TimeSpan LockoutDuration => _lockoutDuration;
        public TimeSpan ResetCounterPeriod => _resetCounterPeriod;
        public int? Threshold => _threshold;
    }
}
