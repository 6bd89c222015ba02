/*
 * Supplies a subsystem with per-user services: settings, file system, encoding, logging, error
 * reporting and command execution, drawn from the server when it is a FileServer. Otherwise
 * options stays null and members fall back: settings return their defaults, no file system, UTF-8
 * encoding, no commands and no logging. Each instance takes a process-wide id from an interlocked
 * counter, so concurrent constructions get distinct values.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Rebex;

internal class SubsystemContext : ILogger2
{
	private readonly string userName;
	private readonly FileServer options;
	private readonly ServerProtocol module;
	private readonly ServerSessionHost sessionHost;
	private readonly ClientSession session;
	private readonly VirtualPathHost pathHost;
	private readonly Encoding encoding;
	private readonly int instanceId;
	private readonly ILogWriter logWriter;
	private static int globalCounter;
	
	public int InstanceId
		=> this.instanceId;
	
	// constructors
	public SubsystemContext(SshServer server, ServerProtocol module, ServerSessionHost sessionHost, ClientSession session, ServerUser user)
	{
		this.instanceId = AllocateInstanceId();

		this.options = server as FileServer;
		this.module = module;
		this.sessionHost = sessionHost;
		this.session = session;
		this.pathHost = VirtualPathHost.FromHostingContext(user);
		this.userName = user.UserName;

		// initialize encoding and log settings
		if (this.options != null)
		{
			this.encoding = this.options.GetProtocolEncoding(module.Protocol);
			this.logWriter = this.options.LogWriter;
		}
		else
		{
			this.encoding = Encoding.UTF8;
		}
	}
	
	// server implementation
	public static int AllocateInstanceId()
		=> Interlocked.Increment(ref SubsystemContext.globalCounter);

	T ILogger2.GetSetting<T>(ConfigKeys key, T defaultValue)
	{
		// Only string and bool settings are read from options; for any other T, or a key the
		// options do not hold, defaultValue comes back unchanged.
		T result = defaultValue;

		if (this.options == null)
			return result;

		if (typeof(T) == typeof(string))
		{
			string text = this.options.GetSettingText(key);
			if (text != null)
				result = (T)(object)text;
			return result;
		}

		if (typeof(T) != typeof(bool))
			return result;

		bool? flag = this.options.GetSettingFlag(key);
		if (flag.HasValue)
			result = (T)(object)flag.Value;

		return result;
	}

	IFileSystem ILogger2.GetFileSystem()
	{
		if (this.options == null)
			return null;

		return this.pathHost.CreateFileSystem(this.options, this.session, this);
	}

	string ILogger2.GetApplicationPath()
		=> this.pathHost.GetApplicationPath();

	string ILogger2.Name2
		=> this.userName;

	object ILogger2.Identity
		=> this.pathHost.GetRootUser();

	bool ILogger2.TryRunCommand(IAuthRequest request, ConsoleWriter console, string command, IExtensionFilter filter, out int exitCode, out IRedirectTarget target)
	{
		exitCode = 0;
		target = null;

		if (this.options == null)
			return false;

		// A null filter yields an empty argument array.
		string[] arguments = filter == null ? new string[0] : filter.Arguments.ToArray();
		CommandContext context = new CommandContext(this.pathHost.GetRootUser(), command, arguments, this.session, console, request.ContextId);

		// If the Connected handler declines, the command counts as not run and exitCode stays 0.
		if (!this.options.RaiseConnected(this.session, context))
			return false;

		exitCode = context.ExitCode;

		// An entry point means the command runs as a process through ProcessRunner, which takes
		// precedence over any handler output.
		if (context.EntryPoint != null)
		{
			target = new ProcessRunner(request, command, arguments, context.EntryPoint);
			return true;
		}

		// Without an entry point, the command counts as run only if the handler produced output.
		return context.HasOutput;
	}

	Encoding ILogger2.GetEncoding()
		=> this.encoding;

	void ILogger2.ReportError(IChannel channel, Exception ex)
		=> this.options?.RaiseErrorOccurred(this.session, this.module.GetType(), ex);

	void ILogger2.Log(LogLevel level, string format, params object[] arguments)
	{
		if (this.logWriter == null)
			return;

		// Messages below the writer's level are dropped, so a writer at Info skips Debug calls
		// before any formatting.
		if (this.logWriter.Level > level)
			return;

		this.logWriter.Write(level, this.module.GetType(), this.session.SessionId, this.module.Name, StringFormatter.Format(format, arguments));
	}
}
