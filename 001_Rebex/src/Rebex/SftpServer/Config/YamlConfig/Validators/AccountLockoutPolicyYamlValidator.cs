/*
 * Validates the account lockout section. The threshold must not be negative, both durations must
 * be positive, and the reset counter period must be at least as long as the lockout duration.
 */
using Rebex.SftpServer.Config.ConfigFile;
using FluentValidation;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
	/// <summary>
	/// FluentValidation validator for <see cref="AccountLockoutPolicyYaml"/> configuration.
	/// </summary>
	internal class AccountLockoutPolicyYamlValidator : AbstractValidator<AccountLockoutPolicyYaml>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AccountLockoutPolicyYamlValidator"/> class.
		/// </summary>
		public AccountLockoutPolicyYamlValidator()
		{
			RuleFor(x => x.Threshold).GreaterThanOrEqualTo(0).Unless(x => x == null);
			RuleFor(x => x.LockoutDurationSeconds).GreaterThan(0).Unless(x => x == null);
			RuleFor(x => x.ResetCounterPeriodSeconds).GreaterThan(0).Unless(x => x == null);
			// Missing values fall back to the configured defaults before the comparison, so either
			// side may be omitted. For example, lockout 300 with reset 120 fails, and 300 with 300
			// passes.
			RuleFor(x => x.ResetCounterPeriodSeconds).Must((alp,cps)=>(alp.LockoutDurationSeconds ?? (int)ConfigConstants.DefaultAccountLockoutDuration.TotalSeconds) <= (cps ?? (int)ConfigConstants.DefaultAccountResetCounterPeriod.TotalSeconds))
				.WithMessage("Reset counter period must be same or greater than lockout duration.");
		}
	}
}
