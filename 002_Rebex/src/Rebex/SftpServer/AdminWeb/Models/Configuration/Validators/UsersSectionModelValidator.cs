/*
 * Validates user settings: a username pattern must compile as a .NET Regex, and a salt size, when
 * set, must be 8 to 256 inclusive, so 4 fails while 8 passes.
 */
namespace Rebex.SftpServer.AdminWeb.Models.Configuration.Validators
{
	using System.Text.RegularExpressions;
	using FluentValidation;

	public class UsersSectionModelValidator : AbstractValidator<UsersSectionModel>
	{
		public UsersSectionModelValidator()
		{
			RuleFor(m => m.UsernameRegex).Must(r =>
			{
				// Any constructor exception counts as invalid instead of escaping validation.
				try
				{
					_ = new Regex(r);
					return true;
				}
				catch
				{
					return false;
				}
			})
				.Unless(r => string.IsNullOrEmpty(r.UsernameRegex))
				.WithMessage("Invalid regular expression");
			RuleFor(m => m.PasswordSaltSize)
				.InclusiveBetween(8, 256)
				.Unless(m => !m.PasswordSaltSize.HasValue);
		}
	}
}
