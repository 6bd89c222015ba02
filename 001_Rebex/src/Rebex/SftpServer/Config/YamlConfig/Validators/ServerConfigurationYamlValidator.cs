using FluentValidation;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
	/// <summary>
	/// FluentValidation validator for <see cref="ServerConfigurationYaml"/> configuration.
	/// </summary>
	internal class ServerConfigurationYamlValidator : AbstractValidator<ServerConfigurationYaml>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ServerConfigurationYamlValidator"/> class.
		/// </summary>
		public ServerConfigurationYamlValidator()
		{
			// Each binding is validated on its own; a missing bindings list skips the check. The
			// other sections below are likewise optional and validated only when present.
			RuleForEach(x => x.Bindings).SetValidator(new SftpBindingsYamlValidator()).Unless(x => x.Bindings == null);
			RuleFor(x => x.Logging).SetValidator(new LoggingSectionYamlValidator()).Unless(x => x.Logging == null);
			RuleFor(x => x.Security).SetValidator(new SecuritySectionYamlValidator()).Unless(x => x.Security == null);
			RuleFor(x => x.Ssh).SetValidator(new SshSectionYamlValidator()).Unless(x => x.Ssh == null);
			RuleFor(x => x.Users).SetValidator(new UsersSectionYamlValidator()).Unless(x => x.Users == null);
		}
	}
}
