using System;

/// <summary>
/// Represents output keying material.
/// </summary>
internal struct OutputKeyingMaterial : IEquatable<OutputKeyingMaterial>
{
	/// <summary>
	/// Ouput keying material.
	/// </summary>
	public DataBuffer<byte> KeyBytes => _outputKeyingMaterial;

	/// <summary>
	/// Constructs a <see cref="OutputKeyingMaterial"/>.
	/// </summary>
	/// <param name="key">Output keying material.</param>
	public OutputKeyingMaterial(DataBuffer<byte> key)
	{
		// Has no validity flag; a default instance is distinguishable only by its null bytes.
		this = default;

		// Null is refused so Secret conversion always receives real bytes.
		if (key.IsNull)
		{
			throw new ArgumentNullException(nameof(key));
		}

		_outputKeyingMaterial = key;
	}

	#region IEquatable

	public bool Equals(OutputKeyingMaterial other) => KeyBytes.Equals(other.KeyBytes);

	public override bool Equals(object obj)
	{
		if (!(obj is OutputKeyingMaterial))
		{
			return false;
		}

		return Equals((OutputKeyingMaterial)obj);
	}

	public override int GetHashCode() => KeyBytes.GetHashCode();

	#endregion

	/// <summary>
	/// Unchecked conversion; a default instance yields a null buffer.
	/// </summary>
	public static implicit operator DataBuffer<byte>(OutputKeyingMaterial ikm) => ikm.KeyBytes;

	[Persisted]
	private DataBuffer<byte> _outputKeyingMaterial;
}
