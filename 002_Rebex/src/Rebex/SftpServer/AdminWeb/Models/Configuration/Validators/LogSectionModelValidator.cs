/*
 * Validates one log section: MaxFileCount, when set, must be zero or more, and an unset count
 * passes.
 */
namespace Rebex.SftpServer.AdminWeb.Models.Configuration.Validators
{
	using FluentValidation;

	public class LogSectionModelValidator : AbstractValidator<LoggingSectionModel.LogSection>
	{
		public LogSectionModelValidator()
		{
			RuleFor(x => x.MaxFileCount)
				.GreaterThanOrEqualTo(0)
				.Unless(x => !x.MaxFileCount.HasValue);
		}
	}
}
