using System;
using System.Globalization;

/// <summary>
/// The output size in bytes of the hash that a TLS 1.3 key schedule runs on; every secret of the
/// schedule is exactly this long. A default value has size 0 and is not valid.
/// </summary>
internal readonly struct HashAlgorithm2 : IEquatable<HashAlgorithm2>
{
	private readonly int size;

	public HashAlgorithm2(int size)
	{
		if (size <= 0)
			throw new ArgumentOutOfRangeException(nameof(size));
		this.size = size;
	}

	public bool IsValid => size > 0;

	public void EnsureValid()
	{
		if (!IsValid)
			throw new InvalidOperationException("The hash size is not initialized.");
	}

	public void EnsureDefined() => EnsureValid();

	public static explicit operator int(HashAlgorithm2 value) => value.size;

	public bool Equals(HashAlgorithm2 other) => size == other.size;

	public override bool Equals(object obj) => obj is HashAlgorithm2 other && Equals(other);

	public override int GetHashCode() => size;

	public override string ToString() => size.ToString(CultureInfo.InvariantCulture);
}
