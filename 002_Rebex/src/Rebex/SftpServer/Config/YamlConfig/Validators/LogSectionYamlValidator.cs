/*
 * Validates one log section, rejecting a negative maximum file count; zero passes, and an absent
 * count skips the check.
 */
using FluentValidation;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
    internal class LogSectionYamlValidator : AbstractValidator<LoggingSectionYaml.LogSection>
    {
        public LogSectionYamlValidator()
        {
            RuleFor(x => x.MaxFileCount).GreaterThanOrEqualTo(0)
                .Unless(x => !x.MaxFileCount.HasValue);
        }
    }
}
