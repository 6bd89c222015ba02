/*
 * Validates a user: a non-empty name, unique and well-formed path mappings, and, in the separate
 * name rule set, the configured username pattern.
 */
using System.Linq;
using FluentValidation;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;

internal class UserValidator : AbstractValidator<User>
{
    public const string NameRuleSet = "name";
    public const string DefaultRuleSet = "default";
    public const string DefaultAndNameRuleSets = DefaultRuleSet + "," + NameRuleSet;
    public const string ImplicitDefaultRuleSet = DefaultRuleSet;

    public UserValidator(ServerConfiguration cfg)
    {
        RuleSet(NameRuleSet, () => {
            // The pattern is read when the validator is built, and no rule is added if none is
            // configured.
            if (cfg.Users.UsernameRegex != null)
                RuleFor(u => u.Username).Matches(cfg.Users.UsernameRegex)
                    .WithMessage("Username does not match the configured pattern. Check your server settings.");
        });

        RuleFor(u => u.Username)
            .NotEmpty();

        RuleForEach(u => u.PathMappings)
            .Must((pm, pn) => !pm.PathMappings.Any(pl => pl != pn && string.Equals(pl.VirtualPath, pn.VirtualPath, System.StringComparison.InvariantCultureIgnoreCase)))
            .WithMessage("Virtual path has already been defined");

        RuleForEach(u => u.PathMappings)
            .SetValidator(new PathMappingValidator());
    }
}
