/*
 * Abstract contract for a key exchange method: a name, its exchange steps, and Initialize,
 * ProcessPacket and Complete hooks that receive the channel and incoming packets.
 */
using Rebex.Net.Protocols.Ssh.Packets;

internal abstract class KeyExchangeMethod
{
	public abstract string Name { get; }

	public abstract ChannelBase3[] GetExchangeSteps();

	protected internal abstract void Initialize(ChannelBase4 channel);

	protected internal abstract void ProcessPacket(SshPacketType packetType, BigEndianWriter message, int originalPackageLength);

	protected internal abstract void Complete();

	protected KeyExchangeMethod()
	{
	}
}
