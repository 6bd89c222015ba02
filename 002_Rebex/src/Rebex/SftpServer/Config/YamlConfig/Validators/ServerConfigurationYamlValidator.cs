/*
 * Top-level validator for the YAML server configuration; it composes the per-section validators
 * and applies each only when its section is present, so an omitted section raises no errors.
 */
using FluentValidation;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
    internal class ServerConfigurationYamlValidator : AbstractValidator<ServerConfigurationYaml>
    {
        public ServerConfigurationYamlValidator()
        {
            // RuleForEach runs the binding validator on every list entry separately, so errors are
            // reported per binding.
            RuleForEach(x => x.Bindings).SetValidator(new SftpBindingsYamlValidator())
                .Unless(x => x.Bindings == null);

            RuleFor(x => x.Logging).SetValidator(new LoggingSectionYamlValidator())
                .Unless(x => x.Logging == null);

            RuleFor(x => x.Security).SetValidator(new SecuritySectionYamlValidator())
                .Unless(x => x.Security == null);

            RuleFor(x => x.Ssh).SetValidator(new SshSectionYamlValidator())
                .Unless(x => x.Ssh == null);

            RuleFor(x => x.Users).SetValidator(new UsersSectionYamlValidator())
                .Unless(x => x.Users == null);
        }
    }
}
