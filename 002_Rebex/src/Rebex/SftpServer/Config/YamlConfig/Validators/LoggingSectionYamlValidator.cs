/*
 * Validates the logging section by running the log-section validator on the access and server
 * logs, each only when that section is present.
 */
using FluentValidation;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
    internal class LoggingSectionYamlValidator : AbstractValidator<LoggingSectionYaml>
    {
        public LoggingSectionYamlValidator()
        {
            RuleFor(x => x.Access).SetValidator(new LogSectionYamlValidator())
                .Unless(x => x.Access == null);

            RuleFor(x => x.Server).SetValidator(new LogSectionYamlValidator())
                .Unless(x => x.Server == null);
        }
    }
}
