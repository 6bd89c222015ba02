using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Named group extension (<see cref="ExtensionType.SupportedGroups"/>).
/// </summary>
internal struct NamedGroupExtension : IEquatable<NamedGroupExtension>
{
	[Persisted]
	private static Func<Extension, NamedGroupExtension> _parseExtension = ParseExtension;

	[Persisted]
	private readonly bool _isInitialized;
	[Persisted]
	private readonly DataBuffer<ExtensionKind> _list;

	/// <summary>
	/// Initializes a new instance of the <see cref="NamedGroupExtension"/> structure.
	/// </summary>
	/// <param name="list">Initial list of named group values.</param>
	public NamedGroupExtension(DataBuffer<ExtensionKind> list)
	{
		this = default(NamedGroupExtension);

		// At least one group is required; an empty list cannot be serialized as a valid
		// supported-groups extension.
		if (list.IsEmpty)
			throw new ArgumentNullException("list");

		_list = list;
		_isInitialized = true;
	}

	/// <inheritdoc />
	public bool IsValid
	{
		get { return _isInitialized;}
	}

	/// <inheritdoc />
	public DataBuffer<ExtensionKind> Groups
	{
		get {return _list;}
	}

	/// <summary>
	/// Gets a function that parses <see cref="NamedGroupExtension"/> object from a <see cref="Extension"/>.
	/// </summary>
	public static Func<Extension, NamedGroupExtension> Parser
	{
		get { return _parseExtension; }
	}
	
	/// <summary>
	/// Explicitly converts a <see cref="Extension"/> to <see cref="NamedGroupExtension"/> object.
	/// </summary>
	public static explicit operator NamedGroupExtension(Extension extension)
	{
		return ParseExtension(extension);
	}

	/// <summary>
	/// Implicitly converts <see cref="NamedGroupExtension"/> object  to a <see cref="Extension"/>.
	/// </summary>
	public static implicit operator Extension(NamedGroupExtension namedGroupExtension)
	{
		return namedGroupExtension.ToExtension();
	}

	private static NamedGroupExtension ParseExtension(Extension extension)
	{
		if (extension.Type != ExtensionType.SupportedGroups)
			throw new InvalidCastException();

		using (var bigEndianReader = ReaderPool.Shared.Encode(extension.ExtensionData))
		{
			var bytesLeft = bigEndianReader.ReadUInt16();

			// The outer length must cover at least the inner two-byte length field.
			if (bytesLeft < 2)
				throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

			var length = bigEndianReader.ReadUInt16();

			// Each group takes 2 bytes, so the inner length must be even and non-zero; 8 bytes
			// means 4 groups.
			if (length < 2 || length > ushort.MaxValue || IsOddLength(length))
				throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

			var itemCount = length/2;

			var list = ReaderExtensions.ReadArray<ExtensionKind>(bigEndianReader, _ReadGroup, itemCount);

			// Groups are read by count from the inner length, so a larger outer length leaves
			// bytes behind and is rejected.
			if (!ReaderExtensions.IsAtEnd(bigEndianReader))
				throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

			return new NamedGroupExtension((DataBuffer<ExtensionKind>)list);
		}
	}

	private static ExtensionKind _ReadGroup(IBufferedReader bigEndianReader)
	{
		return (ExtensionKind) bigEndianReader.ReadUInt16();
	}

	private static bool IsOddLength(ushort length)
	{
		return length % 2 != 0;
	}

	/// <summary>
	/// Creates an extension (<see cref="Extension"/>) that could be serialized.
	/// </summary>
	public Extension ToExtension()
	{
		ushort extensionLength;
		int namedGroupsLength;

		if (!_isInitialized)
		{
			ExceptionHelper.ThrowInvalidState<NamedGroupExtension>();
		}

		var groups = _list;

		// The cast binds to Count before multiplying, so the product is an int; 3 groups give 6
		// bytes and an extension length of 8.
		namedGroupsLength = (ushort)groups.Count*2;
		extensionLength = (ushort) (namedGroupsLength + 2);

		return new TypedExtension<NamedGroupExtension>(
			ExtensionType.SupportedGroups, this,
			x =>
			{
				//extension length
				x.WriteUInt16(extensionLength);

				//length
				x.WriteUInt16((ushort)namedGroupsLength);

				//value list
				groups.ForEach(group => x.WriteUInt16((ushort)group));
			},
			extensionLength);
	}

	/// <inheritdoc />
	public bool Equals(NamedGroupExtension other)
	{
		return _list.Equals(other._list);
	}

	/// <inheritdoc />
	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
			return false;

		return obj is NamedGroupExtension && Equals((NamedGroupExtension)obj);
	}

	/// <inheritdoc />
	public override int GetHashCode()
	{
		return _list.GetHashCode();
	}
}
