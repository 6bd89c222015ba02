/*
 * Validates the access and server log sections with the same per-section rules, and skips
 * whichever section is absent.
 */
using FluentValidation;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
	internal class LoggingSectionYamlValidator : AbstractValidator<LoggingSectionYaml>
	{
		public LoggingSectionYamlValidator()
		{
			RuleFor(x => x.Access).SetValidator(new LogSectionYamlValidator()).Unless(x => x.Access == null);
			RuleFor(x => x.Server).SetValidator(new LogSectionYamlValidator()).Unless(x => x.Server == null);
		}
	}
}
