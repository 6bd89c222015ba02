/*
 * Maps the shell switch between its YAML and runtime forms; an omitted value means disabled, and
 * FromConfig compares against that same false.
 */
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Config.YamlConfig
{
	public class SshShellSectionYaml
	{
		public bool? Enabled { get; set; }

		public SshShellSection ToConfig()
		{
			return new SshShellSection()
			{
				Enabled = Enabled ?? false,
			};
		}

		public static SshShellSectionYaml FromConfig(SshShellSection sshShell)
		{
			return new SshShellSectionYaml()
			{
				Enabled = EquatableExtensions.NullIfEqual(false, sshShell.Enabled),
			};
		}
	}
}
