/*
 * Runs a supplied handler as a terminal session command. The handler gets the arguments and a
 * ScriptContext built from the request, and its return value becomes the session's exit state
 * through SetState.
 */
using System;
using System.IO;

/// <summary>
/// Runs a script command handler within a terminal session.
/// </summary>
internal class ScriptCommand : TerminalSessionBase
{
	private readonly AuthenticationRequest request;
	private readonly string name;
	private readonly string[] arguments;
	private readonly ILogger2 logger;
	private readonly string userName;
	private readonly ISessionClient client;
	private string error;
	private int exitCode;
	private ScriptContext context;
	private Func<string[], ScriptContext, int> handler;

	public ScriptCommand(AuthenticationRequest request, string name, string[] arguments, Func<string[], ScriptContext, int> handler)
		: base(request)
	{
		this.request = request;
		this.name = name;
		this.arguments = arguments;
		this.logger = request.Logger;
		this.handler = handler;
		this.userName = request.UserName;
		this.client = request.Client;
		this.context = new ScriptContext(this, logger, request.Session, userName);
	}

	protected override void OnProcess()
	{
		try
		{
			exitCode = handler(arguments, context);
		}
		catch (Exception e)
		{
			// A throwing handler is reported with exit code 127. Trailing spaces, newlines and
			// periods are cut from the message, so "Bad input.\n" thrown by command ls prints as
			// ls: error in `ls': Bad input
			error = "error in `" + name + "': " + e.Message.TrimEnd(' ', '\n', '.');
			exitCode = 127;
		}

		if (error != null)
		{
			WriteLine("{0}: {1}", name, error);
			if (exitCode == 0)
				exitCode = 127;
		}

		SetState(exitCode);
	}

	public Stream StandardInput
	{
		get { return InputStream; }
	}

	public Stream StandardOutput
	{
		get { return OutputStream; }
	}

	public Stream StandardError
	{
		get { return ErrorStream; }
	}
}
