/*
 * Holds the account lockout settings as read from YAML, with nulls for unset values, and turns
 * them into an AccountLockoutPolicy with defaults filled in.
 */
using System;
using Rebex.SftpServer.Config.ConfigFile;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Config.YamlConfig
{
    public class AccountLockoutPolicyYaml
    {
        public int? LockoutDurationSeconds { get; set; }

        public int? ResetCounterPeriodSeconds { get; set; }

        public int? Threshold { get; set; }

        /// <summary>
        /// Converts YAML format config to runtime format.
        /// </summary>
        /// <returns>An account lockout policy instance in runtime format, ready for use.</returns>
        public AccountLockoutPolicy ToRuntimeConfig()
        {
            // A threshold of 0 becomes null, an unset one takes the default, and any other value
            // is kept.
            var threshold = Threshold == 0 ? default(int?) : Threshold != null ? Threshold : ConfigConstants.DefaultAccountLockoutThreshold;
            var lockoutDuration = LockoutDurationSeconds.SelectValue(seconds => TimeSpan.FromSeconds(seconds))
                                  ?? ConfigConstants.DefaultAccountLockoutDuration;
            // An unset reset period follows the lockout duration when that was set. For example,
            // LockoutDurationSeconds 300 alone gives both a five-minute duration and a five-minute
            // reset period.
            var resetCounterPeriod = ResetCounterPeriodSeconds.SelectValue(seconds => TimeSpan.FromSeconds(seconds))
                                     ?? (LockoutDurationSeconds != null
                                         ? lockoutDuration
                                         : ConfigConstants.DefaultAccountResetCounterPeriod);
            var config = new AccountLockoutPolicy(
                threshold,
                lockoutDuration,
                resetCounterPeriod);

            return config;
        }
    }
}
