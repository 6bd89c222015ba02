using FluentValidation;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using System.Linq;

class UserValidator : AbstractValidator<User>
{
	/// <summary>
	/// Name of rule set that contains Username regex validation rules.
	/// </summary>
	public const string NameRuleSet = "name";

	/// <summary>
	/// Name of rule set that contains all other validation rules, except Username regex.
	/// </summary>
	public const string DefaultRuleSet = "default";

	/// <summary>
	/// Comma-separated list of rule sets for running the default rules together with the username
	/// pattern check.
	/// </summary>
	public const string DefaultAndNameRuleSet = "default,name";
	public const string DefaultRuleSetName = "default";

	public UserValidator(ServerConfiguration serverConfig)
	{
		// These rules run only when a caller asks for the "name" rule set; a null pattern accepts
		// any name.
		RuleSet(NameRuleSet,
			() =>
			{
				if (serverConfig.Users.UsernameRegex != null)
				{
					RuleFor(u => u.Username)
						.Matches(serverConfig.Users.UsernameRegex)
							.WithMessage($"Username does not match the configured pattern. Check your server settings.");
				}
			});

		RuleFor(u => u.Username).NotEmpty();

		// visible path is unique
		RuleForEach(u => u.PathMappings)
			.Must((u, pm) => !u.PathMappings.Any(ei => !ReferenceEquals(ei, pm) &&
				string.Equals(ei.VirtualPath, pm.VirtualPath, System.StringComparison.InvariantCultureIgnoreCase)))
			.WithMessage("Virtual path has already been defined");

		RuleForEach(u => u.PathMappings)
			.SetValidator(new PathMappingValidator());
	}
}
