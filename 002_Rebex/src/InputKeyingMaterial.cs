using System;

/// <summary>
/// Input keying material which is intended as input to HKDF-Extract.
/// </summary>
internal struct InputKeyingMaterial : IEquatable<InputKeyingMaterial>
{
	/// <summary>
	/// True if the instance was created through a constructor, else false.
	/// </summary>
	public bool IsValid => _valid;

	/// <summary>
	/// IKM.
	/// </summary>
	public DataBuffer<byte> KeyBytes => _value;

	/// <summary>
	/// A null buffer throws, so a constructed instance always has key bytes.
	/// </summary>
	public InputKeyingMaterial(DataBuffer<byte> key)
	{
		this = default;

		if (key.IsNull)
		{
			throw new ArgumentNullException(nameof(key));
		}

		_value = key;
		_valid = true;
	}
	#region IEquatable

	/// <summary>
	/// No validity check; a default instance converts to a null buffer, which Hkdf.Extract rejects.
	/// </summary>
	public static implicit operator DataBuffer<byte>(InputKeyingMaterial ikm) => ikm.KeyBytes;

	public bool Equals(InputKeyingMaterial other) => KeyBytes.Equals(other.KeyBytes);

	public override bool Equals(object obj)
	{
		if (!(obj is InputKeyingMaterial))
		{
			return false;
		}

		return Equals((InputKeyingMaterial)obj);
	}

	public override int GetHashCode() => KeyBytes.GetHashCode();

	#endregion
	[Persisted]
	private bool _valid;
	[Persisted]
	private DataBuffer<byte> _value;
}
