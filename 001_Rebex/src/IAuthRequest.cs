using System.Collections.Generic;
using System.IO;

/// <summary>
/// The shell or exec channel a command runs in: its user context, file system, environment,
/// current directory and streams.
/// </summary>
internal interface IAuthRequest
{
	ILogger2 Logger { get; }

	IFileSystem FileSystem { get; }

	Dictionary<string, string> Environment { get; }

	string CurrentDirectory { get; set; }

	/// <summary>
	/// The command given with an exec request, or null for an interactive shell.
	/// </summary>
	string ContextId { get; }

	/// <summary>
	/// True when the channel runs a single command and ends after it.
	/// </summary>
	bool Settings { get; }

	bool IsFullShell { get; }

	bool IsCommandAllowed(string name);

	IChannel SshChannel { get; }

	/// <summary>
	/// The terminal of the channel, or null when the client asked for no pseudo-terminal.
	/// </summary>
	AnsiTerminal Terminal { get; }

	/// <summary>
	/// The stream a terminal writes its output to.
	/// </summary>
	Stream CreateStream();

	Stream OpenStdin();

	Stream OpenStdout();

	Stream OpenStderr();

	/// <summary>
	/// Runs a command on the channel's streams, waits for it and returns its exit code.
	/// </summary>
	int RunCommand(IRedirectTarget target);
}
