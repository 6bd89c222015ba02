/*
 * Maps the SSH section between its YAML form and the runtime SshSection in both directions.
 * ToConfig expands each algorithm list through its matching algorithm suite and falls back to the
 * built-in defaults when a list is absent or empty. FromConfig copies the algorithm lists as they
 * are and turns blank host name and version strings into null.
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

        /// <summary>
        /// SoftwareVersion and ShellHostName pass through unchanged, null included; only the four
        /// algorithm lists are resolved.
        /// </summary>
        public SshSection ToConfig()
        {
            return new SshSection()
            {
                SoftwareVersion = SoftwareVersion,
                EncryptionAlgorithms = ResolveAlgorithms(EncryptionAlgorithms, ConfigConstants.DefaultEncryptionAlgsNonExpanded,
                    AlgorithmSuites.Encryption),
                KexAlgorithms = ResolveAlgorithms(KexAlgorithms, ConfigConstants.DefaultKexAlgsNonExpanded,
                    AlgorithmSuites.Kex),
                MacAlgorithms = ResolveAlgorithms(MacAlgorithms, ConfigConstants.DefaultMacAlgsNonExpanded,
                    AlgorithmSuites.Mac),
                HostKeyAlgorithms =
                    ResolveAlgorithms(HostKeyAlgorithms, ConfigConstants.DefaultHostKeyAlgsNonExpanded,
                        AlgorithmSuites.HostKey),
                ShellHostName = ShellHostName
            };
        }

        /// <summary>
        /// Algorithm lists are copied without undoing the expansion that ToConfig applied. A round
        /// trip through ToConfig and then FromConfig therefore gives the expanded names, not the
        /// originals.
        /// </summary>
        public static SshSectionYaml FromConfig(SshSection config)
        {
            return new SshSectionYaml()
            {
                EncryptionAlgorithms = config.EncryptionAlgorithms,
                HostKeyAlgorithms = config.HostKeyAlgorithms,
                KexAlgorithms = config.KexAlgorithms,
                MacAlgorithms = config.MacAlgorithms,
                ShellHostName = StringNullExtensions.NullIfWhiteSpace(config.ShellHostName),
                SoftwareVersion = StringNullExtensions.NullIfWhiteSpace(config.SoftwareVersion)
            };
        }

        /// <summary>
        /// Null and empty are treated alike, and both select the default list, so an explicit empty
        /// list still yields the expanded defaults. The suite expands whichever list is chosen.
        /// </summary>
        internal static string[] ResolveAlgorithms(string[] algs, string[] def, AlgorithmSet suite)
        {
            if (algs == null || algs.Length == 0)
                return suite.ExpandNames(def);
            return suite.ExpandNames(algs);
        }
    }
}
