/*
 * Rejects a negative maximum log file count, and leaves an unset count unchecked.
 */
using FluentValidation;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
	internal class LogSectionYamlValidator : AbstractValidator<LoggingSectionYaml.LogSection>
	{
		public LogSectionYamlValidator()
		{
			RuleFor(x => x.MaxFileCount).GreaterThanOrEqualTo(0).Unless(x => !x.MaxFileCount.HasValue);
		}
	}
}
