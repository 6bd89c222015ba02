using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Key share client hello extension (<see cref="ExtensionType.KeyShare"/>).
/// </summary>
internal struct KeyShareClientExtension : IEquatable<KeyShareClientExtension>
	// 4.2.8. Key Share
{
	[Persisted]
	private static Func<Extension, KeyShareClientExtension> _parseExtension = ParseExtension;
	[Persisted]
	private static Func<IBufferedReader, KeyShareEntry> _ParseKeyShareEntry = ParseKeyShareEntry;

	[Persisted]
	private readonly bool _isInitialized;
	[Persisted]
	private readonly DataBuffer<KeyShareEntry> _keyShares;

	/// <summary>
	/// Initializes a new instance of the <see cref="KeyShareClientExtension"/> structure.
	/// </summary>
	/// <param name="keyShares">Initial list of key shares.</param>
	public KeyShareClientExtension(DataBuffer<KeyShareEntry> keyShares)
	{
		// Clearing the whole struct first lets the constructor assign readonly fields and leaves
		// any unset field at its default.
		this = default(KeyShareClientExtension);

		_keyShares = keyShares;
		_isInitialized = true;
	}

	/// <inheritdoc />
	public bool IsInitialized
	{
		get { return _isInitialized; }
	}

	/// <inheritdoc />
	public DataBuffer<KeyShareEntry> Entries
	{
		get { return _keyShares; }
	}

	/// <summary>
	/// Gets a function that parses <see cref="KeyShareClientExtension"/> object from a <see cref="Extension"/>.
	/// </summary>
	public static Func<Extension, KeyShareClientExtension> Parser
	{
		get { return _parseExtension; }
	}

	/// <summary>
	/// Implicitly converts <see cref="KeyShareClientExtension"/> object  to a <see cref="Extension"/>.
	/// </summary>
	public static implicit operator Extension(KeyShareClientExtension keyShareClientHelloExtension)
	{
		return keyShareClientHelloExtension.ToExtension();
	}

	/// <summary>
	/// Explicitly converts a <see cref="Extension"/> to <see cref="KeyShareClientExtension"/> object.
	/// </summary>
	public static explicit operator KeyShareClientExtension(Extension extension)
	{
		return ParseExtension(extension);
	}

	private static KeyShareClientExtension ParseExtension(Extension extension)
	{
		if (extension.Type != ExtensionType.KeyShare)
			throw new InvalidCastException();

		DataBuffer<KeyShareEntry> keyShares;

		using (var bigEndianReader = ReaderPool.Shared.Encode(extension.ExtensionData))
		{
			//client shares
			if (bigEndianReader.ReadUInt16() < 2)
				throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

			keyShares = ParseKeyShares(bigEndianReader);

			// Trailing bytes after the share list make the data malformed and are rejected rather
			// than ignored.
			if (!ReaderExtensions.IsAtEnd(bigEndianReader))
				throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
		}

		return new KeyShareClientExtension(keyShares);
	}

	private static DataBuffer<KeyShareEntry> ParseKeyShares(IBufferedReader bigEndianReader)
	{
		var bytesLeft = bigEndianReader.ReadUInt16();

		// A zero-length share list is allowed and parsed as an empty buffer without touching the
		// reader further.
		if (bytesLeft == 0)
			return DataBuffer<KeyShareEntry>.Empty;

		return ReaderExtensions.ReadExtensionList<KeyShareEntry>(bigEndianReader, _ParseKeyShareEntry, bytesLeft);
	}

	private static KeyShareEntry ParseKeyShareEntry(IBufferedReader bigEndianReader)
	{
		return KeyShareEntry.Read(bigEndianReader);
	}

	/// <summary>
	/// Creates an extension (<see cref="Extension"/>) that could be serialized.
	/// </summary>
	public Extension ToExtension()
	{
		ushort keyShareLength;
		int keyShareEntriesSerializationSize;

		if (!_isInitialized)
		{
			ExceptionHelper.ThrowInvalidState<KeyShareClientExtension>();
		}

		var keyShares = _keyShares;

		//length of these (not list item count)
		keyShareEntriesSerializationSize = keyShares.Aggregate(0, (sum, share) => sum + share.GetSize());
		// The cast to ushort wraps silently if the entries exceed 65533 bytes in total.
		keyShareLength = (ushort)(keyShareEntriesSerializationSize + 2);

		return new TypedExtension<KeyShareClientExtension>(
			ExtensionType.KeyShare, this,
			x =>
			{
				//extension length
				x.WriteUInt16(keyShareLength);

				//length
				x.WriteUInt16((ushort)keyShareEntriesSerializationSize);

				//values
				keyShares.ForEach(share => share.Write(x));
			},
			keyShareLength);
	}

	/// <inheritdoc />
	public bool Equals(KeyShareClientExtension other)
	{
		return _keyShares.Equals(other._keyShares);
	}

	/// <inheritdoc />
	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
			return false;

		return obj is KeyShareClientExtension && Equals((KeyShareClientExtension)obj);
	}

	/// <inheritdoc />
	public override int GetHashCode()
	{
		return _keyShares.GetHashCode();
	}
}
