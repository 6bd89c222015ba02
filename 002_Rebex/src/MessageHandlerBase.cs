/*
 * Abstract named SSH message handler: lists packet handlers, takes a connection context, receives
 * dispatched packets, resets.
 */
using Rebex.Net.Protocols.Ssh.Packets;

internal abstract class MessageHandlerBase
{
	public abstract string Name { get; }
	public abstract PacketHandler[] GetHandlers();

	protected internal abstract void Initialize(ConnectionContext context);

	protected internal abstract void DispatchPacket(SshPacketType packetType, PacketWriter packet, int packetLength);

	protected internal abstract void Reset();
}
