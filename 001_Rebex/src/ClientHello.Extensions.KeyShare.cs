/*
 * Converts the TLS key_share extension between raw Extension data and three typed forms. The forms
 * are a list of KeyShareEntry values for the ClientHello, a single selected NamedGroup for a
 * HelloRetryRequest, and one KeyShareEntry for the ServerHello. In each struct, DynamicCast opens
 * a reader over Extension.Data, checks a leading UInt16 length, parses the body and rejects
 * leftover bytes. ToExtension computes the lengths up front and returns a TypedExtension whose
 * serializer closure writes that same layout back. The conversion operators and the static Parser
 * delegate all route to these two methods, and ToExtension throws for a default instance, whose
 * presence flag is false.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

#region struct KeyShareClientHelloExtension

/// <summary>
/// Holds the client's offered key shares; _hasValue tells a constructed value from
/// default(KeyShareClientHelloExtension), since the constructor accepts an empty segment too.
/// </summary>
internal struct KeyShareClientHelloExtension : IEquatable<KeyShareClientHelloExtension>
{
	[Sensitive]
	private bool _hasValue;
	[Sensitive]
	private Segment<KeyShareEntry> _clientShare;

	public KeyShareClientHelloExtension(Segment<KeyShareEntry> clientShare)
	{
		this = default(KeyShareClientHelloExtension);
		this._clientShare = clientShare;
		this._hasValue = true;
	}

	public bool IsPresent { get { return _hasValue; } }
	public Segment<KeyShareEntry> KeyShares { get { return _clientShare; } }

	/// <summary>
	/// Exposes DynamicCast as a reusable delegate; it throws InvalidCastException for an extension
	/// of another type and DecodeException for malformed data.
	/// </summary>
	public static Func<Extension, KeyShareClientHelloExtension> Parser { get { return ParserFunc; } }

	public static implicit operator Extension(KeyShareClientHelloExtension keyShareClientHelloExtension)
	{
		return keyShareClientHelloExtension.ToExtension();
	}

	public static explicit operator KeyShareClientHelloExtension(Extension extension)
	{
		return DynamicCast(extension);
	}

	private static KeyShareClientHelloExtension DynamicCast(Extension extension)
	{
		if (extension.Type != ExtensionType.KeyShare)
			throw new InvalidCastException();

		Segment<KeyShareEntry> clientShare;
		using (var reader = ReaderFactory.Instance.Create(extension.Data))
		{
			// The outer length must be at least 2 so the list-length prefix can follow; beyond
			// that its value is not compared with the bytes that remain.
			if (reader.ReadUInt16() < 2)
				throw new DecodeException("Invalid raw (byte[]) data for extension.");
			clientShare = ParseClientShare(reader);

			// Leftover bytes after the list make the extension invalid, so a list prefix that
			// covers less than the data is rejected here.
			if (!ListReader.IsAtEnd(reader))
				throw new DecodeException("Invalid raw (byte[]) data for extension.");
		}

		return new KeyShareClientHelloExtension(clientShare);
	}

	public Extension ToExtension()
	{
		if (!this.IsPresent)
			ThrowHelper.ThrowUninitialized<KeyShareClientHelloExtension>();

		Segment<KeyShareEntry> keyShares = KeyShares;
		// Each entry takes 4 bytes (group and length) plus its key exchange bytes; for entries
		// with 32 and 65 key bytes totalLength is 36 + 69 = 105 and extLength is 107.
		int totalLength = keyShares.Aggregate(0, (acc, elem) => acc + elem.GetEncodedLength());
		ushort extLength = (ushort)(2 + totalLength);
		// The serializer writes extLength, then totalLength, then each entry, the layout
		// DynamicCast reads back; it uses the captured locals keyShares, totalLength and
		// extLength.
		return new TypedExtension<KeyShareClientHelloExtension>(ExtensionType.KeyShare, this,
			stream =>
			{
				stream.WriteUInt16(extLength);
				// ClientKeyShare
				stream.WriteUInt16((ushort)totalLength);
				keyShares.ForEach(clientKeyShareEntry => clientKeyShareEntry.Write(stream));
			},
			extLength);
	}

	private static Segment<KeyShareEntry> ParseClientShare(BigEndianReader reader)
	{
		// A zero list length yields an empty segment without calling ListReader; otherwise the
		// length prefix goes to ListReader.ReadList together with EntryParser, which reads one
		// KeyShareEntry per call.
		ushort length = reader.ReadUInt16();
		if (length == 0)
			return Segment<KeyShareEntry>.Empty;

		return ListReader.ReadList<KeyShareEntry>(reader, EntryParser, length);
	}

	private static KeyShareEntry ParseEntry(BigEndianReader reader)
	{
		return KeyShareEntry.Read(reader);
	}

	/// <summary>
	/// These delegates are built once during type initialization, so Parser and ParseClientShare
	/// hand out the same instances on every call.
	/// </summary>
	[Sensitive]
	private static Func<Extension, KeyShareClientHelloExtension> ParserFunc = new Func<Extension, KeyShareClientHelloExtension>(DynamicCast);
	[Sensitive]
	private static Func<BigEndianReader, KeyShareEntry> EntryParser = new Func<BigEndianReader, KeyShareEntry>(ParseEntry);

	#region IEquatable&Co. methods

	public bool Equals(KeyShareClientHelloExtension other)
	{
		return KeyShares.Equals(other.KeyShares);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is KeyShareClientHelloExtension && Equals((KeyShareClientHelloExtension) obj);
	}

	public override int GetHashCode()
	{
		return KeyShares.GetHashCode();
	}

	#endregion IEquatable&Co. methods
}

#endregion struct KeyShareClientHelloExtension


#region struct KeyShareHelloRetryRequestExtension

/// <summary>
/// Carries the single NamedGroup a server selects in a HelloRetryRequest; HasGroup is false only
/// for a default instance.
/// </summary>
internal struct KeyShareHelloRetryRequestExtension : IEquatable<KeyShareHelloRetryRequestExtension>
{
	[Sensitive]
	private bool _hasValue;
	[Sensitive]
	private NamedGroup _selectedGroup;

	public KeyShareHelloRetryRequestExtension(NamedGroup selectedGroup)
	{
		this = default(KeyShareHelloRetryRequestExtension);
		// DynamicCast builds its result through this constructor, so a parsed group passes the
		// same TlsHelpers.ValidateNamedGroup call as one created locally.
		TlsHelpers.ValidateNamedGroup(selectedGroup);
		_selectedGroup = selectedGroup;
		_hasValue = true;
	}

	public bool HasGroup { get { return _hasValue; } }
	public NamedGroup Group { get { return _selectedGroup; } }

	public static Func<Extension, KeyShareHelloRetryRequestExtension> Parser { get { return ParserFunc; } }

	private static KeyShareHelloRetryRequestExtension DynamicCast(Extension extension)
	{
		if (extension.Type != ExtensionType.KeyShare)
			throw new InvalidCastException();
		NamedGroup namedGroup;
		using (var reader = ReaderFactory.Instance.Create(extension.Data))
		{
			// The body must be exactly 2 bytes, the size of one UInt16 group code; any other
			// length is rejected before the group is read.
			if (reader.ReadUInt16() != 2) // length of the selected group
				throw new DecodeException("Invalid raw (byte[]) data for extension.");
			namedGroup = (NamedGroup)reader.ReadUInt16(); // unsignedShort

			if (!ListReader.IsAtEnd(reader))
				throw new DecodeException("Invalid raw (byte[]) data for extension.");
		}

		return new KeyShareHelloRetryRequestExtension(namedGroup);
	}

	/// <summary>
	/// Although implicit, this conversion runs the full parse and can throw InvalidCastException or
	/// DecodeException.
	/// </summary>
	public static implicit operator KeyShareHelloRetryRequestExtension(Extension @extension)
	{
		return DynamicCast(extension);
	}

	public static implicit operator Extension(KeyShareHelloRetryRequestExtension keyShareHelloRetryRequestExtension)
	{
		return keyShareHelloRetryRequestExtension.ToExtension();
	}

	public Extension ToExtension()
	{
		if (!this.HasGroup)
			ThrowHelper.ThrowUninitialized<KeyShareHelloRetryRequestExtension>();
		NamedGroup group = Group;

		// Writes the 2-byte length and then the group, e.g. a group value of 29 yields the bytes
		// 00 02 00 1D.
		Action<BigEndianWriter> serializer = (writeToStream =>
			{
				writeToStream.WriteUInt16(2);
				writeToStream.WriteUInt16((ushort) group);
			});

		// extLength equals the leading length value, i.e. the 2 bytes of the group code, not
		// counting the prefix itself.
		ushort extLength = 2;
		return new TypedExtension<KeyShareHelloRetryRequestExtension>(ExtensionType.KeyShare, this, serializer,
			extLength);
	}

	[Sensitive]
	private static Func<Extension, KeyShareHelloRetryRequestExtension> ParserFunc = new Func<Extension, KeyShareHelloRetryRequestExtension>(DynamicCast);

	#region IEquatable&Co. methods
	public bool Equals(KeyShareHelloRetryRequestExtension other)
	{
		return Group == other.Group;
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is KeyShareHelloRetryRequestExtension && Equals((KeyShareHelloRetryRequestExtension) obj);
	}

	public override int GetHashCode()
	{
		return (ushort) Group;
	}

	#endregion IEquatable&Co. methods
}

#endregion struct KeyShareHelloRetryRequestExtension


#region struct KeyShareServerHelloExtension

/// <summary>
/// Encapsulates ServerHello.KeyShare extension
/// </summary>
internal struct KeyShareServerHelloExtension : IEquatable<KeyShareServerHelloExtension>
{
	[Sensitive]
	private bool _hasValue;
	/// <summary>
	/// Set only through the constructor, which rejects an entry whose IsSet is false.
	/// </summary>
	[Sensitive]
	private KeyShareEntry _serverShare;

	public KeyShareServerHelloExtension(KeyShareEntry serverShare)
	{
		if (!serverShare.IsSet)
			throw new ArgumentNullException("serverShare");

		this._serverShare = serverShare;
		this._hasValue = true;
	}

	public bool IsPresent { get { return _hasValue; } }

	public KeyShareEntry ServerShare { get { return _serverShare; } }

	public static Func<Extension, KeyShareServerHelloExtension> Parser { get { return ParserFunc; } }

	private static KeyShareServerHelloExtension DynamicCast(Extension extension)
	{
		if (extension.Type != ExtensionType.KeyShare)
			throw new InvalidCastException();

		KeyShareEntry serverShare;
		using (var reader = ReaderFactory.Instance.Create(extension.Data))
		{
			// A non-zero value is not compared with the entry's real size; the IsAtEnd check below
			// catches bytes the entry did not consume.
			if (reader.ReadUInt16() == 0) // ServerKeyShare is mandatory, see RFC
				throw new DecodeException("Invalid raw (byte[]) data for extension.");
			// KeyShareEntry.Read rejects a zero key-exchange length, so an entry with an empty key
			// cannot get through.
			serverShare = KeyShareEntry.Read(reader);

			if (!ListReader.IsAtEnd(reader))
				throw new DecodeException("Invalid raw (byte[]) data for extension.");
		}

		return new KeyShareServerHelloExtension(serverShare);
	}

	public static implicit operator KeyShareServerHelloExtension(Extension @extension)
	{
		return DynamicCast(extension);
	}

	public static implicit operator Extension(KeyShareServerHelloExtension keyShareServerHelloExtension)
	{
		return keyShareServerHelloExtension.ToExtension();
	}

	public Extension ToExtension()
	{
		ushort totalLength = 0;

		if (!this.IsPresent)
			throw new InvalidOperationException("Invalid (uninitialized) extension.");
		if (!ServerShare.IsSet)
			throw new InvalidOperationException("Invalid (uninitialized) extension.");

		KeyShareEntry serverShare = ServerShare;
		// For a 32-byte key exchange the entry encodes to 36 bytes, so the serializer writes 36,
		// then the group, the key length 32 and the key bytes.
		totalLength = serverShare.GetEncodedLength();

		Action<BigEndianWriter> serializer = (writeToStream =>
			{
				writeToStream.WriteUInt16(totalLength);
				serverShare.Write(writeToStream);
			});

		// Unlike the other two forms, this one passes HandshakeType.ServerHello to TypedExtension
		// along with the length.
		return new TypedExtension<KeyShareServerHelloExtension>(ExtensionType.KeyShare, this, serializer,
			HandshakeType.ServerHello, totalLength);
	}

	[Sensitive]
	private static Func<Extension, KeyShareServerHelloExtension> ParserFunc = new Func<Extension, KeyShareServerHelloExtension>(DynamicCast);

	#region IEquatable&Co. methods

	public bool Equals(KeyShareServerHelloExtension other)
	{
		return ServerShare.Equals(other.ServerShare);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is KeyShareServerHelloExtension && Equals((KeyShareServerHelloExtension) obj);
	}

	public override int GetHashCode()
	{
		return ServerShare.GetHashCode();
	}

	#endregion IEquatable&Co. methods
}

#endregion struct KeyShareServerHelloExtension
