/*
 * Handles connection-wide requests: GlobalRequest parses a request name, a reply flag and the
 * request's own data from incoming bytes, and RequestFailure is the empty-bodied negative reply.
 * WritePayload emits fields in the order the parsing constructor reads them.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// "Global request" packet.
/// </summary>
internal class GlobalRequest : SshPacket
{
	private string requestName;
	private bool wantReply;
	private byte[] requestData;

	protected override void WritePayload(BigEndianWriter packer)
	{
		packer.WriteString(requestName);
		packer.WriteBool(wantReply);
		packer.WriteBytes(requestData);
	}

	/// <summary>
	/// Whether a reply is needed.
	/// </summary>
	public bool WantReply
	{
		get
		{
			return wantReply;
		}
	}

	public GlobalRequest(BigEndianWriter data)
		: base(SshPacketType.SSH_MSG_GLOBAL_REQUEST)
	{
		try
		{
			requestName = data.ReadString();
			wantReply = data.ReadBool();
			// The request-specific data is kept as an uninterpreted byte array, so any request
			// name parses.
			requestData = data.ReadBytes();
		}
		catch (Exception e)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
		}
	}
}

/// <summary>
/// "Global request failed" packet.
/// </summary>
internal class RequestFailure : SshPacket
{
	protected override void WritePayload(BigEndianWriter packer)
	{
	}

	public RequestFailure()
		: base(SshPacketType.SSH_MSG_REQUEST_FAILURE)
	{
	}
}
