/*
 * Maps the YAML security section to a runtime SecuritySection; when no lockout policy is given, an
 * empty AccountLockoutPolicyYaml supplies its own values through ToRuntimeConfig.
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
			AccountLockoutPolicy accountLockout = (AccountLockoutPolicy ?? new AccountLockoutPolicyYaml()).ToRuntimeConfig();

			return new SecuritySection(accountLockout);
		}
	}
}
