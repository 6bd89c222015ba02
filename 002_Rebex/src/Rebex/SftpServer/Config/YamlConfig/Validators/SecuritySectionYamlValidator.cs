/*
 * Validates the security section by passing its account lockout policy, when one is given, to the
 * lockout policy validator.
 */
using FluentValidation;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
    internal class SecuritySectionYamlValidator : AbstractValidator<SecuritySectionYaml>
    {
        public SecuritySectionYamlValidator()
        {
            RuleFor(x => x.AccountLockoutPolicy).SetValidator(new AccountLockoutPolicyYamlValidator())
                .Unless(x => x.AccountLockoutPolicy == null);
        }
    }
}
