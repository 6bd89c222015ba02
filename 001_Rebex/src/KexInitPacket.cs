/*
 * Models the key-exchange init message: a 16-byte cookie, ten algorithm name lists, a
 * first-packet-follows flag and a reserved 32-bit word, parsed and written in that fixed order. A
 * locally built instance uses one list per algorithm kind for both directions, plus empty language
 * lists. The Find methods negotiate each kind by comparing this packet's lists with another
 * instance's, and the First properties expose the head of the key-exchange and host-key lists.
 */
using System;
using Rebex;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

internal class KexInitPacket : SshPacket
{
	private byte[] _cookie;
	private string[] _kex_algs;
	private string[] _server_key_algs;
	private string[] _client_to_server_enc_algs;
	private string[] _server_to_client_enc_algs;
	private string[] _client_to_server_mac_algs;
	private string[] _server_to_client_mac_algs;
	private string[] _client_to_server_comp_algs;
	private string[] _server_to_client_comp_algs;
	private string[] _client_to_server_lang_algs;
	private string[] _server_to_client_lang_algs;
	private bool _first_kex_follows;

	protected override void WritePayload(BigEndianWriter writer)
	{
		// The cookie must be exactly 16 bytes, because the parser reads back a fixed 16 with no
		// length prefix.
		writer.WriteBytes(_cookie, 0, _cookie.Length);
		writer.WriteStringList(_kex_algs);
		writer.WriteStringList(_server_key_algs);
		writer.WriteStringList(_client_to_server_enc_algs);
		writer.WriteStringList(_server_to_client_enc_algs);
		writer.WriteStringList(_client_to_server_mac_algs);
		writer.WriteStringList(_server_to_client_mac_algs);
		writer.WriteStringList(_client_to_server_comp_algs);
		writer.WriteStringList(_server_to_client_comp_algs);
		writer.WriteStringList(_client_to_server_lang_algs);
		writer.WriteStringList(_server_to_client_lang_algs);
		writer.WriteBool(_first_kex_follows);
		// The reserved field is always written as zero.
		writer.WriteInt32(0);
	}

	public KexInitPacket(BigEndianWriter reader) : base(SshPacketType.SSH_MSG_KEXINIT)
	{
		try
		{
			_cookie = reader.ReadBytes(16);
			_kex_algs = reader.ReadStringList();
			_server_key_algs = reader.ReadStringList();
			_client_to_server_enc_algs = reader.ReadStringList();
			_server_to_client_enc_algs = reader.ReadStringList();
			_client_to_server_mac_algs = reader.ReadStringList();
			_server_to_client_mac_algs = reader.ReadStringList();
			_client_to_server_comp_algs = reader.ReadStringList();
			_server_to_client_comp_algs = reader.ReadStringList();
			_client_to_server_lang_algs = reader.ReadStringList();
			_server_to_client_lang_algs = reader.ReadStringList();
			_first_kex_follows = reader.ReadBool();
			reader.ReadUInt32(); // reserved
		}
		catch (Exception ex)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
		}
	}

	public KexInitPacket(string[] kex_algs, string[] server_key_algs, string[] enc_algs, string[] mac_algs, string[] comp_algs)
		: base(SshPacketType.SSH_MSG_KEXINIT)
	{
		// Both directions share the same array instances for encryption, MAC and compression. The
		// two language fields point at one empty array, so changing an element for one direction
		// changes the other.
		_cookie = ConfigWarnings.GetRandomBytes(16);
		_kex_algs = kex_algs;
		_server_key_algs = server_key_algs;
		_client_to_server_enc_algs = enc_algs;
		_client_to_server_mac_algs = mac_algs;
		_client_to_server_comp_algs = comp_algs;
		_client_to_server_lang_algs = new string[0];
		_server_to_client_enc_algs = enc_algs;
		_server_to_client_mac_algs = mac_algs;
		_server_to_client_comp_algs = comp_algs;
		_server_to_client_lang_algs = _client_to_server_lang_algs;
	}

	/// <summary>
	/// Tells whether the key exchange list names the given entry, e.g. the "ext-info-c" signal
	/// of RFC 8308, which is no algorithm and never matches in negotiation.
	/// </summary>
	public bool HasKexAlgorithm(string name)
	{
		return Array.IndexOf(_kex_algs, name) >= 0;
	}

	public bool FirstKexPacketFollows
	{
		get { return _first_kex_follows; }
	}

	/// <summary>
	/// Returns null rather than throwing when the list is empty.
	/// </summary>
	public string FirstKexAlgorithm 
	{
		get
		{
			if (_kex_algs.Length > 0)
				return _kex_algs[0];
			else
				return null;
		}
	}
	public string FirstServerHostKeyAlgorithm
	{
		get
		{
			if (_server_key_algs.Length > 0)
				return _server_key_algs[0];
			else
				return null;
		}
	}

	/// <summary>
	/// Returns the first entry of seq1 that also appears anywhere in seq2, so seq1's order decides.
	/// With seq1 ["a","b"] and seq2 ["b","a"] the result is "a". Null means no common entry, which
	/// includes either list being empty. Matching is exact and case-sensitive through
	/// Array.IndexOf.
	/// </summary>
	private static string GetAvailableAlgorithm(string[] seq1, string[] seq2)
	{
		string res = null;
		foreach (string str in seq1)
		{
			if (Array.IndexOf(seq2, str) >= 0)
			{
				res = str;
				break;
			}
		}
		return res;
	}

	/// <summary>
	/// Each Find method passes the other packet's list first, so the other side's preference order
	/// wins and this packet's list only filters. Call it on the packet whose order should not
	/// decide, and compare the same direction on both sides.
	/// </summary>
	public string FindKexAlgorithm(KexInitPacket other)
	{
		return GetAvailableAlgorithm(other._kex_algs, _kex_algs);
	}

	public string FindServerHostKeyAlgorithm(KexInitPacket other)
	{
		return GetAvailableAlgorithm(other._server_key_algs, _server_key_algs);
	}

	public string FindEncryptionClientToServer(KexInitPacket other)
	{
		return GetAvailableAlgorithm(other._client_to_server_enc_algs, _client_to_server_enc_algs);
	}

	public string FindEncryptionServerToClient(KexInitPacket other)
	{
		return GetAvailableAlgorithm(other._server_to_client_enc_algs, _server_to_client_enc_algs);
	}

	public string FindMacClientToServer(KexInitPacket other)
	{
		return GetAvailableAlgorithm(other._client_to_server_mac_algs, _client_to_server_mac_algs);
	}

	public string FindMacServerToClient(KexInitPacket other)
	{
		return GetAvailableAlgorithm(other._server_to_client_mac_algs, _server_to_client_mac_algs);
	}

	public string FindCompressionClientToServer(KexInitPacket other)
	{
		return GetAvailableAlgorithm(other._client_to_server_comp_algs, _client_to_server_comp_algs);
	}

	public string FindCompressionServerToClient(KexInitPacket other)
	{
		return GetAvailableAlgorithm(other._server_to_client_comp_algs, _server_to_client_comp_algs);
	}
}
