/*
 * Validates the SSH section of the YAML config with FluentValidation. Each listed encryption, key
 * exchange, MAC and host key algorithm must be one of three preset names or a name that
 * AlgorithmProvider reports. An optional software version must match a pattern and be 1 to 240
 * characters long. The four public rule helpers all go through CreateAlgRule, so they can be
 * applied to string collections in other validators too.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using Rebex.SftpServer.Config.ConfigFile;

namespace Rebex.SftpServer.Config.YamlConfig.Validators
{
    internal class SshSectionYamlValidator : AbstractValidator<SshSectionYaml>
    {
        public SshSectionYamlValidator()
        {
            EncryptionAlgRule(RuleForEach(x => x.EncryptionAlgorithms));
            KexAlgRule(RuleForEach(x => x.KexAlgorithms));
            MacAlgRule(RuleForEach(x => x.MacAlgorithms));
            HostKeyAlgRUle(RuleForEach(x => x.HostKeyAlgorithms));
            // A null version skips both rules; a non-null one must pass both the pattern and the 1
            // to 240 length check.
            RuleFor(x => x.SoftwareVersion)
                .Matches(ConfigConstants.SshSoftwareVersionRegex)
                .Unless(x => x.SoftwareVersion == null)
                .WithMessage(
                    "Custom software version must contain only alphanumeric characters, underscores (_) or periods (.)"
                );
            RuleFor(x => x.SoftwareVersion)
                .Length(1, 240)
                .Unless(x => x.SoftwareVersion == null);
        }

        private static void CreateAlgRule<T>(
            IRuleBuilderInitialCollection<T, string> ruleBuilder,
            string[] cmpAlgs,
            string algType
        )
        {
            // AllowedAlgs is enumerated again for each element checked, and the message lambda
            // receives the rejected value.
            ruleBuilder
                .Must(a => AllowedAlgs(cmpAlgs).Contains(a))
                .WithMessage((_, alg) => $"Unsupported {algType} algorithm: {alg}");
        }

        public static void EncryptionAlgRule<T>(IRuleBuilderInitialCollection<T, string> ruleBuilder)
        {
            // "arcfour" is added to the provider's list, and Union drops the duplicate if the
            // provider already lists it.
            CreateAlgRule(
                ruleBuilder,
                AlgorithmProvider.GetEncryptionAlgorithms().Union(new[] {"arcfour"}).ToArray(),
                "encryption"
            );
        }

        public static void KexAlgRule<T>(IRuleBuilderInitialCollection<T, string> ruleBuilder)
        {
            CreateAlgRule(ruleBuilder, AlgorithmProvider.GetKexAlgorithms(), "key exchange");
        }

        public static void MacAlgRule<T>(IRuleBuilderInitialCollection<T, string> ruleBuilder)
        {
            CreateAlgRule(ruleBuilder, AlgorithmProvider.GetMacAlgorithms(), "mac");
        }

        public static void HostKeyAlgRUle<T>(IRuleBuilderInitialCollection<T, string> ruleBuilder)
        {
            CreateAlgRule(ruleBuilder, AlgorithmProvider.GetHostKeyAlgorithms(), "host key");
        }


        /// <summary>
        /// Yields the three preset names first, then the given algorithms; Contains compares
        /// exactly and case-sensitively.
        /// </summary>
        private static IEnumerable<string> AllowedAlgs(string[] cmpSupportedAlgs)
        {
            yield return "__ALL";
            yield return "__MODERN";
            yield return "__INTERMEDIATE";

            foreach (var alg in cmpSupportedAlgs)
            {
                yield return alg;
            }
        }
    }
}
