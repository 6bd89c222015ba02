/*
 * Validates SSH settings: each entry of the host key, encryption, key exchange and MAC algorithm
 * lists goes through the rule builders of SshSectionYamlValidator, so both validators share
 * algorithm checks, and a custom software version is limited in characters and length.
 */
namespace Rebex.SftpServer.AdminWeb.Models.Configuration.Validators
{
	using FluentValidation;
	using Rebex.SftpServer.Config.ConfigFile;
	using Rebex.SftpServer.Config.RuntimeConfig;
	using Rebex.SftpServer.Config.YamlConfig.Validators;

	public class SshSectionModelValidator : FluentValidation.AbstractValidator<SshSection>
	{
		public SshSectionModelValidator()
		{
			SshSectionYamlValidator.HostKeyAlgRUle(RuleForEach(x => x.HostKeyAlgorithms));
			SshSectionYamlValidator.EncryptionAlgRule(RuleForEach(x => x.EncryptionAlgorithms));
			SshSectionYamlValidator.KexAlgRule(RuleForEach(x => x.KexAlgorithms));
			SshSectionYamlValidator.MacAlgRule(RuleForEach(x => x.MacAlgorithms));

			// Both SoftwareVersion rules are skipped when it is null or empty, which leaves it
			// unset; otherwise it must match the regex and hold 1 to 240 characters.
			RuleFor(x => x.SoftwareVersion)
				.Matches(ConfigConstants.SshSoftwareVersionRegex)
				.Unless(x => string.IsNullOrEmpty(x.SoftwareVersion))
				.WithMessage("Custom software version must contain only alphanumeric characters, underscores (_) or periods (.)");
			RuleFor(x => x.SoftwareVersion)
				.Length(1, 240)
				.Unless(x => string.IsNullOrEmpty(x.SoftwareVersion));
		}
	}
}
