using System;
using System.Diagnostics;
using System.Linq;
using Rebex.Security.Cryptography;
using Rebex.SftpServer.Config.ConfigFile;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	/// <summary>
	/// Configures the server instance.
	/// </summary>
	public class ServerConfiguration
	{
		/// <summary>
		/// Path names where the server will look for private SSH keys when no keys are specified by the user.
		/// </summary>
		public static readonly string[] DefaultKeysProbingPaths = new[] { ConfigPaths.KeysFolderPath, ConfigPaths.DefaultEcdsaKeyFileName };
		/// <summary>
		/// Configures the server instance.
		/// </summary>
		public ServerConfiguration()
		{

		}

		/// <summary>
		/// Configures account lockout policy.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private AccountLockoutPolicy _accountLockoutPolicy;

		/// <summary>
		/// Configures account lockout policy.
		/// </summary>
		public AccountLockoutPolicy AccountLockoutPolicy
		{
			// Null is accepted here and is also the value until a policy is set, as the field has
			// no initializer.
			get => this._accountLockoutPolicy;
			set => this._accountLockoutPolicy = value;
		}

		/// <summary>
		/// Configures binding sections.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private SftpBindingSection[] _bindings = Array.Empty<SftpBindingSection>();

		/// <summary>
		/// Configures binding sections.
		/// </summary>
		public SftpBindingSection[] Bindings
		{
			// Defaults to an empty array rather than null; the setter stores whatever it is given,
			// null included.
			get => this._bindings;
			set => this._bindings = value;
		}

		/// <summary>
		/// Configures IP filter.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private IPFilter _ipfilter = new IPFilter();

		/// <summary>
		/// Configures IP filter.
		/// </summary>
		public IPFilter IPFilter
		{
			// A fresh filter is created per instance, so changes to one configuration do not reach
			// another.
			get => this._ipfilter;
			set => this._ipfilter = value;
		}

		/// <summary>
		/// Configures server keys.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string[] _keys = DefaultKeysProbingPaths.ToArray();

		/// <summary>
		/// Configures server keys.
		/// </summary>
		public string[] Keys
		{
			// The default is a copy of DefaultKeysProbingPaths, so editing this array leaves the
			// shared static list untouched.
			get => this._keys;
			set => this._keys = value;
		}

		/// <summary>
		/// Configures logging.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private LoggingSection _logging = new LoggingSection(new LoggingSection.LogSection(null, ConfigConstants.ServerMinLogLevelDefault, ConfigConstants.DefaultLogMaxFileCount), new LoggingSection.LogSection(null, ConfigConstants.AccessMinLogLevelDefault, ConfigConstants.DefaultLogMaxFileCount));

		/// <summary>
		/// Configures logging.
		/// </summary>
		public LoggingSection Logging
		{
			// Both default logs get a null path, the shared maximum file count, and their own
			// minimum level: Warning for the server log and Information for the access log.
			get => this._logging;
			set => this._logging = value;
		}

		/// <summary>
		/// Configures SSH protocol section.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private SshSection _ssh = new SshSection();

		/// <summary>
		/// Configures SSH protocol section.
		/// </summary>
		public SshSection Ssh
		{
			// Every section property below starts as a new instance per configuration, and each
			// setter also accepts null.
			get => this._ssh;
			set => this._ssh = value;
		}

		/// <summary>
		/// Configures SSH shell section.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private SshShellSection _sshShell = new SshShellSection();

		/// <summary>
		/// Configures SSH shell section.
		/// </summary>
		public SshShellSection SshShell
		{
			get => this._sshShell;
			set => this._sshShell = value;
		}

		/// <summary>
		/// Configures SSH tunneling section.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private SshTunnellingSection _sshTunneling = new SshTunnellingSection();

		/// <summary>
		/// Configures SSH tunneling section.
		/// </summary>
		public SshTunnellingSection SshTunneling
		{
			get => this._sshTunneling;
			set => this._sshTunneling = value;
		}

		/// <summary>
		/// Configures the user account section.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private UsersSection _users = new UsersSection();

		/// <summary>
		/// Configures the user account section.
		/// </summary>
		public UsersSection Users
		{
			get => this._users;
			set => this._users = value;
		}
	}
}
