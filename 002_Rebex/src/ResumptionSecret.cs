using System;

/// <summary>
/// Represents resumption secret.
/// </summary>
internal struct ResumptionSecret : IEquatable<ResumptionSecret>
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
	/// Constructs instance of <see cref="ResumptionSecret"/>.
	/// </summary>
	/// <param name="secret">Actual secret.</param>
	/// <param name="hashSize">Hash size of the secret.</param>
	public ResumptionSecret(
		Secret secret,
		HashDescriptor hashSize)
	{
		// Both parts are validated before anything is assigned to fields.
		secret.EnsureValid();
		hashSize.EnsureValid();

		_secret = secret;
		_hashSize = hashSize;

		// Just to ensure that secret and hash size do not mismatch.
		if (secret.SecretBytes.Count != (int)hashSize)
		{
			throw new ArgumentException(nameof(secret));
		}

		// Set only after the length check, so a failed construction is never valid.
		_valid = true;
	}

	#region IEquatable

	public bool Equals(ResumptionSecret other) => _secret.Equals(other._secret) && _hashSize.Equals(other._hashSize);

	public override bool Equals(object obj)
	{
		if (!(obj is ResumptionSecret))
		{
			return false;
		}

		return Equals((ResumptionSecret)obj);
	}

	/// <summary>
	/// The 397 factor makes the hash code depend on both fields rather than letting them cancel
	/// out.
	/// </summary>
	public override int GetHashCode() => _secret.GetHashCode() * 397 ^ _hashSize.GetHashCode();

	public override string ToString() => StringFormatter.Format("ResumptionSecret: HashHashSizeInBytes: {0}, Secret: {1}", new object[] { _hashSize, _secret });

	#endregion

	/// <summary>
	/// Explicit instance validity check which throws if instance is determined to be invalid.
	/// </summary>
	public void EnsureValid()
	{
		if (!IsValid)
		{
			ExceptionHelper.ThrowInvalidState<ResumptionSecret>();
		}
	}

	public static implicit operator Secret(ResumptionSecret resumptionSecret)
	{
		// Converting a default instance throws instead of yielding empty bytes.
		resumptionSecret.EnsureValid();
		return resumptionSecret._secret;
	}

	public static implicit operator DataBuffer<byte>(ResumptionSecret resumptionSecret)
	{
		resumptionSecret.EnsureValid();
		return resumptionSecret.SecretBytes;
	}

	[Persisted]
	private Secret _secret;
	[Persisted]
	private HashDescriptor _hashSize;
	[Persisted]
	private bool _valid;
}
