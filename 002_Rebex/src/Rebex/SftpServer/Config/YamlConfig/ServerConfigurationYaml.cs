/*
 * Converts the whole deserialized YAML document into a ServerConfiguration and replaces every
 * absent section with its defaults, so even an empty document yields a complete configuration.
 */
using Rebex.SftpServer.Config.RuntimeConfig;
using System.Linq;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config.YamlConfig
{
	public class ServerConfigurationYaml
	{
		public SftpBindingSectionYaml[] Bindings { get; set; }

		[YamlMember(Alias = "ipFilter")]
		public IPFilterYaml IPFilter { get; set; }

		public string[] Keys { get; set; }

		public LoggingSectionYaml Logging { get; set; }

		[YamlMember(Alias = "security")]
		public SecuritySectionYaml Security { get; set; }

		public SshSectionYaml Ssh { get; set; }

		public SshShellSectionYaml SshShell { get; set; }

		public SshTunnellingSectionYaml SshTunneling { get; set; }

		public UsersSectionYaml Users { get; set; }

		public ServerConfiguration ToConfiguration()
		{
			// The lockout policy is read straight from the security section rather than through
			// SecuritySectionYaml.ToRuntimeConfig; a missing section and a missing policy both end
			// as an empty policy object.
			var defaultAccountLockoutPolicy = (Security ?? new SecuritySectionYaml()).AccountLockoutPolicy ?? new AccountLockoutPolicyYaml();

			// Null and empty both fall back to the single default binding. Keys below behaves
			// differently: it keeps an empty array as given, because only null selects
			// DefaultKeysProbingPaths.
			var bindings = (Bindings == null || Bindings.Length == 0) ? new[] { ConfigFile.ConfigConstants.DefaultSftpBinding } : Bindings.Select(b => b.ToConfig()).ToArray();
			return new ServerConfiguration()
			{
				AccountLockoutPolicy = defaultAccountLockoutPolicy.ToRuntimeConfig(),
				Bindings = bindings,
				IPFilter = IPFilter?.ToIPFilter() ?? new IPFilter(),
				Keys = Keys ?? ServerConfiguration.DefaultKeysProbingPaths,
				Logging = (Logging ?? new LoggingSectionYaml()).ToConfig(),
				Ssh = (Ssh ?? new SshSectionYaml()).ToConfig(),
				SshShell = (SshShell ?? new SshShellSectionYaml()).ToConfig(),
				SshTunneling = (SshTunneling ?? new SshTunnellingSectionYaml()).ToConfig(),
				Users = (Users ?? new UsersSectionYaml()).ToConfig(),
			};
		}
	}
}
