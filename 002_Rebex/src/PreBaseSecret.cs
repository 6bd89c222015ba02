using System;

/// <summary>
/// Represents pre-base secret or <i>dh secret</i> from HKDF chain.
/// </summary>
internal struct PreBaseSecret : IEquatable<PreBaseSecret>
{
	/// <summary>
	/// True if the instance was created through a constructor, else false.
	/// </summary>
	public bool IsValid => _valid;

	public DataBuffer<byte> SecretBytes => _secret.SecretBytes;
	/// <summary>
	/// Hash size of the secret.
	/// </summary>
	public HashDescriptor HashSize => _hashSize;

	/// <summary>
	/// Constructs instance of <see cref="PreBaseSecret"/>.
	/// </summary>
	/// <param name="secret">Actual secret.</param>
	/// <param name="hashSize">Hash size of the secret.</param>
	public PreBaseSecret(
		Secret secret,
		HashDescriptor hashSize)
	{
		// Both inputs must come from constructors, or this throws before anything is stored.
		secret.EnsureValid();
		hashSize.EnsureValid();

		_secret = secret;
		_hashSize = hashSize;

		// Just to ensure that secret and hash size do not mismatch.
		if (secret.SecretBytes.Count != (int)hashSize)
		{
			throw new ArgumentException(nameof(secret));
		}

		// Marked valid only after every check has passed.
		_valid = true;
	}

	/// <summary>
	/// Creates a pre-base secret of zero bytes with the given hash size.
	/// </summary>
	/// <param name="hashSize">Hash size of the secret.</param>
	public static PreBaseSecret Create(HashDescriptor hashSize) => new PreBaseSecret(new Secret((DataBuffer<byte>)new byte[(int)hashSize]), hashSize);

	#region IEquatable

	public bool Equals(PreBaseSecret other) => _secret.Equals(other._secret) && _hashSize.Equals(other._hashSize);

	public override bool Equals(object obj)
	{
		if (!(obj is PreBaseSecret))
		{
			return false;
		}

		return Equals((PreBaseSecret)obj);
	}

	/// <summary>
	/// Multiplying by 397 before the XOR separates equal bytes held with different hash sizes.
	/// </summary>
	public override int GetHashCode() => _secret.GetHashCode() * 397 ^ _hashSize.GetHashCode();

	public override string ToString() => StringFormatter.Format("PreBaseSecret: HashHashSizeInBytes: {0}, Secret: {1}", new object[] { _hashSize, _secret });

	#endregion

	/// <summary>
	/// Explicit instance validity check which throws if instance is determined to be invalid.
	/// </summary>
	public void EnsureValid()
	{
		if (!IsValid)
		{
			ExceptionHelper.ThrowInvalidState<PreBaseSecret>();
		}
	}

	/// <summary>
	/// Implicit conversion to secret.
	/// </summary>
	/// <param name="preBaseSecret"></param>
	public static implicit operator Secret (PreBaseSecret preBaseSecret)
	{
		// Conversions throw on a default instance rather than exposing empty bytes.
		preBaseSecret.EnsureValid();
		return preBaseSecret._secret;
	}
	
	/// <summary>
	/// Implicit conversion to buffer.
	/// </summary>
	/// <param name="preBaseSecret"></param>
	public static implicit operator DataBuffer<byte>(PreBaseSecret preBaseSecret)
	{
		preBaseSecret.EnsureValid();
		return preBaseSecret.SecretBytes;
	}

	[Persisted]
	private Secret _secret;
	[Persisted]
	private HashDescriptor _hashSize;
	[Persisted]
	private bool _valid;
}
