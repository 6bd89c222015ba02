/*
 * Rejects a configuration with no bindings, or with any binding whose port is zero.
 */
using FluentValidation;

namespace Rebex.SftpServer.AdminWeb.Configuration
{
    public class WebConfigurationValidator : AbstractValidator<WebConfiguration>
    {
        public WebConfigurationValidator() {
            RuleForEach(x => x.Bindings).SetValidator(new BindingValidator());
            RuleFor(x => x.Bindings)
                .NotEmpty()
                .WithMessage("Server has no HTTP/HTTPS bindings");
        }

        public class BindingValidator : AbstractValidator<Binding> {
            public BindingValidator() {
                // Port is the only property checked for each binding, so a null Hostname is caught
                // only when Binding.GetEndpoints throws.
                RuleFor(x => x.Port)
                    .NotEqual(0)
                    .WithMessage("Port 0 cannot be user for HHTP/HTTPS binding")
                    ;
            }
        }
    }
}
