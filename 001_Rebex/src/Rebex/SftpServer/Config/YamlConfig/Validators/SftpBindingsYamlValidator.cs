/*
 * Checks one binding: a given port must be 1 to 65535, and a given address must not be empty.
 */
using FluentValidation;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
	internal class SftpBindingsYamlValidator : AbstractValidator<SftpBindingSectionYaml>
	{
		public SftpBindingsYamlValidator()
		{
			RuleFor(b => b.Port).InclusiveBetween(1, 65535).Unless(b => !b.Port.HasValue);
			RuleFor(b => b.Address).NotEmpty().Unless(b => b.Address == null);
		}
	}
}
