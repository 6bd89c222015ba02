/*
 * Validates the Access and Server log sections, each with its own LogSectionModelValidator, so
 * both obey the same MaxFileCount rule.
 */
namespace Rebex.SftpServer.AdminWeb.Models.Configuration.Validators
{
	public class LoggingSectionModelValidator : FluentValidation.AbstractValidator<LoggingSectionModel>
	{
		public LoggingSectionModelValidator()
		{
			RuleFor(x => x.Access).SetValidator(new LogSectionModelValidator());
			RuleFor(x => x.Server).SetValidator(new LogSectionModelValidator());
		}
	}
}
