using System;

/// <summary>
/// Represents key schedule secret.
/// </summary>
internal struct Secret : IEquatable<Secret>
{
	/// <summary>
	/// True if the instance was created through a constructor, else false.
	/// </summary>
	public bool IsValid => _valid;

	/// <summary>
	/// Constructs instance of <see cref="Secret"/>.
	/// </summary>
	/// <param name="secret">Shared secret.</param>
	public Secret(DataBuffer<byte> secret)
	{
		this = default;

		// Null throws, so every valid Secret holds a buffer.
		if (secret.IsNull)
		{
			throw new ArgumentNullException(nameof(secret));
		}

		_secret = secret;
		_valid = true;
	}
	
	#region IEquatable

	/// <summary>
	/// Equality compares contents through the buffer's own Equals and ignores the validity flag.
	/// </summary>
	public bool Equals(Secret other) => SecretBytes.Equals(other.SecretBytes);

	public override bool Equals(object obj)
	{
		if (!(obj is Secret))
		{
			return false;
		}

		return Equals((Secret)obj);
	}

	public override int GetHashCode() => SecretBytes.GetHashCode();

	public override string ToString() => StringFormatter.Format("Value: {0}", new object[] { _secret });

	#endregion

	/// <summary>
	/// Secret.
	/// </summary>
	public DataBuffer<byte> SecretBytes => _secret;

	/// <summary>
	/// Implicit conversion to buffer.
	/// </summary>
	/// <param name="secret"></param>
	public static implicit operator DataBuffer<byte>(Secret secret)
	{
		secret.EnsureValid();
		return secret.SecretBytes;
	}

	/// <summary>
	/// Implicit conversion from key schedule secret to
	/// pseudo-random key (PRK).
	/// </summary>
	/// <param name="secret"></param>
	public static implicit operator PseudoRandomKey(Secret secret)
	{
		// Re-validated so that a default Secret cannot become a PRK; the PRK constructor would
		// also reject its null bytes.
		secret.EnsureValid();
		return new PseudoRandomKey(secret.SecretBytes);
	}

	/// <summary>
	/// These reverse conversions skip validity checks and depend on the Secret constructor refusing
	/// null bytes.
	/// </summary>
	public static implicit operator Secret(PseudoRandomKey pseudoRandomKey) => new Secret(pseudoRandomKey.KeyBytes);

	public static implicit operator Secret(OutputKeyingMaterial outputKeyingMaterial) => new Secret(outputKeyingMaterial.KeyBytes);

	/// <summary>
	/// Explicitly validates instance of <see cref="Secret"/>.
	/// </summary>
	public void EnsureValid()
	{
		if (! IsValid)
		{
			ExceptionHelper.ThrowInvalidState<Secret>();
		}
	}

	[Persisted]
	private DataBuffer<byte> _secret;
	[Persisted]
	private	bool _valid;
}
