/*
 * Holds an asymmetric key's algorithm id, an optional curve name and an optional key size, with a
 * formatted ToString for diagnostics.
 */
using Rebex.Security.Cryptography;

internal class AsymmetricKeyInfo
{
	public AsymmetricKeyInfo()
	{
		Curve = string.Empty;
		KeySizeInBits = default;
	}

	public AsymmetricKeyAlgorithmId AlgorithmId
	{
		get => algorithmId;
		set => algorithmId = value;
	}
	public string Curve
	{
		get => curve;
		set => curve = value;
	}
	public int? KeySizeInBits
	{
		get => keySizeInBits;
		set => keySizeInBits = value;
	}
	public bool HasCurve => !string.IsNullOrEmpty(Curve);

	/// <summary>
	/// Returns false whenever a curve is set. Otherwise it returns true when no key size is given
	/// or when the size is zero or negative, so a KeySizeInBits of 2048 with no curve gives false.
	/// </summary>
	public bool IsValid()
	{
		if (!string.IsNullOrEmpty(Curve))
		{
			return false;
		}
		int? keySize = KeySizeInBits;
		if (!keySize.HasValue)
		{
			return true;
		}
		return keySize <= 0;
	}
	public override string ToString()
	{
		return StringFormatter.Format("AlgorithmId: {0}, Curve: {1}, KeySizeInBits: {2}", new object[] { AlgorithmId, Curve, KeySizeInBits });
	}

	private AsymmetricKeyAlgorithmId algorithmId;
	private string curve;
	private int? keySizeInBits;
}
