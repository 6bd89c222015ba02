using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Key share server hello extension (<see cref="ExtensionType.KeyShare"/>).
/// </summary>
internal struct KeyShareServerExtension : IEquatable<KeyShareServerExtension>
	// 4.2.8. Key Share
	//     struct {
	//            KeyShareEntry server_share;
	//        } KeyShareServerHello;
{
	[Persisted]
	private static Func<Extension, KeyShareServerExtension> _parseExtension = ParseExtension;

	[Persisted]
	private readonly bool _isInitialized;
	[Persisted]
	private readonly KeyShareEntry _serverShare;

	/// <summary>
	/// Initializes a new instance of the <see cref="KeyShareServerExtension"/> structure.
	/// </summary>
	/// <param name="serverShare">Initial server share value.</param>
	public KeyShareServerExtension(KeyShareEntry serverShare)
	{
		this = default(KeyShareServerExtension);

		// An uninitialized entry is refused, so a valid server extension always holds a usable
		// share.
		if (!serverShare.IsValid)
			throw new ArgumentNullException("serverShare");

		_serverShare = serverShare;
		_isInitialized = true;
	}

	/// <inheritdoc />
	public bool IsValid
	{
		get { return _isInitialized; }
	}

	/// <inheritdoc />
	public KeyShareEntry ServerShare
	{
		get { return _serverShare; }
	}

	/// <summary>
	/// Gets a function that parses <see cref="KeyShareServerExtension"/> object from a <see cref="Extension"/>.
	/// </summary>
	public static Func<Extension, KeyShareServerExtension> Parser
	{
		get { return _parseExtension; }
	}

	/// <summary>
	/// Implicitly converts a <see cref="Extension"/> to <see cref="KeyShareServerExtension"/> object.
	/// </summary>
	public static implicit operator KeyShareServerExtension(Extension extension)
	{
		return ParseExtension(extension);
	}

	private static KeyShareServerExtension ParseExtension(Extension extension)
	{
		if (extension.Type != ExtensionType.KeyShare)
			throw new InvalidCastException();

		KeyShareEntry serverShare;

		using (var bigEndianReader = ReaderPool.Shared.Encode(extension.ExtensionData))
		{
			//share
			if (bigEndianReader.ReadUInt16() == 0)
				throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

			// The server carries exactly one entry, read directly rather than as a list.
			serverShare = KeyShareEntry.Read(bigEndianReader);

			if (!ReaderExtensions.IsAtEnd(bigEndianReader))
				throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
		}

		return new KeyShareServerExtension(serverShare);
	}

	/// <summary>
	/// Implicitly converts <see cref="KeyShareServerExtension"/> object  to a <see cref="Extension"/>.
	/// </summary>
	public static implicit operator Extension(KeyShareServerExtension keyShareServerHelloExtension)
	{
		return keyShareServerHelloExtension.ToExtension();
	}

	/// <summary>
	/// Creates an extension (<see cref="Extension"/>) that could be serialized.
	/// </summary>
	public Extension ToExtension()
	{
		if (!_isInitialized || !_serverShare.IsValid)
			throw new InvalidOperationException("Invalid (uninitialized) extension.");

		var serverShare = _serverShare;
		// The outer length equals the single entry size, since there is no inner list length for a
		// server share.
		ushort keyShareLength = serverShare.GetSize();

		return new TypedExtension<KeyShareServerExtension>(
			ExtensionType.KeyShare, this,
			x =>
			{
				//length
				x.WriteUInt16(keyShareLength);

				//value
				serverShare.Write(x);
			},
			AlertDescription2.ServerHello, keyShareLength);
	}

	/// <inheritdoc />
	public bool Equals(KeyShareServerExtension other)
	{
		// Equality delegates to the entry, which also compares its initialized flag, group and
		// key.
		return _serverShare.Equals(other._serverShare);
	}

	/// <inheritdoc />
	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
			return false;

		return obj is KeyShareServerExtension && Equals((KeyShareServerExtension)obj);
	}

	/// <inheritdoc />
	public override int GetHashCode()
	{
		return _serverShare.GetHashCode();
	}
}
