/*
 * Checks every entry of the Allow and Deny lists: each must be non-empty and parse as an
 * IPAddressRange, with the failing text quoted in the message.
 */
using FluentValidation;
using NetTools;

namespace Rebex.SftpServer.AdminWeb.Models.Configuration.Validators
{
	public class IPFilterModelValidator : AbstractValidator<IPFilterModel>
	{
		public IPFilterModelValidator()
		{
			AddValidationRule(m => m.Allow);
			AddValidationRule(m => m.Deny);
		}

		/// <summary>
		/// Takes the list selector so both lists share one rule chain.
		/// </summary>
		private void AddValidationRule(System.Linq.Expressions.Expression<System.Func<IPFilterModel, System.Collections.Generic.IEnumerable<string>>> expr)
		{
			RuleForEach(expr)
				.NotEmpty()
				.Must(s => IPAddressRange.TryParse(s, out var _))
				.WithMessage((m, s) => $"Cannot parse IP address range \"{s}\"");
		}
	}
}
