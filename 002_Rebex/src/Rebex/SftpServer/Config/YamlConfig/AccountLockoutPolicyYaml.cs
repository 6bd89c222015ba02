using System;
using Rebex.SftpServer.Config.ConfigFile;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Config.YamlConfig
{
    /// <summary>
    /// Represents the YAML account lockout policy.
    /// </summary>
    public class AccountLockoutPolicyYaml
    {
        /// <summary>
        /// The count of failed login attempts after which lockout should take place. If zero, the user is never locked out;
        /// if unspecified, the default threshold is used.
        /// </summary>
        public int? Threshold { get; set; }

        /// <summary>
        /// For how many seconds the account is locked out.
        /// </summary>
        public int? LockoutDurationSeconds { get; set; }

        /// <summary>
        /// After this period of time since the last failed login attempt (no new ones were attempted),
        /// the login attempt counter is reset to zero. 
        /// </summary>
        public int? ResetCounterPeriodSeconds { get; set; }

        public AccountLockoutPolicy ToRuntimeConfig()
        {
            int? threshold = null;
            // A zero threshold gives a null threshold, which turns lockout off, while a missing
            // threshold uses the default.
            if( Threshold != 0 )
                threshold = Threshold ?? ConfigConstants.DefaultAccountLockoutThreshold;

            // Seconds are not range-checked, so zero or negative values pass straight into the
            // TimeSpan.
            TimeSpan lockoutDuration = LockoutDurationSeconds.SelectValue( v => TimeSpan.FromSeconds( v ) )
                                       ?? ConfigConstants.DefaultAccountLockoutDuration;

            // without an explicit reset period, the counter is reset after the lockout duration if one is specified
            TimeSpan resetCounterPeriod = ResetCounterPeriodSeconds.SelectValue( v => TimeSpan.FromSeconds( v ) )
                                          ?? ( LockoutDurationSeconds.HasValue
                                                   ? lockoutDuration
                                                   : ConfigConstants.DefaultAccountResetCounterPeriod );

            // Example: if only LockoutDurationSeconds is set to 300, the reset period also becomes
            // 300 seconds.
            return new AccountLockoutPolicy( threshold, lockoutDuration, resetCounterPeriod );
        }
    }
}
