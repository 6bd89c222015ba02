/*
 * Builds the admin-side configuration model from the parsed YAML file and turns it back into YAML.
 * FromYamlConfig substitutes an empty YAML object for each missing section before converting, so
 * every section property is built from either the file or an empty section. The SSH and shell
 * sections are held as runtime configuration objects through their own ToConfig and FromConfig
 * conversions. The other sections use the admin models in this folder.
 */
using System;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Config.YamlConfig;

namespace Rebex.SftpServer.AdminWeb.Models.Configuration {
	public class ServerConfigurationModel {
		/// <summary>
		/// Like the other sections, this field starts as an empty policy. FromYamlConfig always
		/// assigns it.
		/// </summary>
		private AccountLockoutPolicyModel accountLockout = AccountLockoutPolicyModel.FromYaml(null);
		private SftpBindingSectionModel[] bindings = Array.Empty<SftpBindingSectionModel>();
		private IPFilterModel iPFilter = new IPFilterModel();
		private string[] keys = Array.Empty<string>();
		private LoggingSectionModel logging = new LoggingSectionModel();
		private SshSection ssh = new SshSection();
		private SshShellSection sshShell = new SshShellSection();
		private SshTunnellingSectionModel sshTunneling = new SshTunnellingSectionModel();
		private UsersSectionModel users = new UsersSectionModel();

		public static ServerConfigurationModel FromYamlConfig(ServerConfigurationYaml yaml) {
			if (yaml == null)
				throw new ArgumentNullException(nameof(yaml));

			return new ServerConfigurationModel {
				AccountLockout = AccountLockoutPolicyModel.FromYaml(yaml.Security?.AccountLockoutPolicy),
				Bindings = ArrayExtensions.SelectOrEmpty(yaml.Bindings, SftpBindingSectionModel.FromYaml),
				IPFilter = IPFilterModel.FromYaml(yaml.IPFilter ?? new IPFilterYaml()),
				Keys = ArrayExtensions.EmptyIfNull(yaml.Keys),
				Logging = LoggingSectionModel.FromYaml(yaml.Logging ?? new LoggingSectionYaml()),
				Ssh = (yaml.Ssh ?? new SshSectionYaml()).ToConfig(),
				Users = UsersSectionModel.FromYaml(yaml.Users ?? new UsersSectionYaml()),
				SshShell = (yaml.SshShell ?? new SshShellSectionYaml()).ToConfig(),
				SshTunneling = SshTunnellingSectionModel.FromYaml(yaml.SshTunneling ?? new SshTunnellingSectionYaml())
			};
		}

		public ServerConfigurationYaml ToYaml() {
			// Computed before the object initializer so its null check can choose between a new
			// SecuritySectionYaml and no Security section at all; null means none of the three
			// lockout values is set.
			var accessLockout = AccountLockout.ToYaml();
			return new ServerConfigurationYaml {
				Bindings = ArrayExtensions.SelectArray(Bindings, b => b.ToYaml()),
				IPFilter = IPFilter.ToYaml(),
				Keys = ArrayExtensions.NullIfEmpty(Keys),
				Logging = Logging.ToYaml(),
				Users = Users.ToYaml(),
				Security = accessLockout != null ? new SecuritySectionYaml(accessLockout) : null,
				Ssh = SshSectionYaml.FromConfig(Ssh),
				SshShell = SshShellSectionYaml.FromConfig(SshShell),
				SshTunneling = SshTunneling.ToYaml()
			};
		}

		public AccountLockoutPolicyModel AccountLockout { get => accountLockout; set => accountLockout = value; }

		public SftpBindingSectionModel[] Bindings { get => bindings; set => bindings = value; }

		public IPFilterModel IPFilter { get => iPFilter; set => iPFilter = value; }

		public string[] Keys { get => keys; set => keys = value; }

		public LoggingSectionModel Logging { get => logging; set => logging = value; }

		public SshSection Ssh { get => ssh; set => ssh = value; }

		public SshShellSection SshShell { get => sshShell; set => sshShell = value; }

		public SshTunnellingSectionModel SshTunneling { get => sshTunneling; set => sshTunneling = value; }

		public UsersSectionModel Users { get => users; set => users = value; }
	}
}
