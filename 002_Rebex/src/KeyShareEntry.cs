using System;

/// <summary>
/// Composite type (included in a key share kind of extension).
/// </summary>
/// <remarks>
/// This is not extension content (rather part of an extension). 
/// </remarks>
internal struct KeyShareEntry : IEquatable<KeyShareEntry>
{
	[Persisted]
	private readonly Boolean _isInitialized;
	[Persisted]
	private readonly ExtensionKind _namedGroup;
	[Persisted]
	private readonly DataBuffer<byte> _key; //MaxLen == 65535

	/// <summary>
	/// Initializes a new instance of the <see cref="KeyShareEntry"/> class.
	/// </summary>
	/// <param name="namedGroup">Assigned group.</param>
	/// <param name="key">Key exchange data.</param>
	public KeyShareEntry(ExtensionKind namedGroup, DataBuffer<byte> key)
	{
		this = default(KeyShareEntry);

		// An entry must carry key data; an empty key is refused here as well as when reading.
		if (key.IsEmpty)
			throw new ArgumentNullException("keyExchange");

		_namedGroup = namedGroup;
		_key = key;
		_isInitialized = true;
	}

	/// <summary>
	/// Object is initialized.
	/// </summary>
	public Boolean IsValid
	{
		get { return _isInitialized; }
	}

	/// <summary>
	/// Assigned group.
	/// </summary>
	public ExtensionKind Group
	{
		get { return _namedGroup; }
	}

	/// <summary>
	/// Key exchange data.
	/// </summary>
	/// <remarks>
	/// <c>opaque key_exchange</c>
	/// </remarks>
	public DataBuffer<byte> KeyExchange
	{
		get { return _key; }
	}

	/// <summary>
	/// The size of serialized representation, in octets.
	/// </summary>
	public UInt16 GetSize()
	{
		//Named Group          2
		//length               2
		//key_exchange 
		return (UInt16)(4 + _key.Count);
	}

	/// <summary>
	/// Serializes the item into a bytes stream.
	/// </summary>
	/// <param name="stream">Destination stream.</param>
	public void Write(PacketWriter stream)
	{
		if (stream == null)
			throw new ArgumentNullException("stream");

		if (!_isInitialized)
		{
			ExceptionHelper.ThrowInvalidState<KeyShareEntry>();
		}

		// Group and key length are written as two big-endian ushorts before the key bytes,
		// matching the order Read expects.
		stream.WriteUInt16((UInt16) _namedGroup);

		//opaque 
		stream.WriteUInt16((UInt16) _key.Count);
		PacketWriterExtensions.WriteBuffer(stream, _key);
	}

	/// <summary>
	/// Parses <see cref="KeyShareEntry"/> object from a serialized data.
	/// </summary>
	/// <param name="bigEndianReader">Data source to parse from.</param>
	public static KeyShareEntry Read(IBufferedReader bigEndianReader)
	{
		if (bigEndianReader == null)
			throw new ArgumentNullException("bigEndianReader");

		var namedGroup = (ExtensionKind)bigEndianReader.ReadUInt16();

		var bytesLeft = bigEndianReader.ReadUInt16();

		//1..2^16-1 (no empty key data)
		if (bytesLeft < 1 || bytesLeft > ushort.MaxValue)
			throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

		var key = bigEndianReader.ReadBytes(bytesLeft);

		return new KeyShareEntry(namedGroup, key);
	}

	/// <inheritdoc />
	public bool Equals(KeyShareEntry other)
	{
		return _isInitialized == other._isInitialized && _namedGroup == other._namedGroup && _key.Equals(other._key);
	}

	/// <inheritdoc />
	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
			return false;

		return obj is KeyShareEntry && Equals((KeyShareEntry)obj);
	}

	/// <inheritdoc />
	public override int GetHashCode()
	{
		unchecked
		{
			// The initialized flag, group and key each feed the hash, mirroring the three fields
			// compared in Equals.
			return (((_isInitialized.GetHashCode() * 397) ^ (ushort)_namedGroup) * 397) ^ _key.GetHashCode();
		}
	}
}
