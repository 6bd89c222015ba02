using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// Runs the user authentication of a session ("ssh-userauth"), and creates the service once it
/// has succeeded.
/// </summary>
internal abstract class AuthHandlerBase
{
	// Name of the authenticated user.
	public abstract string MethodName { get; }

	public abstract KeyExchangeMethod CreateState();

	// Returns false once the authentication has completed.
	public abstract bool HandlePacket(SshPacketType packetType, BigEndianWriter packet);

	// Called when the authentication starts.
	public virtual void Reset()
	{
	}
}
