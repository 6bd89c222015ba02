using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Rebex.CmdParse;

namespace Rebex.SftpServer.Cli
{
	/// <summary>
	/// A base for CLI verb arguments.
	/// </summary>
	public abstract class VerbOptionsBase
	{
		/// <summary>
		/// The name of the Verbose CLI option.
		/// </summary>
		public const string VerboseOptionLong = "verbose";

		/// <summary>
		/// The name of the RunAsService CLI option.
		/// </summary>
		public const string RunAsServiceLong = "run-as-service";

		/// <summary>
		/// The name of the WaitForKeyPressUponExit CLI option.
		/// </summary>
		public const string WaitForKeyPressUponExitLong = "wait-for-keypress";

		/// <summary>
		/// Whether we should run as windows service.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _runAsService;

		/// <summary>
		/// Whether we should run as windows service.
		/// </summary>
		[Option(RunAsServiceLong)]
		public bool RunAsService
		{
			// Set when the process is launched as a Windows service rather than from a console.
			get => this._runAsService;
			set => this._runAsService = value;
		}

		/// <summary>
		/// Whether we should wait for keypress to exit.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _waitForKeyPressUponExit;

		/// <summary>
		/// Whether we should wait for keypress to exit.
		/// </summary>
		[Option(WaitForKeyPressUponExitLong)]
		public bool WaitForKeyPressUponExit
		{
			// Useful when the console window would otherwise close before output can be read.
			get => this._waitForKeyPressUponExit;
			set => this._waitForKeyPressUponExit = value;
		}

		/// <summary>
		/// Whether the log should end up in console
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _verbose;

		/// <summary>
		/// Whether the log should end up in console
		/// </summary>
		[Option(VerboseOptionLong)]
		public virtual bool Verbose
		{
			// Virtual so derived verbs can change how the option is read or what it defaults to.
			get => this._verbose;
			set => this._verbose = value;
		}

		/// <summary>
		/// Should the help page be displayed?
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _help;

		/// <summary>
		/// Should the help page be displayed?
		/// </summary>
		[Option("help")]
		public bool Help
		{
			// When set, the help page is expected to be shown in place of running the verb.
			get => this._help;
			set => this._help = value;
		}

		/// <summary>
		/// Name of the file to save this common SFTP Server manual page under.
		/// </summary>
		public abstract string ManPageFileName { get; }
	}
}
