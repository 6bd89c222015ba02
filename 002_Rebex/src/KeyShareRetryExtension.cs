using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Key share <c>HelloRetryRequest</c> extension (<see cref="ExtensionType.KeyShare"/>).
/// </summary>
internal struct KeyShareRetryExtension : IEquatable<KeyShareRetryExtension>
// 4.2.8. Key Share
{
	[Persisted]
	private static Func<Extension, KeyShareRetryExtension> _parseExtension =
		ParseExtension;

	[Persisted]
	private readonly Boolean _isInitialized;
	[Persisted]
	private readonly ExtensionKind _namedGroup;

	/// <summary>
	/// Initializes a new instance of the <see cref="KeyShareRetryExtension"/> structure.
	/// </summary>
	/// <param name="namedGroup">Initial named group value.</param>
	public KeyShareRetryExtension(ExtensionKind namedGroup)
	{
		this = default(KeyShareRetryExtension);

		// The group is validated before being stored, so a parsed retry request with an
		// unacceptable group fails in the constructor.
		TlsValueHelpers.ValidateNamedGroup(namedGroup);

		_namedGroup = namedGroup;
		_isInitialized = true;
	}

	/// <inheritdoc />
	public Boolean IsValid
	{
		get { return _isInitialized; }
	}

	/// <inheritdoc />
	public ExtensionKind Group
	{
		get { return _namedGroup; }
	}

	/// <summary>
	/// Gets a function that parses <see cref="KeyShareRetryExtension"/> object from a <see cref="Extension"/>.
	/// </summary>
	public static Func<Extension, KeyShareRetryExtension> Parser
	{
		get { return _parseExtension; }
	}

	/// <summary>
	/// Implicitly converts a <see cref="Extension"/> to <see cref="KeyShareRetryExtension"/> object.
	/// </summary>
	public static implicit operator KeyShareRetryExtension(Extension extension)
	{
		return ParseExtension(extension);
	}

	private static KeyShareRetryExtension ParseExtension(Extension extension)
	{
		if (extension.Type != ExtensionType.KeyShare)
			throw new InvalidCastException();

		ExtensionKind namedGroup;

		using (var bigEndianReader = ReaderPool.Shared.Encode(extension.ExtensionData))
		{
			//selected group
			if (bigEndianReader.ReadUInt16() != 2)
				throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

			namedGroup = (ExtensionKind) bigEndianReader.ReadUInt16();

			// Anything after the single group value is rejected as malformed.
			if (!ReaderExtensions.IsAtEnd(bigEndianReader))
				throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
		}

		return new KeyShareRetryExtension(namedGroup);
	}

	/// <summary>
	/// Implicitly converts <see cref="KeyShareRetryExtension"/> object  to a <see cref="Extension"/>.
	/// </summary>
	public static implicit operator Extension(
		KeyShareRetryExtension keyShareHelloRetryRequestExtension)
	{
		return keyShareHelloRetryRequestExtension.ToExtension();
	}

	/// <summary>
	/// Creates an extension (<see cref="Extension"/>) that could be serialized.
	/// </summary>
	public Extension ToExtension()
	{
		if (!_isInitialized)
		{
			ExceptionHelper.ThrowInvalidState<KeyShareRetryExtension>();
		}

		// Copying the field into a local lets the write callback capture a value rather than the
		// struct instance.
		var namedGroup = _namedGroup;

		return new TypedExtension<KeyShareRetryExtension>(
			ExtensionType.KeyShare, this,
			x =>
			{
				//const length
				x.WriteUInt16(2);
				{
					//value
					x.WriteUInt16((UInt16) namedGroup);
				}
			},
			2);
	}

	/// <inheritdoc />
	public Boolean Equals(KeyShareRetryExtension other)
	{
		// Equality ignores the initialized flag, so a default instance equals one built with group
		// value zero.
		return _namedGroup == other._namedGroup;
	}

	/// <inheritdoc />
	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
			return false;

		return obj is KeyShareRetryExtension &&
			   Equals((KeyShareRetryExtension)obj);
	}

	/// <inheritdoc />
	public override int GetHashCode()
	{
		return (UInt16) _namedGroup;
	}
}
