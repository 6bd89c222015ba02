/*
 * Supplies a subsystem with its per-request environment: user name, virtual root location,
 * encoding, options, logging, error reporting and command execution, all drawn from the server
 * when the manager is a Server2. Without such a server the members fall back. Options return their
 * defaults, GetDirectory returns null, commands report false and errors are dropped. Nothing is
 * logged and the encoding is UTF-8.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;

internal class SubsystemContext : ILogger2
{
	private readonly string userName;
	private readonly Server2 server;
	private readonly ServiceModule module;
	private readonly SshServerHost host;
	private readonly SessionContext session;
	private readonly VirtualRootLocation location;
	private readonly Encoding encoding;
	private readonly int instanceId;
	private readonly Rebex.ILogWriter logWriter;
	/// <summary>
	/// Counter shared by all instances; NextInstanceId increments it atomically, so ids go 1, 2, 3
	/// and so on without repeats across threads.
	/// </summary>
	private static int lastInstanceId;

	public int InstanceId
	{
		get { return instanceId; }
	}

	public SubsystemContext(Server3 manager, ServiceModule module, SshServerHost host, SessionContext session, ServerUser user)
	{
		instanceId = NextInstanceId();
		server = manager as Server2;
		this.module = module;
		this.host = host;
		this.session = session;
		location = VirtualRootLocation.Wrap(user);
		userName = user.UserName;

		if (server != null)
		{
			encoding = server.GetEncoding(module.Kind);
			logWriter = server.LogWriter;
			return;
		}
		encoding = Encoding.UTF8;
	}

	public static int NextInstanceId()
	{
		return Interlocked.Increment(ref lastInstanceId);
	}

	T ILogger2.GetOption<T>(EnvironmentKeys key, T defaultValue)
	{
		T result = defaultValue;
		if (server == null)
			return result;

		// Only string and bool options are read from the server; for any other T the default is
		// returned unchanged.
		if (typeof(T) == typeof(string))
		{
			string text = server.GetText(key);
			if (text != null)
				result = (T)(object)text;
			return result;
		}

		if (typeof(T) == typeof(bool))
		{
			bool? flag = server.GetFlag(key);
			if (flag.HasValue)
				result = (T)(object)flag.Value;
		}
		return result;
	}

	ISessionClient ILogger2.GetDirectory()
	{
		if (server == null)
			return null;
		return location.CreateSession(server, session, this);
	}

	string ILogger2.GetRootPath()
	{
		return location.GetVirtualPath();
	}

	string ILogger2.RemoteName
	{
		get { return userName; }
	}

	object ILogger2.UserInfo
	{
		get { return location.ResolveTemplate(); }
	}

	bool ILogger2.TryExecuteCommand(AuthenticationRequest request, ConsoleOutput output, string command, CommandLineParser parser, out int exitCode, out IProcess process)
	{
		exitCode = 0;
		process = null;
		if (server == null)
			return false;

		string[] arguments;
		// A null parser gives an empty argument array.
		if (parser == null)
			arguments = new string[0];
		else
			arguments = parser.AllTokens.ToArray();

		var args = new ScriptExecutionEventArgs(location.ResolveTemplate(), command, arguments, session, output, request.Environment);
		// When OnCommandReceived returns false, the method reports false with exit code 0 and no
		// process.
		if (!server.OnCommandReceived(session, args))
			return false;

		exitCode = args.ExitCode;
		// A handler set by the server means the command runs as a ScriptCommand process; otherwise
		// success means some output was written.
		if (args.Handler != null)
		{
			process = new ScriptCommand(request, command, arguments, args.Handler);
			return true;
		}
		return args.IsOutputWritten;
	}

	Encoding ILogger2.GetEncoding()
	{
		return encoding;
	}

	void ILogger2.OnError(ChannelSession channel, Exception exception)
	{
		if (server == null)
			return;
		server.RaiseError(session, module.GetType(), exception);
	}

	void ILogger2.Log(Rebex.LogLevel level, string format, params object[] args)
	{
		if (logWriter == null)
			return;
		// Messages below the writer's level are skipped before any formatting is done.
		if (logWriter.Level > level)
			return;
		logWriter.Write(level, module.GetType(), session.Timeout, module.Name, StringFormatter.Format(format, args));
	}
}
