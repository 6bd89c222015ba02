/*
 * Carries the messages that move public values and host-key signatures during key exchange.
 * Outgoing types hold one byte array and write it length-prefixed after an id byte, and the ECDH
 * reply subclass reuses its parent's array while changing only the id. Incoming types check the
 * id, parse a fixed run of length-prefixed blobs and expose them through getters. HostKeyPacket
 * and ServerKeyExchangePacket share a three-blob layout whose expected id their protected
 * constructors take, so their public constructors and SignatureReplyPacket differ only in that id.
 * The group-request types write bit sizes as 32-bit unsigned values.
 */
using System.Text;
using Rebex.Net;

internal class KeyExchangeEcdhInitPacket : BinaryWriterBase
{
	private byte[] _payload;

	public override void WritePayload(EncodingMemoryStream writer)
	{
		PutByte(writer, 30);
		PutBinary(writer, _payload, false);
	}

	/// <summary>
	/// Subclasses need this because _payload is private. KeyExchangeEcdhReplyPacket uses it to
	/// write the same bytes under its own id.
	/// </summary>
	protected byte[] GetPayload()
	{
		return _payload;
	}

	public KeyExchangeEcdhInitPacket(byte[] payload)
	{
		_payload = payload;
	}
}

internal class HostKeyPacket : BinaryWriterBase
{
	private byte[] _hostKey;

	private byte[] _serverPublicKey;

	private byte[] _signature;

	public byte[] GetServerPublicValue()
	{
		return _serverPublicKey;
	}

	/// <summary>
	/// For a 40-byte signature with an "ssh-dss" host key, the blob is rebuilt as the key-type
	/// string followed by the length-prefixed signature bytes. Any other signature is returned unchanged.
	/// </summary>
	public byte[] GetSignatureBlob()
	{
		if (_signature.Length != 40)
		{
			return _signature;
		}
		// The first string in the host key blob is taken as the key type, and the rest of the blob
		// is not read.
		string keyType = new DataReader(_hostKey, 0, _hostKey.Length, TextEncodings.Default).ReadString();
		if (keyType != "ssh-dss")
		{
			return _signature;
		}
		// The rebuilt blob always uses the default text encoding, whatever record encoding the
		// packet was parsed with.
		EncodingMemoryStream stream = new EncodingMemoryStream(TextEncodings.Default);
		PutString(stream, keyType);
		PutBinary(stream, _signature, false);
		return stream.ToArray();
	}

	public byte[] GetHostKeyBlob()
	{
		return _hostKey;
	}

	/// <summary>
	/// Layout: host key, server public key, signature, each length-prefixed, after the expected id byte.
	/// </summary>
	protected HostKeyPacket(byte[] data, int offset, int count, RecordType expectedType, Encoding recordEncoding)
	{
		DataReader reader = new DataReader(data, offset, count, recordEncoding);
		byte b = reader.ReadByte();
		if (b != (byte)expectedType)
		{
			throw new SshException(SshErrorCode.ProtocolError, StringFormatter.Format("Unexpected packet {0}.", new object[] { b }));
		}
		_hostKey = reader.ReadBinary();
		_serverPublicKey = reader.ReadBinary();
		_signature = reader.ReadBinary();
	}

	/// <summary>
	/// Fixes the expected id to RecordType.KexDhReply. SignatureReplyPacket reaches the same layout
	/// with RecordType.KexDhGexReply.
	/// </summary>
	public HostKeyPacket(byte[] data, int offset, int count, Encoding recordEncoding)
		: this(data, offset, count, RecordType.KexDhReply, recordEncoding)
	{
	}
}

internal class KeyExchangeEcdhReplyPacket : KeyExchangeEcdhInitPacket
{
	public override void WritePayload(EncodingMemoryStream writer)
	{
		// Only the id byte differs from the base class; the payload is written exactly as the
		// parent writes it.
		PutByte(writer, 32);
		PutBinary(writer, GetPayload(), false);
	}

	public KeyExchangeEcdhReplyPacket(byte[] payload)
		: base(payload)
	{
	}
}

internal class DhGroupRequestPacket : BinaryWriterBase
{
	private readonly int _minBits;

	private readonly int _preferredBits;

