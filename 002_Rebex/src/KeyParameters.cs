using System.Globalization;
using Rebex.Security.Cryptography;

/// <summary>
/// Represents the parameters of an asymmetric key.
/// </summary>
internal class KeyParameters
{
	/// <summary>
	/// Initializes a new instance of the <see cref="KeyParameters"/> class.
	/// </summary>
	public KeyParameters()
	{
		// The curve starts empty, not null, so HasCurve is false and ToString prints an empty
		// curve for a fresh instance.
		this.Curve = string.Empty;
		this.KeySizeInBits = null;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="KeyParameters"/> class for the named curve.
	/// </summary>
	public KeyParameters(string curve)
		: this()
	{
		this.Curve = curve;
	}

	/// <summary>
	/// The name of the curve.
	/// </summary>
	public static explicit operator string(KeyParameters parameters) => parameters.Curve;

	/// <summary>
	/// Gets or sets the asymmetric key algorithm identifier.
	/// </summary>
	/// <value>The asymmetric key algorithm identifier.</value>
	public AsymmetricKeyAlgorithmId AlgorithmId { get; set; }

	/// <summary>
	/// Gets or sets the elliptic curve algorithm identifier.
	/// </summary>
	/// <value>The identifier of the elliptic curve.</value>
	public string Curve { get; set; }

	/// <summary>
	/// Gets or sets the asymmetric key size in bits.
	/// </summary>
	/// <value>The asymmetric key size in bits.</value>
	public int? KeySizeInBits { get; set; }

	/// <summary>
	/// Gets a value indicating whether a curve is specified.
	/// </summary>
	/// <value><see langword="true"/> if a curve is specified; otherwise, <see langword="false" />.</value>
	public bool HasCurve => !string.IsNullOrEmpty(this.Curve);

	/// <summary>
	/// Returns a value indicating whether the key size is valid.
	/// </summary>
	/// <returns><see langword="true"/> if no curve is specified and the key size is either not set or not positive; otherwise, <see langword="false" />.</returns>
	public bool IsKeySizeValid()
	{
		// A key size counts as valid only when no curve is set; any non-empty curve makes this
		// false whatever the size.
		var valid = string.IsNullOrEmpty(this.Curve);
		var keySize = this.KeySizeInBits;

		if (valid)
		{
			if (keySize != null)
			{
				// With no curve, an explicit size is accepted only when it is zero or negative: 0
				// and -1 return true, 2048 returns false.
				return keySize.GetValueOrDefault() <= 0;
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// Returns a <see cref="string"/> that represents the current <see cref="KeyParameters"/>.
	/// </summary>
	/// <returns>A <see cref="string"/> that represents the current <see cref="KeyParameters"/>.</returns>
	public override string ToString()
	{
		// Invariant culture keeps the text the same on every machine; a null key size prints as
		// empty.
		return string.Format(CultureInfo.InvariantCulture, "AlgorithmId: {0}, Curve: {1}, KeySizeInBits: {2}", this.AlgorithmId, this.Curve, this.KeySizeInBits);
	}
}
