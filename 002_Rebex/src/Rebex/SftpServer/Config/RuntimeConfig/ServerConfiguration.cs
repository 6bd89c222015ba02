/*
 * Aggregates every runtime section of the server configuration. Each section except the lockout
 * policy starts with a default, so a fresh instance can be used before all sections are assigned.
 * Setters accept any value, including null.
 */
using System.Linq;
using Rebex.SftpServer.Config.ConfigFile;
using Serilog.Events;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	public class ServerConfiguration
	{
		public static readonly string[] DefaultKeysProbingPaths =
		{
			AppPaths.KeysDirectory,
			AppPaths.KeysDirectoryFallback
		};

		/// <summary>
		/// Has no initializer, so it stays null until assigned.
		/// </summary>
		private AccountLockoutPolicy _accountLockoutPolicy;

		private SftpBindingSection[] _bindings = { };
		private IPFilter _ipFilter = new IPFilter();
		/// <summary>
		/// Copies the defaults, so replacing elements of Keys leaves DefaultKeysProbingPaths
		/// unchanged.
		/// </summary>
		private string[] _keys = DefaultKeysProbingPaths.ToArray();
		/// <summary>
		/// Both log sections start with no path and the default maximum file count; the first is at
		/// Warning level, the second at Information.
		/// </summary>
		private LoggingSection _logging = new LoggingSection(
			new LoggingSection.LogSection(null, LogEventLevel.Warning, ConfigFile.ConfigConstants.DefaultLogMaxFileCount), new LoggingSection.LogSection(null, LogEventLevel.Information, ConfigFile.ConfigConstants.DefaultLogMaxFileCount)
		);
		private SshSection _ssh = new SshSection();
		private SshShellSection _sshShell = new SshShellSection();
		private SshTunnellingSection _sshTunnelling = new SshTunnellingSection();
		private UsersSection _users = new UsersSection();

		public AccountLockoutPolicy AccountLockoutPolicy
		{
			get => _accountLockoutPolicy;
			set => _accountLockoutPolicy = value;
		}

		public SftpBindingSection[] Bindings
		{
			get => _bindings;
			set => _bindings = value;
		}

		public IPFilter IPFilter
		{
			get => _ipFilter;
			set => _ipFilter = value;
		}

		public string[] Keys
		{
			get => _keys;
			set => _keys = value;
		}

		public LoggingSection Logging
		{
			get => _logging;
			set => _logging = value;
		}

		public SshSection Ssh
		{
			get => _ssh;
			set => _ssh = value;
		}

		public SshShellSection SshShell
		{
			get => _sshShell;
			set => _sshShell = value;
		}

		public SshTunnellingSection SshTunneling
		{
			get => _sshTunnelling;
			set => _sshTunnelling = value;
		}

		public UsersSection Users
		{
			get => _users;
			set => _users = value;
		}
	}
}
