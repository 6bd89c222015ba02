using Rebex.SftpServer.Util.Serialization;
using System.IO;
using System.Linq;
using System.Text;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config
{
    /// <summary>
    /// Defines the structure of the server configuration file.
    /// </summary>
    public class ServerConfiguration
    {
        /// <summary>
        /// A fresh configuration listens with one binding accepting both SFTP and SCP, so a file
        /// omitting bindings still serves clients.
        /// </summary>
        private SftpBindingSection[] _bindings = new SftpBindingSection[] { SftpBindingSection.CreateDefault() };
        private IPFilter _ipFilter = new();
        /// <summary>
        /// A copy of the default paths, so changing this instance's list never alters the shared
        /// static array.
        /// </summary>
        private string[] _keys = DefaultKeysProbingPaths.ToArray();
        private LoggingSection _logging = new();
        private SshSection _ssh = new();
        private SshShellSection _sshShell = new();
        private SshTunnellingSection _sshTunneling = new();
        private UsersSection _users = new();
        /// <summary>
        /// Host key files looked up by default, RSA first, then ECC.
        /// </summary>
        public static readonly string[] DefaultKeysProbingPaths = new string[] { PritemexPaths.RsaKeyPath, PritemexPaths.EccKeyPath };

        /// <summary>
        /// SFTP and SCP bindings.
        /// </summary>
        public SftpBindingSection[] Bindings { get => _bindings; set => _bindings = value; }

        /// <summary>
        /// IP filter configuration
        /// </summary>
        [YamlMember(Alias = "ipFilter")]
        public IPFilter IPFilter { get => _ipFilter; set => _ipFilter = value; }

        /// <summary>
        /// Keys loading configuration.
        /// </summary>
        public string[] Keys { get => _keys; set => _keys = value; }

        /// <summary>
        /// Logging configuration.
        /// </summary>
        public LoggingSection Logging { get => _logging; set => _logging = value; }

        /// <summary>
        /// SSH configuration.
        /// </summary>
        public SshSection Ssh { get => _ssh; set => _ssh = value; }

        /// <summary>
        /// SSH shell configuration.
        /// </summary>
        public SshShellSection SshShell { get => _sshShell; set => _sshShell = value; }

        /// <summary>
        /// SSH tunneling configuration.
        /// </summary>
        public SshTunnellingSection SshTunneling { get => _sshTunneling; set => _sshTunneling = value; }

        /// <summary>
        /// Users configuration.
        /// </summary>
        public UsersSection Users { get => _users; set => _users = value; }

        /// <summary>
        /// Loads <see cref="ServerConfiguration"/> from the default configuration file.
        /// </summary>
        /// <exception cref="FileNotFoundException">Configuration file not not found.</exception>
        public static ServerConfiguration Load()
        {
            // The missing file is logged with instructions and then thrown, so startup stops with
            // a readable message.
            if (!File.Exists(PritemexPaths.ConfigPath))
            {
                throw LoggingHelper.LogAsException(new FileNotFoundException("Configuration does not exist"), "Configuration file {path:l} does not exist. If this is a new installation, use {cmd:l} to create one or copy {from:l} to {to:l}.", PritemexPaths.ConfigDirectory + "/config.yaml", "pritemex.exe install", PritemexPaths.ConfigDirectory + "/config-default.yaml", PritemexPaths.ConfigDirectory + "/config.yaml");
            }

            // The default file is parsed without running the validator, unlike the other Parse
            // overloads whose validate flag defaults to true.
            return Parse(File.ReadAllText(PritemexPaths.ConfigPath), false);
        }

        /// <summary>
        /// Loads <see cref="ServerConfiguration"/> from provided <paramref name="configuration"/>.
        /// </summary>
        /// <param name="configuration">Serialized <see cref="ServerConfiguration"/> in YML format.</param>
        /// <returns>Deserialized instance.</returns>
        public static ServerConfiguration Parse(byte[] configuration)
        {
            // Bytes are decoded as UTF-8 and then validated by the string overload.
            using var ms = new MemoryStream(configuration);
            using var sr = new StreamReader(ms, Encoding.UTF8);
            return Parse(sr.ReadToEnd());
        }

        /// <summary>
        /// Loads <see cref="ServerConfiguration"/> from provided <paramref name="configuration"/>.
        /// </summary>
        /// <param name="configuration">Serialized <see cref="ServerConfiguration"/> in YML format.</param>
        /// <returns>Deserialized instance.</returns>
        public static ServerConfiguration Parse(string configuration, bool validate = true) => YamlParser.Deserialize<ServerConfiguration>(configuration, () => new ServerConfigurationNodeOverride(), validate ? new ConfigurationValidator() : null, "config.yaml");

        /// <summary>
        /// Converts this <see cref="ServerConfiguration"/> instance to YML.
        /// </summary>
        /// <returns>Serialized configuration in YML format.</returns>
        public string ToYaml() => YamlParser.Serialize<ServerConfiguration>(this);
    }
}
