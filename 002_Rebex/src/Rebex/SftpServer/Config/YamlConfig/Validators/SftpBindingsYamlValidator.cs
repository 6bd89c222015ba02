/*
 * Validates one SFTP binding: a port, when given, must lie in 1–65535 (0 fails), and an address,
 * when given, must not be empty.
 */
using FluentValidation;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
    internal class SftpBindingsYamlValidator : AbstractValidator<SftpBindingSectionYaml>
    {
        public SftpBindingsYamlValidator()
        {
            RuleFor(b => b.Port).InclusiveBetween(1, 65535)
                .Unless(b => !b.Port.HasValue);
            RuleFor(b => b.Address).NotEmpty()
                .Unless(b => b.Address == null);
        }        
    }

}
