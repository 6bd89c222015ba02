/*
 * Holds two 32-bit integers and a text under the group-exchange request type. The payload is the
 * two integers, the text, then one more string, which is written empty and is read and discarded
 * when parsing.
 */
using System;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

internal class DhGexRequestPacket2 : SshPacket
{
	private int _min;
	private int _n;
	private string _max;

	protected override void WritePayload(BigEndianWriter writer)
	{
		writer.WriteInt32(_min);
		writer.WriteInt32(_n);
		writer.WriteString(_max);
		writer.WriteString("");
	}

	public DhGexRequestPacket2(BigEndianWriter reader) : base(SshPacketType.SSH_MSG_KEX_DH_GEX_REQUEST)
	{
		try
		{
			_min = reader.ReadInt32();
			_n = reader.ReadInt32();
			_max = reader.ReadString();
			reader.ReadString();
		} 
		catch (Exception ex)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
		}
	}

	public DhGexRequestPacket2(int min, int n, string max) : base(SshPacketType.SSH_MSG_KEX_DH_GEX_REQUEST)
	{
		_min = min;
		_n = n;
		_max = max;
	}

	public int MajorVersion { get { return _min; } }
	public int MinorVersion { get { return _n; } }
	public string Label { get { return _max; } }

	public override string ToString()
	{
		// Trailing spaces and dots are trimmed from the text before the numbers are appended. For
		// example, a text of "Server." with 2 and 0 gives "Server(2.0).".
		return _max.TrimEnd(new char[] { ' ', '.' }) + "(" + _min.ToString() + "." + _n.ToString() + ").";
	}

}
