/*
 * Checks YAML account lockout settings: a non-negative failure threshold, positive lockout and
 * reset periods, and a reset period no shorter than the lockout duration.
 */
using FluentValidation;
using Rebex.SftpServer.Config.ConfigFile;
using Rebex.SftpServer.Config.YamlConfig;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
  

    internal class AccountLockoutPolicyYamlValidator : AbstractValidator<AccountLockoutPolicyYaml>
    {
        public AccountLockoutPolicyYamlValidator()
        {
            RuleFor(x => x.Threshold).GreaterThanOrEqualTo(0)
                .Unless(x => x == null);

            RuleFor(x => x.LockoutDurationSeconds).GreaterThan(0)
                .Unless(x => x == null);

            RuleFor(x => x.ResetCounterPeriodSeconds).GreaterThan(0)
                .Unless(x => x == null);

            // Missing values fall back to the default constants before comparing, so this runs
            // even when either is omitted; e.g. lockout 600 with reset 300 fails, 600 with 600
            // passes.
            RuleFor(x => x.ResetCounterPeriodSeconds)
                .Must((alp, cps) => 
                      (alp.LockoutDurationSeconds ?? (int)ConfigConstants.DefaultAccountLockoutDuration.TotalSeconds)
                      <= (cps ?? (int)ConfigConstants.DefaultAccountResetCounterPeriod.TotalSeconds))
                .WithMessage("Reset counter period must be same or greater than lockout duration.");
        }
    }

}
