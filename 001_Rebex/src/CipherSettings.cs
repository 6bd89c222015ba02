using System;

/// <summary>
/// Size of a key given in bits (a bulk cipher key, a finite-field group); NumberOfBytes is the
/// length of its bytes.
/// </summary>
internal sealed class CipherSettings : IEquatable<CipherSettings>
{
	private readonly int sizeInBits;

	public CipherSettings(int sizeInBits)
	{
		if (sizeInBits <= 0 || sizeInBits % 8 != 0)
		{
			throw new ArgumentOutOfRangeException(nameof(sizeInBits));
		}

		this.sizeInBits = sizeInBits;
	}

	public int NumberOfBytes => sizeInBits / 8;

	/// <summary>
	/// Key length in bytes, the output length of the key's HKDF-Expand-Label.
	/// </summary>
	public int KeyLength => NumberOfBytes;

	public bool Equals(CipherSettings other) => other != null && sizeInBits == other.sizeInBits;

	public override bool Equals(object obj) => Equals(obj as CipherSettings);

	public override int GetHashCode() => sizeInBits;
}
