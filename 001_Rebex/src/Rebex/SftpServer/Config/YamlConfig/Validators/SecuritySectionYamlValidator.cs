using FluentValidation;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
	/// <summary>
	/// FluentValidation validator for <see cref="SecuritySectionYaml"/> configuration.
	/// </summary>
	internal class SecuritySectionYamlValidator : AbstractValidator<SecuritySectionYaml>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SecuritySectionYamlValidator"/> class.
		/// </summary>
		public SecuritySectionYamlValidator()
		{
			// The lockout policy is optional; when present its settings and their mutual ordering
			// are checked.
			RuleFor(x => x.AccountLockoutPolicy).SetValidator(new AccountLockoutPolicyYamlValidator()).Unless(x => x.AccountLockoutPolicy == null);
		}
	}
}
