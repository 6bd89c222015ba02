/*
 * Carries the service name of an SSH service request. The name is read from a reader or given by
 * the caller, and is written back as the payload's one string field.
 */
using System;
using Rebex;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

internal class ServiceRequestPacket : SshPacket
{
	private string _service_name;

	protected override void WritePayload(BigEndianWriter writer)
	{
		writer.WriteString(_service_name);
	}

	public ServiceRequestPacket(BigEndianWriter reader) : base(SshPacketType.SSH_MSG_SERVICE_REQUEST)
	{
		try
		{
			_service_name = reader.ReadString();
		} 
		catch (Exception ex)
		{
			// Any parse failure is rethrown as a protocol-error SshException carrying the original
			// exception.
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
		}
	}

	public ServiceRequestPacket(string service_name) : base(SshPacketType.SSH_MSG_SERVICE_REQUEST)
	{
		_service_name = service_name;
	}

	public string ServiceName
	{
		get { return _service_name; }
	}
}
