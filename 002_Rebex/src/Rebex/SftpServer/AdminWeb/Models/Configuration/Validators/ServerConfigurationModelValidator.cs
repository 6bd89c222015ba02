/*
 * Validates a whole server configuration with FluentValidation, passing each section to its own
 * validator. Bindings are checked one at a time and then as a set. Only when every binding is
 * individually valid is each one resolved to IP endpoints, and any binding that overlaps another
 * gets a failure at its own index. The nested binding validator checks that a non-blank address
 * resolves and that a given port lies between 1 and 65535.
 */
using System.Linq;
using System.Threading.Tasks;
using FluentValidation;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.AdminWeb.Models.Configuration.Validators
{
    public class ServerConfigurationModelValidator : AbstractValidator<ServerConfigurationModel>
    {
        public ServerConfigurationModelValidator()
        {
            RuleForEach(x => x.Bindings)
                .SetValidator(new SftpBindingSectionModelValidator());
            RuleFor(x => x.Logging)
                .SetValidator(new LoggingSectionModelValidator());
            RuleFor(x => x.Users)
                .SetValidator(new UsersSectionModelValidator());
            RuleFor(x => x.AccountLockout)
                .SetValidator(new AccountLockoutPolicyModelValidator());
            RuleFor(x => x.Ssh)
                .SetValidator(new SshSectionModelValidator());
            RuleFor(x => x.Bindings)
                .CustomAsync(async (bindings, context, ct) =>
                {
                    // The per-binding rules run again here so that the overlap check starts only
                    // when every binding passes. An unresolvable address therefore never reaches
                    // the resolution below.
                    var bindingValidator = new SftpBindingSectionModelValidator();
                    var bindingValidationResults =
                        await Task.WhenAll(bindings.Select(b => bindingValidator.ValidateAsync(b)))
                            .ConfigureAwait(false);
                    if (bindingValidationResults.Any(bindingValidationResult => !bindingValidationResult.IsValid))
                        return;

                    var parsedEndpointTasks = bindings.Select(b => NetworkEndPoints.ResolveEndPoints(b.ToEndPoint()));
                    var resolvedEndpointBindings = await Task.WhenAll(parsedEndpointTasks);
                    // Returns the index and endpoint of each binding whose resolved endpoints
                    // clash with another binding's.
                    var overlappingEndpointBindingsIndices = NetworkEndPoints.DeduplicateEndPoints(resolvedEndpointBindings);
                    foreach (var (index, ipEndPoint) in overlappingEndpointBindingsIndices)
                    {
                        // The failure path names the collection index, such as
                        // Bindings[2].Address, so the error belongs to that binding's Address
                        // field rather than to the whole list.
                        context.AddFailure($"Bindings[{index}].Address",
                            $"Binding {ipEndPoint} overlaps with another defined above.");
                    }
                });
            RuleFor(x => x.IPFilter)
                .SetValidator(new IPFilterModelValidator());
        }

        public class SftpBindingSectionModelValidator : AbstractValidator<SftpBindingSectionModel>
        {
            public SftpBindingSectionModelValidator()
            {
                RuleFor(b => b.Address)
                    .MustAsync(async (addr, ct) =>
                    {
                        var endpoint = NetworkEndPoints.ParseEndPoint(addr, 0);
                        var endpoints = await NetworkEndPoints.ResolveEndPoints(endpoint);
                        // A null result from resolution means the host name could not be resolved.
                        return endpoints != null;
                    })
                    .Unless(b => string.IsNullOrWhiteSpace(b.Address))
                    .WithMessage("Unable to resolve hostname");
                RuleFor(b => b.Port)
                    .InclusiveBetween(1, 65535)
                    .Unless(p => !p.Port.HasValue);
            }
        }
    }
}
