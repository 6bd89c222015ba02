using Rebex.Security.Cryptography;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config
{
    /// <summary>
    /// SSH protocol settings. Each algorithm list starts with the single entry "__INTERMEDIATE"
    /// rather than naming algorithms; a configured list replaces that entry entirely.
    /// </summary>
    public class SshSection
    {
        /// <summary>
        /// Left null, the library's own version string is used.
        /// </summary>
        private string _softwareVersion;
        private string[] _encryptionAlgorithms = new string[] { "__INTERMEDIATE" };
        private string[] _hostKeyAlgorithms = new string[] { "__INTERMEDIATE" };
        private string[] _kexAlgorithms = new string[] { "__INTERMEDIATE" };
        private string[] _macAlgorithms = new string[] { "__INTERMEDIATE" };
        /// <summary>
        /// Null leaves the shell host name at its default.
        /// </summary>
        private string _shellHostName;

        /// <summary>
        /// Sets a custom version string of the SSH server.
        /// Default is the string used by the underlying Rebex SFTP library.
        /// </summary>
        public string SoftwareVersion { get => _softwareVersion; set => _softwareVersion = value; }

        /// <summary>
        /// Supported encryption algorithms.
        /// </summary>
        public string[] EncryptionAlgorithms { get => _encryptionAlgorithms; set => _encryptionAlgorithms = value; }

        /// <summary>
        /// Supported host key algorithms.
        /// </summary>
        public string[] HostKeyAlgorithms { get => _hostKeyAlgorithms; set => _hostKeyAlgorithms = value; }

        /// <summary>
        /// Supported key exchange algorithms.
        /// </summary>
        public string[] KexAlgorithms { get => _kexAlgorithms; set => _kexAlgorithms = value; }

        /// <summary>
        /// Supported mac algorithms.
        /// </summary>
        public string[] MacAlgorithms { get => _macAlgorithms; set => _macAlgorithms = value; }

        /// <summary>
        /// Custom host name used in shell mode.
        /// </summary>
        public string ShellHostName { get => _shellHostName; set => _shellHostName = value; }
    }
}