	private readonly int _maxBits;

	public override void WritePayload(EncodingMemoryStream writer)
	{
		PutByte(writer, 34);
		// The sizes go out in min, preferred, max order. Each int is cast to uint, so a negative
		// value is sent as a large number; for example, -1 is sent as 4294967295.
		PutUInt32(writer, (uint)_minBits);
		PutUInt32(writer, (uint)_preferredBits);
		PutUInt32(writer, (uint)_maxBits);
	}

	public DhGroupRequestPacket(int minBits, int preferredBits, int maxBits)
	{
		_minBits = minBits;
		_preferredBits = preferredBits;
		_maxBits = maxBits;
	}
}

internal class DhGexRequestPacket : BinaryWriterBase
{
	private readonly int _preferredBits;

	public override void WritePayload(EncodingMemoryStream writer)
	{
		PutByte(writer, 30);
		// Only the preferred size is sent, as a single 32-bit value after the id.
		PutUInt32(writer, (uint)_preferredBits);
	}

	public DhGexRequestPacket(int preferredBits)
	{
		_preferredBits = preferredBits;
	}
}

internal class KeyExchangeDhReplyPacket : BinaryWriterBase
{
	private readonly byte[] _hostKey;

	private readonly byte[] _signature;

	public byte[] GetHostKeyBlob()
	{
		return _hostKey;
	}

	public byte[] GetSignature()
	{
		return _signature;
	}

	public KeyExchangeDhReplyPacket(byte[] data, int offset, int count, Encoding recordEncoding)
	{
		DataReader reader = new DataReader(data, offset, count, recordEncoding);
		byte b = reader.ReadByte();
		if (b != 31)
		{
			throw new SshException(SshErrorCode.ProtocolError, StringFormatter.Format("Unexpected packet {0}.", new object[] { b }));
		}
		// This reply holds just two blobs, host key then signature, with no public value between
		// them, unlike the three-blob layout of HostKeyPacket.
		_hostKey = reader.ReadBinary();
		_signature = reader.ReadBinary();
	}
}

internal class SignatureReplyPacket : HostKeyPacket
{
	public SignatureReplyPacket(byte[] data, int offset, int count, Encoding recordEncoding)
		: base(data, offset, count, RecordType.KexDhGexReply, recordEncoding)
	{
	}
}

internal class KeyExchangeDhInitPacket : BinaryWriterBase
{
	private byte[] _payload;

	public override void WritePayload(EncodingMemoryStream writer)
	{
		PutByte(writer, 30);
		PutBinary(writer, _payload, false);
	}

	protected byte[] GetPayload()
	{
		return _payload;
	}

	public KeyExchangeDhInitPacket(byte[] payload)
	{
		// The caller's array reference is stored, not copied, so later changes to that array show
		// up when the packet is written.
		_payload = payload;
	}
}

internal class ServerKeyExchangePacket : BinaryWriterBase
{
	private byte[] _hostKey;

	private byte[] _serverPublicKey;

	private byte[] _signature;

	public byte[] GetServerPublicValue()
	{
		return _serverPublicKey;
	}

	/// <summary>
	/// Unlike HostKeyPacket.GetSignatureBlob, this returns the signature exactly as parsed, with no
	/// rebuilding for any key type.
	/// </summary>
	public byte[] GetSignature()
	{
		return _signature;
	}

	public byte[] GetHostKeyBlob()
	{
		return _hostKey;
	}

	protected ServerKeyExchangePacket(byte[] data, int offset, int count, RecordType expectedType, Encoding recordEncoding)
	{
		DataReader reader = new DataReader(data, offset, count, recordEncoding);
		byte b = reader.ReadByte();
		if (b != (byte)expectedType)
		{
			throw new SshException(SshErrorCode.ProtocolError, StringFormatter.Format("Unexpected packet {0}.", new object[] { b }));
		}
		_hostKey = reader.ReadBinary();
		_serverPublicKey = reader.ReadBinary();
		_signature = reader.ReadBinary();
	}

	public ServerKeyExchangePacket(byte[] data, int offset, int count, Encoding recordEncoding)
		: this(data, offset, count, RecordType.KexDhReply, recordEncoding)
	{
	}
}
