/*
 * Carries the account lockout settings between the YAML security section and the admin web form.
 * Each value stays nullable so that an unset field means the built-in default applies, and those
 * defaults are exposed alongside for display.
 */
using Rebex.SftpServer.Config.ConfigFile;
using Rebex.SftpServer.Config.YamlConfig;

namespace Rebex.SftpServer.AdminWeb.Models.Configuration {
	public class AccountLockoutPolicyModel {
		/// <summary>
		/// TotalSeconds is cast to int, so any fractional part of the default duration is dropped.
		/// </summary>
		private readonly int lockoutDurationSecondsDefault = (int)ConfigConstants.DefaultAccountLockoutDuration.TotalSeconds;
		private readonly int resetCounterPeriodSecondsDefault = (int)ConfigConstants.DefaultAccountResetCounterPeriod.TotalSeconds;
		private readonly int? thresholdDefault = ConfigConstants.DefaultAccountLockoutThreshold;
		public int? LockoutDurationSeconds { get; set; }
		public int LockoutDurationSecondsDefault => lockoutDurationSecondsDefault;
		public int? ResetCounterPeriodSeconds { get; set; }
		public int ResetCounterPeriodSecondsDefault => resetCounterPeriodSecondsDefault;
		public int? Threshold { get; set; }
		public int? ThresholdDefault => thresholdDefault;

		/// <summary>
		/// Returns null when none of the three values is set, which lets ServerConfigurationModel
		/// leave the whole security section out.
		/// </summary>
		public AccountLockoutPolicyYaml ToYaml() =>
			LockoutDurationSeconds.HasValue || ResetCounterPeriodSeconds.HasValue || Threshold.HasValue
				? new AccountLockoutPolicyYaml {
						LockoutDurationSeconds = LockoutDurationSeconds,
						ResetCounterPeriodSeconds = ResetCounterPeriodSeconds,
						Threshold = Threshold
					}
				: null;

		public static AccountLockoutPolicyModel FromYaml(AccountLockoutPolicyYaml yaml) {
			return yaml == null
				? new AccountLockoutPolicyModel()
				: new AccountLockoutPolicyModel {
						LockoutDurationSeconds = yaml.LockoutDurationSeconds,
						ResetCounterPeriodSeconds = yaml.ResetCounterPeriodSeconds,
						Threshold = yaml.Threshold
					};
		}
	}
}
