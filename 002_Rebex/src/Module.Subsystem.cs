/*
 * Base for SSH service modules. Each module carries a subsystem name and kind, defaults to port
 * 22, hosts its sessions in an SshServerHost, and must build a ChannelResult handler for a
 * request. OpenStream runs a module without a network session: it wraps the user in a
 * SubsystemContext, creates the subsystem, and wraps that in a ChannelStream, then opens and
 * starts it before returning the stream.
 */
using System;
using System.ComponentModel;
using System.IO;

internal abstract class ServiceModule : ProtocolModule
{
	public string SubsystemName { get; private set; }

	public ModuleKind Kind { get; private set; }

	internal abstract ChannelResult CreateSubsystem(ILogger2 request, out string errorMessage);

	public ServiceModule(string name, string subsystemName)
		: this(name, subsystemName, default(ModuleKind))
	{
	}

	internal ServiceModule(string name, string subsystemName, ModuleKind kind)
		: base(name)
	{
		this.SubsystemName = subsystemName;
		this.Kind = kind;
	}

	public override int GetDefaultPort()
	{
		return 22;
	}

	internal static AuthMethod2 GetCredentials(ILogger2 request)
	{
		var location = request.UserInfo as VirtualRootLocation;
		// A user info that is not a VirtualRootLocation yields AuthMethod2.None.
		if (location == null)
			return AuthMethod2.None;
		return location.ShellKind;
	}

	protected internal override ModuleSession CreateSession(Server3 manager)
	{
		return new SshServerHost(manager);
	}

	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public Stream OpenStream(Server2 server, VirtualRootLocation user, string command = null, string channelName = null)
	{
		if (user == null)
			throw new ArgumentNullException("user");
		if (server == null)
			server = new Server2();

		var request = new SubsystemContext(server, this, null, null, user);
		string errorMessage;
		ChannelResult subsystem = CreateSubsystem(request, out errorMessage);
		if (subsystem == null)
		{
			string message = "Unable to create subsystem.";
			// The module's error text, when present, follows after a space, e.g. "Unable to create
			// subsystem. Virtual root directory does not exist."
			throw new InvalidOperationException(message + (errorMessage == null ? "" : " " + errorMessage));
		}

		var stream = new ChannelStream(subsystem, channelName);
		// The stream is built before Open so the handler receives it, and Start comes after Open.
		subsystem.Open(stream, command);
		subsystem.Start();
		return stream;
	}
}
