using System.Diagnostics;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	/// <summary>
	/// Configures the default behavior of the base SSH protocol.
	/// </summary>
	public class SshSection
	{
		/// <summary>
		/// Public server identification.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string? _softwareVersion;

		/// <summary>
		/// Public server identification.
		/// </summary>
		public string? SoftwareVersion
		{
			// Null means no custom identification was configured;
			// ConfigConstants.SshSoftwareVersionRegex holds the allowed character set for a custom
			// value.
			get => this._softwareVersion;
			set => this._softwareVersion = value;
		}

		/// <summary>
		/// Encryption algorithms in order of preference.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string[]? _encryptionAlgorithms;

		/// <summary>
		/// Encryption algorithms in order of preference.
		/// </summary>
		public string[]? EncryptionAlgorithms
		{
			// Null means no list was configured; each list property is an ordered preference, so
			// the first entry is preferred.
			get => this._encryptionAlgorithms;
			set => this._encryptionAlgorithms = value;
		}

		/// <summary>
		/// Host key algorithms in order of preference.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string[]? _hostKeyAlgorithms;

		/// <summary>
		/// Host key algorithms in order of preference.
		/// </summary>
		public string[]? HostKeyAlgorithms
		{
			// Null here is distinct from an empty array, which lists no algorithms at all.
			get => this._hostKeyAlgorithms;
			set => this._hostKeyAlgorithms = value;
		}

		/// <summary>
		/// Key exchange algorithms in order of preference.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string[]? _kexAlgorithms;

		/// <summary>
		/// Key exchange algorithms in order of preference.
		/// </summary>
		public string[]? KexAlgorithms
		{
			// A configured list replaces the whole preference order rather than adding to a
			// default.
			get => this._kexAlgorithms;
			set => this._kexAlgorithms = value;
		}

		/// <summary>
		/// MAC algorithms in order of preference.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string[]? _macAlgorithms;

		/// <summary>
		/// MAC algorithms in order of preference.
		/// </summary>
		public string[]? MacAlgorithms
		{
			get => this._macAlgorithms;
			set => this._macAlgorithms = value;
		}

		/// <summary>
		/// Shell hostname that can be used by embedded SSH client application.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string? _shellHostName;

		/// <summary>
		/// Shell hostname that can be used by embedded SSH client application.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public string? ShellHostName
		{
			// Only stored here; nothing in this class checks the value.
			get => this._shellHostName;
			set => this._shellHostName = value;
		}
	}
}
