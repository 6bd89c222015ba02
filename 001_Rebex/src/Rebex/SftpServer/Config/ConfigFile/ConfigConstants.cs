/*
 * Holds the built-in defaults and validation rules for server configuration: log levels, the
 * default SSH binding and tunneling endpoint, SSH algorithm lists, lockout settings, and the
 * patterns and messages used to check usernames, software versions and password hash algorithms.
 * ServerConfiguration reads the log-level and log-count defaults to build its default logging
 * section, and each error message describes the check it pairs with.
 */
using System;
using DasMulli.Win32.ServiceUtils;
using Rebex.Net;
using Rebex.Security.Cryptography;
using Serilog.Events;
using Rebex.SftpServer.Config.RuntimeConfig;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Rebex.SftpServer.Config.ConfigFile
{
	internal static class ConfigConstants
	{
		/// <summary>
		/// Names the same three algorithms that IsAllowedPasswordHashAlgorithm accepts, so change
		/// both together to keep the message accurate.
		/// </summary>
		public const string AllowedPasswordHashAlgorithmErrorMessage = "Password hash algorithm must be SHA256, SHA384 or SHA512";

		/// <summary>
		/// SHA512 passes IsAllowedPasswordHashAlgorithm, so this default never triggers the message
		/// above.
		/// </summary>
		public const HashingAlgorithmId DefaultHashingAlgorithm = HashingAlgorithmId.SHA512;

		/// <summary>
		/// Anchored at both ends, it allows 1 to 128 characters from letters, digits, underscore,
		/// @, hyphen and period: "user_01@host" matches, while a name containing a space, or one of
		/// 129 characters, does not.
		/// </summary>
		public const string UsernameRegexStringDefault = @"^[a-zA-Z0-9_\@\-\.]{1,128}$";

		/// <summary>
		/// The server log keeps Warning and above and the access log keeps Information and above;
		/// ServerConfiguration passes these to its first and second log sections respectively.
		/// </summary>
		public const LogEventLevel ServerMinLogLevelDefault = LogEventLevel.Warning;
		public const LogEventLevel AccessMinLogLevelDefault = LogEventLevel.Information;
		/// <summary>
		/// Default IP address to listen on for SSH/SFTP communications.
		/// </summary>
		public static readonly IPAddress DefaultSshIPAddress = IPAddress.Any;
		/// <summary>
		/// Default SSH/SFTP binding configuration.
		/// </summary>
		public static readonly SftpBindingSection DefaultSftpBinding = new(new IPEndPoint(DefaultSshIPAddress, 22), true, true);
		/// <summary>
		/// Has no initializer, so it stays null; ServerConfiguration passes it to both default log
		/// sections.
		/// </summary>
		public static readonly int? DefaultLogMaxFileCount;

		#region Ssh Section
		public static readonly string[] DefaultEncryptionAlgsNonExpanded = {
			Ssh2Algorithm.EncryptionChaCha20Poly1305OpenSsh,
			Ssh2Algorithm.EncryptionGcmAes256,
			Ssh2Algorithm.EncryptionGcmAes128,
			Ssh2Algorithm.EncryptionCtrAes256,
			Ssh2Algorithm.EncryptionCtrAes128,
		};

		public static readonly string[] DefaultHostKeyAlgsNonExpanded = {
			Ssh2Algorithm.HostKeyX509V3EcdsaSha2Nistp521,
			Ssh2Algorithm.HostKeyX509V3EcdsaSha2Nistp384,
			Ssh2Algorithm.HostKeyX509V3EcdsaSha2Nistp256,

			Ssh2Algorithm.HostKeyX509V3RsaSha2_512,
			Ssh2Algorithm.HostKeyX509V3RsaSha2_256,
			Ssh2Algorithm.HostKeyX509V3SshRsa,

			// all OpenSSH ECDSA/Ed25519 and RSA keys
			Ssh2Algorithm.HostKeyEcdsaSha2Nistp521OpenSsh,
			Ssh2Algorithm.HostKeyEcdsaSha2Nistp384OpenSsh,
			Ssh2Algorithm.HostKeyEcdsaSha2Nistp256OpenSsh,
			Ssh2Algorithm.HostKeyEd25519OpenSsh,
			Ssh2Algorithm.HostKeyRsaSha2_512OpenSsh,
			Ssh2Algorithm.HostKeyRsaSha2_256OpenSsh,
			Ssh2Algorithm.HostKeySshRsaOpenSsh,
		};

		public static readonly string[] DefaultKexAlgsNonExpanded = {
			Ssh2Algorithm.KexEcdhSha2Nistp521,
			Ssh2Algorithm.KexEcdhSha2Nistp384,
			Ssh2Algorithm.KexEcdhSha2Nistp256,
			Ssh2Algorithm.KexDiffieHellmanGroupExchangeSha256,
			Ssh2Algorithm.KexDiffieHellmanGroupExchangeSha1,
		};

		public static readonly string[] DefaultMacAlgsNonExpanded = {
			Ssh2Algorithm.MacHmacSha2_256_etm,
			Ssh2Algorithm.MacHmacSha2_256_96_etm,
			Ssh2Algorithm.MacHmacSha2_512_etm,
			Ssh2Algorithm.MacHmacSha2_512_96_etm,
		};

		/// <summary>
		/// Under RegexOptions.ECMAScript, \w matches only ASCII letters, digits and underscore, and
		/// * also accepts an empty string: "Srv_2.1" passes, while "Srv 2.1" fails on the space.
		/// </summary>
		public const string SshSoftwareVersionRegexString = "^[\\w\\.]*$";
		public static readonly Regex SshSoftwareVersionRegex = new(SshSoftwareVersionRegexString, RegexOptions.Compiled | RegexOptions.ECMAScript);
		public const string SshSoftwareVersionRegexExplained = "Custom software version must contain only alphanumeric characters, underscores (_) or periods (.)";
		#endregion

		#region Ssh Tunneling Section
		public static readonly IPEndPoint DefaultSshTunnelingEndpoint = new(IPAddress.Any, 22);
		#endregion

		#region Lockout policy
		public static readonly TimeSpan DefaultAccountLockoutDuration = TimeSpan.FromMinutes(15);
		public static readonly TimeSpan DefaultAccountResetCounterPeriod = TimeSpan.FromMinutes(15);
		public static readonly int? DefaultAccountLockoutThreshold = 10;
		#endregion

		/// <summary>
		/// Checks whether the algorithm may be used for password hashing.
		/// </summary>
		/// <param name="a">algorithm ID from the Rebex.Security package</param>
		/// <returns>true if allowed, false otherwise</returns>
		public static bool IsAllowedPasswordHashAlgorithm(HashingAlgorithmId a) => a is HashingAlgorithmId.SHA256 or
			HashingAlgorithmId.SHA384 or
			HashingAlgorithmId.SHA512;
	}
}
