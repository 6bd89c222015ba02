/*
 * Validates the SSH section of the YAML configuration with FluentValidation. Each listed
 * encryption, key exchange, MAC and host key algorithm must be one of three preset keywords or a
 * name that the access policy reports as supported. An optional custom software version must match
 * a pattern and be 1 to 240 characters long.
 */
using FluentValidation;
using Rebex.SftpServer.Config.ConfigFile;
using System.Collections.Generic;
using System.Linq;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
    internal class SshSectionYamlValidator : AbstractValidator<SshSectionYaml>
    {
        /// <summary>
        /// The three keywords come first, followed by the supported names, and the sequence is
        /// produced lazily each time it is enumerated.
        /// </summary>
        private static IEnumerable<string> AllowedAlgs(string[] supportedAlgs)
        {
            yield return "__ALL";
            yield return "__MODERN";
            yield return "__INTERMEDIATE";

            foreach (var supAlg in supportedAlgs)
            {
                yield return supAlg;
            }
        }

        /// <summary>
        /// The allowed set is enumerated anew for each element checked, and the error message names
        /// the algorithm type and the offending value.
        /// </summary>
        private static void CreateAlgRule<T>(IRuleBuilderInitialCollection<T, string> ruleBuilder, string[] cmpAlgs, string algType) =>
            ruleBuilder.Must(alg => AllowedAlgs(cmpAlgs).Contains(alg)).WithMessage((_, alg) => $"Unsupported {algType} algorithm: {alg}");

        /// <summary>
        /// Adds arcfour to the supported encryption list so that configurations naming it pass
        /// validation.
        /// </summary>
        public static void EncryptionAlgRule<T>(IRuleBuilderInitialCollection<T, string> ruleBuilder) =>
            CreateAlgRule(ruleBuilder, AccessPolicy.GetEncryptionAlgorithms().Union(new string[] { "arcfour" }).ToArray(), "encryption");

        public static void KexAlgRule<T>(IRuleBuilderInitialCollection<T, string> ruleBuilder) =>
            CreateAlgRule(ruleBuilder, AccessPolicy.GetKexAlgorithms(), "key exchange");

        public static void MacAlgRule<T>(IRuleBuilderInitialCollection<T, string> ruleBuilder) =>
            CreateAlgRule(ruleBuilder, AccessPolicy.GetMacAlgorithms(), "mac");

        public static void HostKeyAlgRUle<T>(IRuleBuilderInitialCollection<T, string> ruleBuilder) =>
            CreateAlgRule(ruleBuilder, AccessPolicy.GetHostKeyAlgorithms(), "host key");

        public SshSectionYamlValidator()
        {
            EncryptionAlgRule(RuleForEach(x => x.EncryptionAlgorithms));
            KexAlgRule(RuleForEach(x => x.KexAlgorithms));
            MacAlgRule(RuleForEach(x => x.MacAlgorithms));
            HostKeyAlgRUle(RuleForEach(x => x.HostKeyAlgorithms));

            RuleFor(x => x.SoftwareVersion)
                .Matches(ConfigConstants.SshSoftwareVersionRegex)
                .WithMessage("Custom software version must contain only alphanumeric characters, underscores (_) or periods (.)")
                .Unless(x => x.SoftwareVersion == null);

            RuleFor(x => x.SoftwareVersion)
                .Length(1, 240)
                .Unless(x => x.SoftwareVersion == null);
        }
    }
}
