/*
 * Presents a script command, its arguments and the user session to event handlers, which may set
 * Handler and ExitCode to decide how the command runs. The write methods send text to the console
 * output passed in and set IsOutputWritten, so the raiser can see whether a handler produced any
 * output.
 */
using System;

/// <summary>
/// Event arguments of a script command execution.
/// </summary>
internal class ScriptExecutionEventArgs : EventArgs
{
	private ServerUser session;
	private string command;
	private string[] arguments;
	private Func<string[], ScriptContext, int> handler;
	private SessionContext request;
	private ConsoleOutput output;
	private string name;
	private int exitCode;
	private bool isOutputWritten;

	public string Name
	{
		get { return name; }
		private set { name = value; }
	}

	public SessionContext Request
	{
		get { return request; }
	}

	public ServerUser Session
	{
		get { return session; }
	}

	public string Command
	{
		get { return command; }
	}

	public string[] Arguments
	{
		get { return arguments; }
	}

	public Func<string[], ScriptContext, int> Handler
	{
		get { return handler; }
		set { handler = value; }
	}

	public int ExitCode
	{
		get { return exitCode; }
		set { exitCode = value; }
	}

	internal bool IsOutputWritten
	{
		get { return isOutputWritten; }
		private set { isOutputWritten = value; }
	}

	public void WriteLineObject(object value)
	{
		// The flag is set before writing, so it stays true even when the write throws.
		IsOutputWritten = true;
		output.WriteLine(value);
	}

	public void WriteObject(object value)
	{
		IsOutputWritten = true;
		output.Write(value);
	}

	public void WriteLineFormat(string format, params object[] args)
	{
		IsOutputWritten = true;
		output.WriteLine(format, args);
	}

	public void WriteFormat(string format, params object[] args)
	{
		IsOutputWritten = true;
		output.Write(format, args);
	}

	public void EndOutput()
	{
		// An empty line still counts as written output.
		IsOutputWritten = true;
		output.WriteLine();
	}

	/// <summary>
	/// Handler and ExitCode start at null and 0 until a subscriber sets them.
	/// </summary>
	internal ScriptExecutionEventArgs(ServerUser session, string command, string[] arguments, SessionContext request, ConsoleOutput output, string name)
	{
		this.session = session;
		this.command = command;
		this.arguments = arguments;
		this.request = request;
		this.output = output;
		Name = name;
	}
}
