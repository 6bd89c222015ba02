using System;

/// <summary>
/// Represents a client secret.
/// </summary>
internal struct ClientSecret : IEquatable<ClientSecret>
{
	/// <summary>
	/// Client secret bytes.
	/// </summary>
	public DataBuffer<byte> SecretBytes => _secret.SecretBytes;

	/// <summary>
	/// Hash size of the secret.
	/// </summary>
	public HashDescriptor HashSize => _hashSize;

	/// <summary>
	/// True if the instance is initialized, else false.
	/// </summary>
	public bool IsValid => _initialized;

	/// <summary>
	/// Constructs instance of <see cref="ClientSecret"/>.
	/// </summary>
	/// <param name="secret"></param>
	/// <param name="hashSize"></param>
	public ClientSecret(Secret secret, HashDescriptor hashSize)
	{
		// Both parts must have been built through their constructors; a default-constructed Secret
		// or HashDescriptor is rejected here, before any field is stored.
		secret.EnsureValid();
		hashSize.EnsureValid();

		_secret = secret;
		_hashSize = hashSize;

		// The secret must be exactly one hash output long, so a 32-byte secret pairs only with a
		// 32-byte hash descriptor; a mismatch throws and leaves the instance invalid.
		if (secret.SecretBytes.Count != (int)hashSize)
		{
			throw new ArgumentException(nameof(secret));
		}

		// Set last, so an instance whose checks threw is never marked valid.
		_initialized = true;
	}

	/// <summary>
	/// Implicit conversion to secret.
	/// </summary>
	/// <param name="clientSecret"></param>
	public static implicit operator Secret(ClientSecret clientSecret)
	{
		// Converting a default instance throws rather than handing out an empty secret.
		clientSecret.EnsureValid();
		return clientSecret._secret;
	}

	/// <summary>
	/// Implicit conversion to buffer.
	/// </summary>
	/// <param name="clientSecret"></param>
	public static implicit operator DataBuffer<byte>(ClientSecret clientSecret)
	{
		clientSecret.EnsureValid();
		return clientSecret.SecretBytes;
	}

	#region IEquatable

	public bool Equals(ClientSecret other)
	{
		return _secret.Equals(other._secret) && _hashSize.Equals(other._hashSize);
	}

	public override bool Equals(object obj)
	{
		if (! (obj is ClientSecret))
		{
			return false;
		}

		return Equals((ClientSecret)obj);
	}

	/// <summary>
	/// Multiplying by the odd constant 397 before the XOR keeps equal secrets with different hash
	/// sizes apart in hash tables.
	/// </summary>
	public override int GetHashCode() => _secret.GetHashCode() * 397 ^ _hashSize.GetHashCode();

	public override string ToString() => StringFormatter.Format("ClientSecret: HashHashSizeInBytes: {0}, Secret: {1}", new object[] { _hashSize, _secret });

	#endregion

	public void EnsureValid()
	{
		if (!IsValid)
		{
			ExceptionHelper.ThrowInvalidState<ClientSecret>();
		}
	}

	[Persisted]
	private Secret _secret;
	[Persisted]
	private HashDescriptor _hashSize;
	[Persisted]
	private bool _initialized;
}
