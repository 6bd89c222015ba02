/*
 * Builds and parses three key-exchange messages: an extension table, the algorithm proposal and
 * the bare new-keys marker. One proposal is built locally from an AlgorithmProvider with a random
 * cookie, and another is parsed from received bytes. The local proposal's Negotiate methods take
 * the other as their argument and pick, per category, the first name on the argument's list that
 * both lists share. NegotiateAlgorithms turns the chosen key-exchange name into a KeyExchange
 * object, while the cipher, MAC and compression methods each settle one direction on its own.
 * Every message writes and reads its fields in one fixed order behind a leading id byte.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Rebex.Security.Cryptography;
using Rebex.Net;

internal class ExtensionInfoPacket : BinaryWriterBase
{
	/// <summary>
	/// Keys compare case-insensitively, so names differing only in case share one entry. When a
	/// name repeats, the value read later replaces the earlier one.
	/// </summary>
	private Dictionary<string, byte[]> _extensions = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

	public string GetServerSignatureAlgorithms()
	{
		byte[] value;
		// Returns null when no such extension was parsed. Otherwise the raw value bytes are
		// decoded with the default text encoding, not the record encoding.
		if (!_extensions.TryGetValue("server-sig-algs", out value))
		{
			return null;
		}
		return TextEncodings.Default.GetString(value);
	}

	public override void WritePayload(EncodingMemoryStream writer)
	{
		PutByte(writer, 7);
		// The entry count comes first so a reader knows how many name/value pairs follow. Each
		// value is written length-prefixed, to match ReadBinary in the parsing constructor.
		PutUInt32(writer, (uint)_extensions.Count);
		foreach (KeyValuePair<string, byte[]> extension in _extensions)
		{
			PutString(writer, extension.Key);
			PutBinary(writer, extension.Value, false);
		}
	}

	public ExtensionInfoPacket(byte[] data, int offset, int count, Encoding recordEncoding)
	{
		DataReader reader = new DataReader(data, offset, count, recordEncoding);
		byte b = reader.ReadByte();
		if (b != 7)
		{
			throw new SshException(SshErrorCode.ProtocolError, StringFormatter.Format("Unexpected packet {0}.", new object[] { b }));
		}
		int extensionCount = reader.ReadInt32();
		// The post-decrement test runs the body exactly extensionCount times, so a zero or
		// negative count reads no entries.
		while (extensionCount-- > 0)
		{
			string key = reader.ReadString();
			byte[] value = reader.ReadBinary();
			_extensions[key] = value;
		}
	}
}

internal class KeyExchangeInitPacket : BinaryWriterBase
{
	/// <summary>
	/// Sixteen bytes, written without a length prefix and read back as a fixed 16-byte run.
	/// </summary>
	private byte[] _cookie;

	private string[] _kexAlgorithms;

	private string[] _serverHostKeyAlgorithms;

	private string[] _encAlgorithmsC2S;

	private string[] _encAlgorithmsS2C;

	private string[] _macAlgorithmsC2S;

	private string[] _macAlgorithmsS2C;

	private string[] _cmprAlgorithmsC2S;

	private string[] _cmprAlgorithmsS2C;

	private string[] _langsC2S;

	private string[] _langsS2C;

	/// <summary>
	/// Only parsing sets this, so the provider-based constructor leaves it false and locally built
	/// proposals write false.
	/// </summary>
	private bool _firstKexPacketFollows;

	internal string[] KexAlgorithms
	{
		get
		{
			return _kexAlgorithms;
		}
		private set
		{
			_kexAlgorithms = value;
		}
	}

	internal string[] ServerHostKeyAlgorithms
	{
		get
		{
			return _serverHostKeyAlgorithms;
		}
		private set
		{
			_serverHostKeyAlgorithms = value;
		}
	}

	internal string[] EncryptionClientToServer
	{
		get
		{
			return _encAlgorithmsC2S;
		}
		private set
		{
			_encAlgorithmsC2S = value;
		}
	}

	internal string[] EncryptionServerToClient
	{
		get
		{
			return _encAlgorithmsS2C;
		}
		private set
		{
			_encAlgorithmsS2C = value;
		}
	}

	internal string[] MacClientToServer
	{
		get
		{
			return _macAlgorithmsC2S;
		}
		private set
		{
			_macAlgorithmsC2S = value;
		}
	}

	internal string[] MacServerToClient
	{
		get
		{
			return _macAlgorithmsS2C;
		}
		private set
		{
			_macAlgorithmsS2C = value;
		}
	}

	internal string[] CompressionClientToServer
	{
		get
		{
			return _cmprAlgorithmsC2S;
		}
		private set
		{
			_cmprAlgorithmsC2S = value;
		}
	}

	internal string[] CompressionServerToClient
	{
		get
		{
			return _cmprAlgorithmsS2C;
		}
		private set
		{
			_cmprAlgorithmsS2C = value;
		}
	}

	public bool FirstKexPacketFollows
	{
		get
		{
			return _firstKexPacketFollows;
		}
	}

	/// <summary>
	/// Only the first, most preferred key-exchange and host-key names are compared, and an empty
	/// list in either category on either side means no match. Example: if both categories are
	/// ["a","b"] here and ["a","c"] in the other packet, the result is true even though later
	/// entries differ.
	/// </summary>
	public bool Matches(KeyExchangeInitPacket otherPacket)
	{
		if (KexAlgorithms.Length == 0 || otherPacket.KexAlgorithms.Length == 0)
		{
			return false;
		}
		if (ServerHostKeyAlgorithms.Length == 0 || otherPacket.ServerHostKeyAlgorithms.Length == 0)
		{
			return false;
		}
		if (KexAlgorithms[0] != otherPacket.KexAlgorithms[0])
		{
			return false;
		}
		if (ServerHostKeyAlgorithms[0] != otherPacket.ServerHostKeyAlgorithms[0])
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// The outer loop walks listA, so listA's order decides the winner: with listA = ["x","y"] and
	/// listB = ["y","x"] the result is "x". Comparison is ordinal and case-sensitive, and null
	/// comes back when the lists share nothing or either is empty.
	/// </summary>
	private static string GetFirstCommonElement(string[] listA, string[] listB)
	{
		for (int i = 0; i < listA.Length; i++)
		{
			for (int j = 0; j < listB.Length; j++)
			{
				if (listA[i] == listB[j])
				{
					return listB[j];
				}
			}
		}
		return null;
	}

	public KeyExchange NegotiateAlgorithms(KeyExchangeInitPacket otherPacket, out SshKeyExchangeAlgorithm keyExchangeId, out string keyExchangeName, out SshHostKeyAlgorithm serverHostKeyId, out string serverHostKeyName)
	{
		HashingAlgorithmId hashAlgorithmId;
		int dhPrimeLength;
		int maxDHGroupSize;
		string dhGroupKeyword;
		// The argument's list is passed first, so its preference order decides the pick for both
		// key exchange and host key.
		keyExchangeName = GetFirstCommonElement(otherPacket.KexAlgorithms, KexAlgorithms);
		keyExchangeId = SshCipher.GetKeyExchangeAlgorithm(keyExchangeName, out hashAlgorithmId, out dhPrimeLength, out maxDHGroupSize, out dhGroupKeyword);
		serverHostKeyName = GetFirstCommonElement(otherPacket.ServerHostKeyAlgorithms, ServerHostKeyAlgorithms);
		serverHostKeyId = SshCipher.GetHostKeyAlgorithm(serverHostKeyName);
		// All four out values are assigned before these checks, so the caller still receives the
		// chosen names even when null is returned for an unsupported choice.
		if (keyExchangeId == SshKeyExchangeAlgorithm.None)
		{
			return null;
		}
		if (serverHostKeyId == SshHostKeyAlgorithm.None)
		{
			return null;
		}
		// dhPrimeLength selects the result type. -1 gives the elliptic-curve variant with the
		// group keyword and maximum group size, any other non-zero value gives the variant built
		// from that prime length, and zero falls through to the standard result.
		if (dhPrimeLength == -1)
		{
			return new EcdhKeyExchange2(serverHostKeyName, dhGroupKeyword, hashAlgorithmId, maxDHGroupSize);
		}
		if (dhPrimeLength != 0)
		{
			return new KeyExchangeResultWithBlock(dhPrimeLength, serverHostKeyName, hashAlgorithmId);
		}
		return new StandardKeyExchangeResult(serverHostKeyName, hashAlgorithmId);
	}

	public Cipher NegotiateClientToServerCipher(KeyExchangeInitPacket otherPacket)
	{
		// The boolean passed to Cipher tells the two directions apart. A Cipher whose Algorithm is
		// null is replaced by null, so callers test only one value.
		Cipher cipher = new Cipher(GetFirstCommonElement(otherPacket.EncryptionClientToServer, EncryptionClientToServer), true);
		if (cipher.Algorithm == null)
		{
			return null;
		}
		return cipher;
	}

	public Cipher NegotiateServerToClientCipher(KeyExchangeInitPacket otherPacket)
	{
		Cipher cipher = new Cipher(GetFirstCommonElement(otherPacket.EncryptionServerToClient, EncryptionServerToClient), false);
		if (cipher.Algorithm == null)
		{
			return null;
		}
		return cipher;
	}

	public AlgorithmName NegotiateClientToServerMac(KeyExchangeInitPacket otherPacket)
	{
		// MACs are negotiated separately per direction, each from its own pair of lists.
		return AlgorithmName.Parse(GetFirstCommonElement(otherPacket.MacClientToServer, MacClientToServer));
	}

	public AlgorithmName NegotiateServerToClientMac(KeyExchangeInitPacket otherPacket)
	{
		return AlgorithmName.Parse(GetFirstCommonElement(otherPacket.MacServerToClient, MacServerToClient));
	}

	public string NegotiateClientToServerCompression(KeyExchangeInitPacket otherPacket)
	{
		return ChooseCompression(GetFirstCommonElement(otherPacket.CompressionClientToServer, CompressionClientToServer));
	}

	public string NegotiateServerToClientCompression(KeyExchangeInitPacket otherPacket)
	{
		return ChooseCompression(GetFirstCommonElement(otherPacket.CompressionServerToClient, CompressionServerToClient));
	}

	/// <summary>
	/// Only the two zlib names are kept. Any other common method, or no common method at all,
	/// yields null, so callers see null for every non-zlib outcome.
	/// </summary>
	private static string ChooseCompression(string compressionMethod)
	{
		if (compressionMethod == "zlib" || compressionMethod == "zlib@openssh.com")
		{
			return compressionMethod;
		}
		return null;
	}

	public override void WritePayload(EncodingMemoryStream writer)
	{
		PutByte(writer, 20);
		// The cookie goes out without a length prefix because the parser reads it as exactly 16
		// bytes. The ten name-lists after it follow the same order the parsing constructor reads
		// them.
		PutBinary(writer, _cookie, true);
		PutNameList(writer, KexAlgorithms);
		PutNameList(writer, ServerHostKeyAlgorithms);
		PutNameList(writer, EncryptionClientToServer);
		PutNameList(writer, EncryptionServerToClient);
		PutNameList(writer, MacClientToServer);
		PutNameList(writer, MacServerToClient);
		PutNameList(writer, CompressionClientToServer);
		PutNameList(writer, CompressionServerToClient);
		PutNameList(writer, _langsC2S);
		PutNameList(writer, _langsS2C);
		PutBool(writer, _firstKexPacketFollows);
		// The trailing reserved 32-bit field is written as zero here, and the parser reads and
		// discards it.
		PutUInt32(writer, 0u);
	}

	public KeyExchangeInitPacket(AlgorithmProvider provider, string profile)
	{
		// The cookie is filled from a random source, so two proposals built from the same provider
		// still differ.
		_cookie = new byte[16];
		TlsCryptoUtils.FillRandom(_cookie, 0, _cookie.Length);
		ServerHostKeyAlgorithms = provider.GetHostKeyAlgorithms(true, SshHostKeyAlgorithm.Any, SshHostKeyAlgorithm.Any);
		KexAlgorithms = provider.GetKeyExchangeAlgorithms();
		// A single array instance serves both directions for ciphers, MACs and compression, so
		// each pair lists identical names in identical order.
		string[] ciphers = provider.GetEncryptionAlgorithms(profile);
		EncryptionServerToClient = ciphers;
		EncryptionClientToServer = ciphers;
		string[] macs = provider.GetMacAlgorithms(profile);
		MacServerToClient = macs;
		MacClientToServer = macs;
		string[] compressions = provider.GetCompressionAlgorithms();
		CompressionServerToClient = compressions;
		CompressionClientToServer = compressions;
		// Both language lists share one empty array.
		string[] languages = new string[0];
		_langsS2C = languages;
		_langsC2S = languages;
	}

	public KeyExchangeInitPacket(byte[] data, int offset, int count, Encoding recordEncoding)
	{
		DataReader reader = new DataReader(data, offset, count, recordEncoding);
		byte b = reader.ReadByte();
		if (b != 20)
		{
			throw new SshException(SshErrorCode.ProtocolError, StringFormatter.Format("Unexpected packet {0}.", new object[] { b }));
		}
		// Fields are read strictly in wire order. Reading one out of place would shift every later
		// field.
		_cookie = reader.ReadBytes(16);
		KexAlgorithms = reader.ReadNameList();
		ServerHostKeyAlgorithms = reader.ReadNameList();
		EncryptionClientToServer = reader.ReadNameList();
		EncryptionServerToClient = reader.ReadNameList();
		MacClientToServer = reader.ReadNameList();
		MacServerToClient = reader.ReadNameList();
		CompressionClientToServer = reader.ReadNameList();
		CompressionServerToClient = reader.ReadNameList();
		_langsC2S = reader.ReadNameList();
		_langsS2C = reader.ReadNameList();
		_firstKexPacketFollows = reader.ReadBool();
		reader.ReadUInt32();
	}
}

internal class NewKeysPacket : BinaryWriterBase
{
	public override void WritePayload(EncodingMemoryStream writer)
	{
		PutByte(writer, 21);
	}

	public NewKeysPacket()
	{
	}

	public NewKeysPacket(byte[] data, int offset, int count, Encoding recordEncoding)
	{
		byte b = new DataReader(data, offset, count, recordEncoding).ReadByte();
		if (b != 21)
		{
			throw new SshException(SshErrorCode.ProtocolError, StringFormatter.Format("Unexpected packet {0}.", new object[] { b }));
		}
	}
}
