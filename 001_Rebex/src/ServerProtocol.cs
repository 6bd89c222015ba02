using System;
using System.ComponentModel;
using System.IO;
using Rebex.Net.Servers;
#pragma warning disable 618

/// <summary>
/// Represents a protocol module supported by the <see cref="SshServer"/>.
/// </summary>
internal abstract class ServerProtocol : ProtocolBase
{
	// properties
	/// <summary>
	/// Gets the identifier of the module.
	/// </summary>
	public string Identifier { get; private set; }

	/// <summary>
	/// Gets the protocol.
	/// </summary>
	public FileServerProtocol Protocol { get; private set; }
	
	// constructors

	/// <summary>
	/// Initializes a new instance of the <see cref="ServerProtocol"/> class.
	/// </summary>
	/// <param name="name">The name of the module.</param>
	/// <param name="identifier">The identifier of the module.</param>
	public ServerProtocol(string name, string identifier) : this(name, identifier, default(FileServerProtocol)) { }

	/// <summary>
	/// Initializes a new instance of the <see cref="ServerProtocol"/> class.
	/// </summary>
	/// <param name="name">The name of the module.</param>
	/// <param name="identifier">The identifier of the module.</param>
	/// <param name="protocol">The protocol.</param>
	internal ServerProtocol(string name, string identifier, FileServerProtocol protocol) : base(name)
	{
		this.Identifier = identifier;
		this.Protocol = protocol;
	}
	
	// methods

	/// <summary>
	/// Returns the default port of the SSH module.
	/// </summary>
	/// <returns>
	/// A <see cref="int"/>.
	/// </returns>
	/// <remarks>
	/// This is the SSH port.
	/// </remarks>
	public override int GetDefaultPort() => 22;

	/// <summary>
	/// Falls back to the default access level when the identity is not a VirtualPathHost or has no
	/// shell setting.
	/// </summary>
	internal static AccessLevel2 GetAuthenticationMode(ILogger2 context)
		=> (context.Identity as VirtualPathHost)?.Shell ?? AccessLevel2.Default;

	/// <summary>
	/// Creates a new subsystem instance.
	/// </summary>
	/// <param name="context">
	/// The server.
	/// </param>
	/// <returns></returns>
	protected internal override SubsystemBase CreateSubsystem(SshServer context) => new ServerSessionHost(context);
	
	// protocol implementation
	/// <summary>
	/// Creates the subsystem that implements the protocol.
	/// </summary>
	/// <param name="context">The context of the subsystem.</param>
	/// <param name="invalidCommandError">A reason when no subsystem was created.</param>
	/// <returns>
	/// A <see cref="Subsystem"/>, or null.
	/// </returns>
	internal abstract Subsystem TryCreateSubsystem(ILogger2 context, out string invalidCommandError);

	/// <summary>
	/// Creates a stream that is connected to a new subsystem.
	/// </summary>
	/// <param name="options">
	/// The server options.
	/// </param>
	/// <param name="user">
	/// The user initiating the operation.
	/// </param>
	/// <param name="account">
	/// The value passed when starting the subsystem.
	/// </param>
	/// <param name="channelName">
	/// The name of the channel.
	/// </param>
	/// <returns>
	/// A <see cref="Stream"/> connected to the subsystem.
	/// </returns>
	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	public Stream OpenStream(FileServer options,
	                         VirtualPathHost user,
	                         string account = null,
	                         string channelName = null)
	{
		if (user == null) throw new ArgumentNullException("user");
		// Without server options a fresh FileServer with its own defaults is used, so encoding and
		// logging settings come from it.
		if (options == null) options = new FileServer();

		// The context has no session host or client session, because the stream serves the hosting
		// application directly and not a network client.
		SubsystemContext host = new SubsystemContext(options, this, null, null, user);
		string invalidCommandError;
		Subsystem command = this.TryCreateSubsystem(host, out invalidCommandError);

		if (command == null)
		{
			// The module's reason is appended when one was given, so the caller sees why creation
			// failed.
			string message = "Unable to create subsystem." + (invalidCommandError == null ? "" : " " + invalidCommandError);
			throw new InvalidOperationException(message);
		}

		ChannelStream stream = new ChannelStream(command, channelName);
		// The stream must exist before the subsystem starts, because the subsystem reads and
		// writes through it.
		command.Initialize(stream, account);
		command.Start2();
		
		return stream;
	}
}
