using System.Diagnostics;
using System.ServiceProcess;
using DasMulli.Win32.ServiceUtils;
using Rebex.CmdParse;

namespace Rebex.SftpServer.Cli
{
	/// <summary>
	/// A base for `svc install` CLI arguments.
	/// </summary>
	[Verb("svc", HelpText = "Install as Windows service.")]
	[Verb("install", Index = 1)]
	public abstract class SvcInstallCliOptionsBase : VerbOptionsBase
	{
		/// <summary>
		/// Default user to run the service under.
		/// </summary>
		public static readonly string DefaultSvcUser = Win32ServiceCredentials.NetworkService.UserName;

		/// <summary>
		/// A user to run the service under.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string? _serviceUser;

		/// <summary>
		/// A user to run the service under.
		/// </summary>
		[Option("su")]
		public string? ServiceUser
		{
			// Null leaves the account choice to the installer; DefaultSvcUser names the
			// NetworkService account.
			get => this._serviceUser;
			set => this._serviceUser = value;
		}

		/// <summary>
		/// Password to run the service under.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string? _servicePassword;

		/// <summary>
		/// Password to run the service under.
		/// </summary>
		[Option("sp")]
		public string? ServicePassword
		{
			// Kept in memory as plain text for the whole lifetime of the options object.
			get => this._servicePassword;
			set => this._servicePassword = value;
		}

		/// <summary>
		/// Service start mode.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ServiceStartMode _startMode = ServiceStartMode.Automatic;

		/// <summary>
		/// Service start mode.
		/// </summary>
		[Option("startup")]
		public ServiceStartMode StartMode
		{
			// Automatic by default, so an installed service starts with the system unless
			// --startup overrides it.
			get => this._startMode;
			set => this._startMode = value;
		}
	}
}
