/*
 * Creates ShellChannel subsystems, passing the access level taken from the user's identity and an
 * optional fixed command. The public constructor leaves the command null.
 */
#pragma warning disable 618

using System;
using Rebex.Net.Servers;

internal class SshShellProtocol : ServerProtocol
{
	// fields
	private readonly string _command;

	// constructors
	public SshShellProtocol() : base ("SSH", "shell", FileServerProtocol.Shell) => this._command = null;

	/// <summary>
	/// Derived types pass a command that also becomes the module identifier, and GetModuleString
	/// rejects null or blank values.
	/// </summary>
	protected SshShellProtocol(string command) : base ("SSH", GetModuleString(command), FileServerProtocol.Shell)
		=> this._command = command;

	private static string GetModuleString(string name)
	{
		if (name == null) throw new ArgumentNullException(nameof(name));
		if (StringFormatter.IsEmptyOrWhiteSpace(name)) throw new ArgumentException("Invalid argument.");
		return name;
	}

	/// <summary>
	/// Lets subclasses such as ScpProtocol set name, identifier and protocol directly, with no
	/// command.
	/// </summary>
	internal SshShellProtocol(string name,
	                          string identifier,
	                          FileServerProtocol protocol) : base(name, identifier, protocol)
	{
	}

	// protocol implementation
	internal override Subsystem TryCreateSubsystem(ILogger2 context, out string invalidCommandError)
	{
		// Creating a shell never fails here, so the error text stays null.
		invalidCommandError = null;
		AccessLevel2 accessLevel = GetAuthenticationMode(context);
		return new ShellChannel(context, accessLevel, this._command);
	}
}
