/*
 * Holds the root of the YAML configuration and converts it in one step into the runtime
 * ServerConfiguration. Every section is optional. ToConfiguration replaces any absent section with
 * an empty instance of its YAML type, so the defaults come from each section's own conversion
 * method.
 */
using Rebex.SftpServer.Config.RuntimeConfig;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config.YamlConfig
{
    public class ServerConfigurationYaml
    {
        /// <summary>
        /// Configuration of SFTP protocol + SCP
        /// </summary>
        public SftpBindingSectionYaml[] Bindings { get; set; }

        [YamlMember(Alias = "ipFilter")]
        public IPFilterYaml IPFilter { get; set; }

        public string[] Keys { get; set; }

        [YamlMember(Alias = "security")]
        public SecuritySectionYaml Security { get; set; }

        public LoggingSectionYaml Logging { get; set; }

        public SshSectionYaml Ssh { get; set; }

        public SshShellSectionYaml SshShell { get; set; }

        public SshTunnellingSectionYaml SshTunneling { get; set; }

        public UsersSectionYaml Users { get; set; }

        public ServerConfiguration ToConfiguration()
        {
            // Bindings are used only when they form a non-empty array; null or empty falls back to
            // the single default SFTP binding. Keys behaves differently and keeps an explicit
            // empty array, because only null selects the default probing paths.
            return new ServerConfiguration()
            {
                AccountLockoutPolicy = this.Security?.AccountLockoutPolicy?.ToRuntimeConfig() ?? new AccountLockoutPolicyYaml().ToRuntimeConfig(),
                Bindings = Bindings?.Length > 0 == true
                    ? ArrayExtensions.Select(Bindings, b => b.ToConfig())
                    : new[] { ConfigFile.ConfigConstants.DefaultSftpBinding },
                IPFilter = (IPFilter?.ToIPFilter() ?? new IPFilter()),
                Keys = Keys ?? ServerConfiguration.DefaultKeysProbingPaths,
                Logging = (Logging ?? new LoggingSectionYaml()).ToConfig(),
                Ssh = (Ssh ?? new SshSectionYaml()).ToConfig(),
                SshShell = (SshShell ?? new SshShellSectionYaml()).ToConfig(),
                SshTunneling = (SshTunneling ?? new SshTunnellingSectionYaml()).ToConfig(),
                Users = (Users ?? new UsersSectionYaml()).ToConfig()
            };
        }
    }
}
