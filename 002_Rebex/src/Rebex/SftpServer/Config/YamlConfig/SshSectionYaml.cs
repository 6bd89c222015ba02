/*
 * Converts the SSH section between its YAML and runtime forms. ToConfig runs each of the four
 * algorithm lists through SelectAlgorithms with its own catalog and default names. FromConfig
 * copies the runtime lists back as they are and passes the two strings through NullIfWhiteSpace.
 */
using Rebex.SftpServer.Config.ConfigFile;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Config.YamlConfig
{
	public class SshSectionYaml
	{
		public string SoftwareVersion { get; set; }

		public string[] EncryptionAlgorithms { get; set; }

		public string[] HostKeyAlgorithms { get; set; }

		public string[] KexAlgorithms { get; set; }

		public string[] MacAlgorithms { get; set; }

		public string ShellHostName { get; set; }

		public SshSection ToConfig()
		{
			// SoftwareVersion and ShellHostName are copied without any default, so they stay null
			// when omitted.
			return new SshSection()
			{
				SoftwareVersion = this.SoftwareVersion,
				EncryptionAlgorithms = SelectAlgorithms(this.EncryptionAlgorithms, ConfigConstants.DefaultEncryptionAlgsNonExpanded, AlgorithmSuites.Encryption),
				KexAlgorithms = SelectAlgorithms(this.KexAlgorithms, ConfigConstants.DefaultKexAlgsNonExpanded, AlgorithmSuites.Kex),
				MacAlgorithms = SelectAlgorithms(this.MacAlgorithms, ConfigConstants.DefaultMacAlgsNonExpanded, AlgorithmSuites.Mac),
				HostKeyAlgorithms = SelectAlgorithms(this.HostKeyAlgorithms, ConfigConstants.DefaultHostKeyAlgsNonExpanded, AlgorithmSuites.HostKey),
				ShellHostName = this.ShellHostName,
			};
		}

		public static SshSectionYaml FromConfig(SshSection config)
		{
			return new SshSectionYaml()
			{
				EncryptionAlgorithms = config.EncryptionAlgorithms,
				HostKeyAlgorithms = config.HostKeyAlgorithms,
				KexAlgorithms = config.KexAlgorithms,
				MacAlgorithms = config.MacAlgorithms,
				ShellHostName = StringExtensions.NullIfWhiteSpace(config.ShellHostName),
				SoftwareVersion = StringExtensions.NullIfWhiteSpace(config.SoftwareVersion),
			};
		}

		/// <summary>
		/// Null and empty lists are treated alike and replaced by the default names. Both paths go
		/// through suite.ExpandNames, so custom lists and default lists are handled the same way.
		/// </summary>
		internal static string[] SelectAlgorithms(string[] algs, string[] def, AlgorithmCatalog suite)
		{
			if (algs is null || algs.Length == 0) return suite.ExpandNames(def);
			return suite.ExpandNames(algs);
		}
	}
}
