/*
 * Validates the users section: a password hash algorithm, when given, must be allowed by
 * ConfigConstants, and a salt size, when given, must be from 8 to 256 inclusive.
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
                .Must(algId => algId is { } ? ConfigConstants.IsAllowedPasswordHashAlgorithm(algId.Value) : true)
                .WithMessage("Password hash algorithm must be SHA256, SHA384 or SHA512");

            RuleFor(x => x.PasswordSaltSize)
                .InclusiveBetween(8, 256)
                .Unless(x => !x.PasswordSaltSize.HasValue);
        }
    }
}
