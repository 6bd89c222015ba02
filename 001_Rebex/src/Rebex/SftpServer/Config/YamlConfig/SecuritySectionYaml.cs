/*
 * Wraps the account lockout policy from YAML and converts it into a runtime security section.
 */
using Rebex.SftpServer.Config.RuntimeConfig;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config.YamlConfig
{
    public class SecuritySectionYaml
    {
        public SecuritySectionYaml() { }

        public SecuritySectionYaml(AccountLockoutPolicyYaml accountLockout)
        {
            AccountLockoutPolicy = accountLockout;
        }

        public AccountLockoutPolicyYaml AccountLockoutPolicy { get; set; }

        public SecuritySection ToRuntimeConfig()
        {
            // An absent policy falls back to a newly constructed one, so that object's own
            // defaults apply during conversion.
            var accountLockoutPolicy = this.AccountLockoutPolicy ?? new AccountLockoutPolicyYaml();

            return new SecuritySection(accountLockoutPolicy.ToRuntimeConfig());
        }
    }
}
