/*
 * Registers the tunneling module, which creates no subsystem: TryCreateSubsystem always returns
 * null with null error text.
 */
#pragma warning disable 618

using Rebex.Net.Servers;

internal class TunnelingProtocol : ServerProtocol
{
	// constructors
	public TunnelingProtocol() : base ("Tunneling", "tunneling", FileServerProtocol.Tunneling) { }

	// protocol implementation
	internal override Subsystem TryCreateSubsystem(ILogger2 context, out string invalidCommandError)
	{
		invalidCommandError = null;
		return null;
	}
}
