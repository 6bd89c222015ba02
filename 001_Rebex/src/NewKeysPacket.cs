/*
 * Represents the payload-free new-keys message; the reader constructor consumes nothing, and
 * writing adds only the type byte.
 */
using Rebex;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

internal class NewKeysPacket : SshPacket
{
	protected override void WritePayload(BigEndianWriter writer)
	{
	}

	public NewKeysPacket(BigEndianWriter reader) : base(SshPacketType.SSH_MSG_NEWKEYS)
	{
	}

	public NewKeysPacket() : base(SshPacketType.SSH_MSG_NEWKEYS)
	{
	}
}
