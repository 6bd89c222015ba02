/*
 * Checks the users section: an optional password hash algorithm must be one that ConfigConstants
 * allows, and an optional salt size must lie between 8 and 256 inclusive. Unset values pass.
 */
using FluentValidation;
using Rebex.SftpServer.Config.ConfigFile;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
    internal class UsersSectionYamlValidator : AbstractValidator<UsersSectionYaml>
    {
        public UsersSectionYamlValidator()
        {
            RuleFor(x => x.PasswordHashAlgorithm)
                .Must(algId =>
                    !algId.HasValue ||
                    ConfigConstants.IsAllowedPasswordHashAlgorithm(algId.Value)
                )
                .WithMessage("Password hash algorithm must be SHA256, SHA384 or SHA512");
            // For example, 8 and 256 pass, while 7 fails.
            RuleFor(x => x.PasswordSaltSize)
                .InclusiveBetween(8, 256)
                .Unless(x => !x.PasswordSaltSize.HasValue);
        }
    }
}
