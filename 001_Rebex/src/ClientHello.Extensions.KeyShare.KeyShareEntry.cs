using System;

#region struct KeyShareEntry

/// <summary>
/// Encapsulates KeyShareEntry. Also serves as a parser of the entry.
/// </summary>
internal struct KeyShareEntry : IEquatable<KeyShareEntry>
{
	[Sensitive]
	private NamedGroup _namedGroup;
	[Sensitive]
	private Segment<byte> _keyExchange;
	[Sensitive]
	private bool _hasValue;

	/// <param name="namedGroup"></param>
	/// <param name="keyExchange">Key exchange data; must not be empty</param>
	public KeyShareEntry(NamedGroup namedGroup, Segment<byte> keyExchange)
	{
		if (keyExchange.IsEmpty)
			throw new ArgumentNullException("keyExchange");

		this._namedGroup = namedGroup;
		this._keyExchange = keyExchange;
		this._hasValue = true;
	}

	/// <summary>
	/// Test for IsSet == false to determine if this is valid entry
	/// </summary>
	public bool IsSet { get { return _hasValue; } }

	/// <summary>
	/// The serialized named group
	/// </summary>
	public NamedGroup Group { get { return _namedGroup; } }
	/// <summary>
	/// Opaque serialized key exchange data
	/// </summary>
	public Segment<byte> KeyExchange { get { return _keyExchange; } }

	/// <summary>
	/// Gets the number of bytes this entry occupies when written.
	/// </summary>
	public ushort GetEncodedLength()
	{
		// 2 bytes group + 2 bytes key length + key bytes, e.g. 65 key bytes give 69. Keys over
		// 65531 bytes wrap.
		return (ushort)(4 + KeyExchange.Count);
	}

	/// <summary>
	/// Writes this key-share entry to the given stream.
	/// </summary>
	/// <param name="stream">The stream where this entry is serialized to.</param>
	public void Write(BigEndianWriter stream)
	{
		if (stream == null)
			throw new ArgumentNullException("stream");
		if (!this.IsSet)
			ThrowHelper.ThrowUninitialized<KeyShareEntry>();

		stream.WriteUInt16((ushort)this.Group);
		stream.WriteUInt16((ushort)this.KeyExchange.Count);
		// The key bytes follow immediately with no padding, so the written size always equals
		// GetEncodedLength.
		PacketWriteExtensions.WriteSegments(stream, KeyExchange);
	}

	/// <summary>
	/// Parses a single key-share entry
	/// </summary>
	/// <returns>An initialized KeyShareEntry value</returns>
	/// <param name="bigEndianReader">BigEndianReader to read from</param>
	public static KeyShareEntry Read(BigEndianReader bigEndianReader)
	{
		if (bigEndianReader == null)
			throw new ArgumentNullException("bigEndianReader");

		ushort namedGroup = bigEndianReader.ReadUInt16();//NamedGroup
		ushort keyExchangeLength = bigEndianReader.ReadUInt16();
		// A zero-length key is rejected here; the upper bound can never fail for a ushort.
		if (keyExchangeLength < 1 || keyExchangeLength > ushort.MaxValue)
			throw new DecodeException("Invalid raw (byte[]) data for extension.");
		// The key is read as exactly the declared number of bytes, so the next entry starts right
		// after it.
		Segment<byte> keyExchange = bigEndianReader.ReadBytes(keyExchangeLength);
		return new KeyShareEntry((NamedGroup)namedGroup, keyExchange);
	}

	#region IEquatable&Co. methods

	public bool Equals(KeyShareEntry other)
	{
		// Two unset entries compare by their default group and key data; set and unset are never
		// equal.
		if (this.IsSet == other.IsSet)
			return Group == other.Group
				&& KeyExchange.Equals(other.KeyExchange);

		return false;
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is KeyShareEntry && Equals((KeyShareEntry) obj);
	}

	public override int GetHashCode()
	{
		// 397 is a multiplier that spreads bits between the combined fields.
		return (this.IsSet.GetHashCode() * 397 ^ (ushort) Group) * 397 ^ KeyExchange.GetHashCode();
	}

	#endregion IEquatable&Co. methods
}

#endregion struct KeyShareEntry
