using System;

/// <summary>
/// Represents an SSH shell module.
/// </summary>
internal class ShellModule : ServiceModule
{
	/// <summary>
	/// Null means an interactive shell; otherwise the fixed command passed to every session.
	/// </summary>
	private readonly string commandToExecute;

	/// <summary>
	/// Initializes a new instance of the <see cref="ShellModule"/> class.
	/// </summary>
	public ShellModule()
		: base("SSH", "shell", ModuleKind.Sftp)
	{
		this.commandToExecute = null;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ShellModule"/> class with command to execute.
	/// </summary>
	/// <param name="commandToExecute">Command to execute.</param>
	protected ShellModule(string commandToExecute)
		: base("SSH", CheckName(commandToExecute), ModuleKind.Sftp)
	{
		this.commandToExecute = commandToExecute;
	}

	private static string CheckName(string name)
	{
		if (name == null)
			throw new ArgumentNullException("name");
		// Whitespace-only names are rejected as well as empty ones.
		if (StringFormatter.IsNullOrSpace(name))
			throw new ArgumentException("Invalid argument.");
		return name;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ShellModule"/> class.
	/// </summary>
	/// <param name="name">The module name.</param>
	/// <param name="parameter">The subsystem name.</param>
	/// <param name="type">The module kind.</param>
	internal ShellModule(string name, string parameter, ModuleKind type)
		: base(name, parameter, type)
	{
	}

	#region ServiceModule implementation

	internal override ChannelResult CreateSubsystem(ILogger2 request, out string errorMessage)
	{
		errorMessage = null;
		// Credentials come from the user's location and fall back to None when the user info is
		// not a VirtualRootLocation.
		AuthMethod2 credentials = GetCredentials(request);
		return new ShellSession(request, credentials, commandToExecute);
	}
	#endregion
}
