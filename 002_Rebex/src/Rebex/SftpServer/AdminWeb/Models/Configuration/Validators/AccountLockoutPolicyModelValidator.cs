/*
 * Validates account lockout settings: the threshold may be zero or more, both durations must be
 * positive, and the reset counter period may not be shorter than the lockout duration.
 */
using FluentValidation;
using Rebex.SftpServer.Config.ConfigFile;

namespace Rebex.SftpServer.AdminWeb.Models.Configuration.Validators
{
	public class AccountLockoutPolicyModelValidator : FluentValidation.AbstractValidator<AccountLockoutPolicyModel>
	{
		public AccountLockoutPolicyModelValidator()
		{
			RuleFor(x => x.Threshold)
				.GreaterThanOrEqualTo(0)
				.Unless(x => x == null);
			RuleFor(x => x.LockoutDurationSeconds)
				.GreaterThan(0)
				.Unless(x => x == null);
			RuleFor(x => x.ResetCounterPeriodSeconds)
				.GreaterThan(0)
				.Unless(x => x == null);
			// Unset values fall back to the configured defaults before comparing, so the check
			// applies even when only one is given; e.g. lockout 600 with reset 300 fails (600 >
			// 300), while 300 and 600 pass.
			RuleFor(x => x.ResetCounterPeriodSeconds)
				.Must((alp, cps) =>
				{
					int lockoutDurationSeconds = alp.LockoutDurationSeconds ?? (int)ConfigConstants.DefaultAccountLockoutDuration.TotalSeconds;
					int resetCounterPeriodSeconds = cps ?? (int)ConfigConstants.DefaultAccountResetCounterPeriod.TotalSeconds;
					return lockoutDurationSeconds <= resetCounterPeriodSeconds;
				})
				.WithMessage("Reset counter period must be same or greater than lockout duration.");
		}
	}
}
