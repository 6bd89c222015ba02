using System.Collections.Generic;
using Rebex;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// Extension Info (RFC 8308): the number of extensions, then each extension's name and value. The
/// server sends it after its first new-keys when the client's KEXINIT lists "ext-info-c".
/// </summary>
internal class ExtensionInfoPacket : SshPacket
{
	private Dictionary<string, string[]> _extensions = new Dictionary<string, string[]>();

	protected override void WritePayload(BigEndianWriter writer)
	{
		writer.WriteInt32(_extensions.Count);
		foreach (KeyValuePair<string, string[]> extension in _extensions)
		{
			writer.WriteString(extension.Key);
			writer.WriteStringList(extension.Value);
		}
	}

	/// <summary>
	/// The only extension the server sends is "server-sig-algs": the public key signature
	/// algorithms its user authentication accepts (RFC 8308, section 3.1).
	/// </summary>
	public ExtensionInfoPacket(string[] server_sig_algs) : base(SshPacketType.SSH_MSG_EXT_INFO)
	{
		_extensions["server-sig-algs"] = server_sig_algs;
	}
}
