/*
 * Holds SSH settings as plain strings: the software version, the shell host name and lists of
 * encryption, host key, key exchange and MAC algorithm names. Every field starts null, and no
 * value is validated here.
 */
using Rebex.Net;
using Rebex.Security.Cryptography;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	public class SshSection
	{
		private string _shellHostname;
		private string _softwareVersion;
		private string[] _encryptionAlgs;
		private string[] _hostKeyAlgs;
		private string[] _kexAlgs;
		private string[] _macAlgs;

		public string SoftwareVersion
		{
			get => _softwareVersion;
			set => _softwareVersion = value;
		}

		public string[] EncryptionAlgorithms
		{
			get => _encryptionAlgs;
			set => _encryptionAlgs = value;
		}

		public string[] HostKeyAlgorithms
		{
			get => _hostKeyAlgs;
			set => _hostKeyAlgs = value;
		}


		public string[] KexAlgorithms
		{
			get => _kexAlgs;
			set => _kexAlgs = value;
		}

		public string[] MacAlgorithms
		{
			get => _macAlgs;
			set => _macAlgs = value;
		}

		public string ShellHostName
		{
			get => _shellHostname;
			set => _shellHostname = value;
		}
	}
}
