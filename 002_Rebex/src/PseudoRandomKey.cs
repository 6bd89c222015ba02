/*
 * Holds the pseudo-random key made by Hkdf.Extract or converted from a Secret, and used as the
 * HMAC key in Hkdf.Expand. Only the constructor sets the valid flag, so a default instance fails
 * EnsureValid.
 */
using System;

/// <summary>
/// Represents HKDF-extracted pseudo-random key (PRK).
/// </summary>
internal struct PseudoRandomKey : IEquatable<PseudoRandomKey>
{
	public DataBuffer<byte> KeyBytes => _pseudoRandomKey;
	public bool IsValid => _valid;

	/// <summary>
	/// Constructs a <see cref="PseudoRandomKey"/>.
	/// </summary>
	/// <param name="key"></param>
	public PseudoRandomKey(DataBuffer<byte> key)
	{
		this = default;

		// A null buffer is rejected with ArgumentException, not ArgumentNullException.
		if (key.IsNull)
		{
			throw new ArgumentException(nameof(key));
		}

		_pseudoRandomKey = key;
		_valid = true;
	}

	public void EnsureValid()
	{
		if (!IsValid)
		{
			ExceptionHelper.ThrowInvalidState<PseudoRandomKey>();
		}
	}

	#region IEquatable

	public bool Equals(PseudoRandomKey other) => KeyBytes.Equals(other.KeyBytes);

	public override bool Equals(object obj)
	{
		if (!(obj is PseudoRandomKey))
		{
			return false;
		}

		return Equals((PseudoRandomKey)obj);
	}

	public override int GetHashCode() => KeyBytes.GetHashCode();

	#endregion

	/// <summary>
	/// Does no validity check, so a default instance yields its unset buffer.
	/// </summary>
	public static implicit operator DataBuffer<byte>(PseudoRandomKey prk) => prk.KeyBytes;

	[Persisted]
	private readonly DataBuffer<byte> _pseudoRandomKey;
	[Persisted]
	private readonly bool _valid;
}
