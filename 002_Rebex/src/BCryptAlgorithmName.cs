using System;

/// <summary>
/// Represents the supported cryptographic algorithms for the Remote protocol.
/// </summary>
internal class BCryptAlgorithmName : IEquatable<BCryptAlgorithmName>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="BCryptAlgorithmName"/> class.
	/// </summary>
	/// <param name="algorithm">The algorithm name.</param>
	/// <param name="curve">The curve name, or an empty string if the algorithm has no distinct curve.</param>
	public BCryptAlgorithmName(string algorithm, string curve)
	{
		// A null or empty algorithm is rejected, so AlgorithmName, CurveName and FullName are
		// never empty and HasDistinctCurve never compares against null.
		if (string.IsNullOrEmpty(algorithm))
			throw new ArgumentException("algorithm");

		AlgorithmName = algorithm;
		// The trailing "\0" gives a null-terminated form of the name, built once here instead of
		// on each use.
		NullTerminatedName = algorithm + "\0";
		// With no curve the curve name falls back to the algorithm name, so for new
		// BCryptAlgorithmName("RSA") both are "RSA" and HasDistinctCurve is false.
		CurveName = !string.IsNullOrEmpty(curve) ? curve : algorithm;
		NullTerminatedCurveName = CurveName + "\0";
		// ComputeName reads AlgorithmName and CurveName through HasDistinctCurve, so this must
		// stay after both are assigned; moved earlier it would throw on a null CurveName.
		FullName = ComputeName();
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="BCryptAlgorithmName"/> class.
	/// </summary>
	/// <param name="algorithm">The algorithm name.</param>
	public BCryptAlgorithmName(string algorithm)
		: this(algorithm, string.Empty)
	{
	}

	/// <summary>
	/// Gets the full name of the algorithm, including the curve if it differs from the algorithm name.
	/// </summary>
	/// <value>The full name of the algorithm.</value>
	public string FullName { get; private set; }

	/// <summary>
	/// Gets the null-terminated algorithm name.
	/// </summary>
	/// <value>The null-terminated algorithm name.</value>
	public string NullTerminatedName { get; private set; }

	/// <summary>
	/// Gets the null-terminated curve name.
	/// </summary>
	/// <value>The null-terminated curve name.</value>
	public string NullTerminatedCurveName { get; private set; }

	/// <summary>
	/// Gets the algorithm name.
	/// </summary>
	/// <value>The algorithm name.</value>
	public string AlgorithmName { get; }

	/// <summary>
	/// Gets the curve name, or the algorithm name if no curve was specified.
	/// </summary>
	/// <value>The curve name.</value>
	public string CurveName { get; }

	/// <summary>
	/// Gets the ECDH_P256 algorithm.
	/// </summary>
	/// <value>The ECDH_P256 algorithm.</value>
	public static BCryptAlgorithmName EcdhP256 { get; } = new BCryptAlgorithmName("ECDH_P256");

	/// <summary>
	/// Gets the ECDH_P384 algorithm.
	/// </summary>
	/// <value>The ECDH_P384 algorithm.</value>
	public static BCryptAlgorithmName EcdhP384 { get; } = new BCryptAlgorithmName("ECDH_P384");

	/// <summary>
	/// Gets the ECDH_P521 algorithm.
	/// </summary>
	/// <value>The ECDH_P521 algorithm.</value>
	public static BCryptAlgorithmName EcdhP521 { get; } = new BCryptAlgorithmName("ECDH_P521");

	/// <summary>
	/// Gets the ECDH secP256r1 algorithm.
	/// </summary>
	/// <value>The ECDH secP256r1 algorithm.</value>
	public static BCryptAlgorithmName EcdhSecP256r1 { get; } = new BCryptAlgorithmName("ECDH", "secP256r1");

	/// <summary>
	/// Gets the ECDH secP384r1 algorithm.
	/// </summary>
	/// <value>The ECDH secP384r1 algorithm.</value>
	public static BCryptAlgorithmName EcdhSecP384r1 { get; } = new BCryptAlgorithmName("ECDH", "secP384r1");

	/// <summary>
	/// Gets the ECDH secP521r1 algorithm.
	/// </summary>
	/// <value>The ECDH secP521r1 algorithm.</value>
	public static BCryptAlgorithmName EcdhSecP521r1 { get; } = new BCryptAlgorithmName("ECDH", "secP521r1");

	/// <summary>
	/// Gets the ECDH secP256k1 algorithm.
	/// </summary>
	/// <value>The ECDH secP256k1 algorithm.</value>
	public static BCryptAlgorithmName EcdhSecP256k1 { get; } = new BCryptAlgorithmName("ECDH", "secP256k1");

	/// <summary>
	/// Gets the ECDH brainpoolP256r1 algorithm.
	/// </summary>
	/// <value>The ECDH brainpoolP256r1 algorithm.</value>
	public static BCryptAlgorithmName EcdhBrainpoolP256r1 { get; } = new BCryptAlgorithmName("ECDH", "brainpoolP256r1");

	/// <summary>
	/// Gets the ECDH brainpoolP384r1 algorithm.
	/// </summary>
	/// <value>The ECDH brainpoolP384r1 algorithm.</value>
	public static BCryptAlgorithmName EcdhBrainpoolP384r1 { get; } = new BCryptAlgorithmName("ECDH", "brainpoolP384r1");

	/// <summary>
	/// Gets the ECDH brainpoolP512r1 algorithm.
	/// </summary>
	/// <value>The ECDH brainpoolP512r1 algorithm.</value>
	public static BCryptAlgorithmName EcdhBrainpoolP512r1 { get; } = new BCryptAlgorithmName("ECDH", "brainpoolP512r1");

	/// <summary>
	/// Gets the ECDH curve25519 algorithm.
	/// </summary>
	/// <value>The ECDH curve25519 algorithm.</value>
	public static BCryptAlgorithmName EcdhCurve25519 { get; } = new BCryptAlgorithmName("ECDH", "curve25519");

	/// <summary>
	/// Gets the ECDSA_P256 algorithm.
	/// </summary>
	/// <value>The ECDSA_P256 algorithm.</value>
	public static BCryptAlgorithmName EcdsaP256 { get; } = new BCryptAlgorithmName("ECDSA_P256");

	/// <summary>
	/// Gets the ECDSA_P384 algorithm.
	/// </summary>
	/// <value>The ECDSA_P384 algorithm.</value>
	public static BCryptAlgorithmName EcdsaP384 { get; } = new BCryptAlgorithmName("ECDSA_P384");

	/// <summary>
	/// Gets the ECDSA_P521 algorithm.
	/// </summary>
	/// <value>The ECDSA_P521 algorithm.</value>
	public static BCryptAlgorithmName EcdsaP521 { get; } = new BCryptAlgorithmName("ECDSA_P521");

	/// <summary>
	/// Gets the ECDSA curve25519 algorithm.
	/// </summary>
	/// <value>The ECDSA curve25519 algorithm.</value>
	public static BCryptAlgorithmName EcdsaCurve25519 { get; } = new BCryptAlgorithmName("ECDSA", "curve25519");

	/// <summary>
	/// Gets the ECDSA secP256r1 algorithm.
	/// </summary>
	/// <value>The ECDSA secP256r1 algorithm.</value>
	public static BCryptAlgorithmName EcdsaSecP256r1 { get; } = new BCryptAlgorithmName("ECDSA", "secP256r1");

	/// <summary>
	/// Gets the ECDSA secP384r1 algorithm.
	/// </summary>
	/// <value>The ECDSA secP384r1 algorithm.</value>
	public static BCryptAlgorithmName EcdsaSecP384r1 { get; } = new BCryptAlgorithmName("ECDSA", "secP384r1");

	/// <summary>
	/// Gets the ECDSA secP521r1 algorithm.
	/// </summary>
	/// <value>The ECDSA secP521r1 algorithm.</value>
	public static BCryptAlgorithmName EcdsaSecP521r1 { get; } = new BCryptAlgorithmName("ECDSA", "secP521r1");

	/// <summary>
	/// Gets the ECDSA secP256k1 algorithm.
	/// </summary>
	/// <value>The ECDSA secP256k1 algorithm.</value>
	public static BCryptAlgorithmName EcdsaSecP256k1 { get; } = new BCryptAlgorithmName("ECDSA", "secP256k1");

	/// <summary>
	/// Gets the ECDSA brainpoolP256r1 algorithm.
	/// </summary>
	/// <value>The ECDSA brainpoolP256r1 algorithm.</value>
	public static BCryptAlgorithmName EcdsaBrainpoolP256r1 { get; } = new BCryptAlgorithmName("ECDSA", "brainpoolP256r1");

	/// <summary>
	/// Gets the ECDSA brainpoolP384r1 algorithm.
	/// </summary>
	/// <value>The ECDSA brainpoolP384r1 algorithm.</value>
	public static BCryptAlgorithmName EcdsaBrainpoolP384r1 { get; } = new BCryptAlgorithmName("ECDSA", "brainpoolP384r1");

	/// <summary>
	/// Gets the ECDSA brainpoolP512r1 algorithm.
	/// </summary>
	/// <value>The ECDSA brainpoolP512r1 algorithm.</value>
	public static BCryptAlgorithmName EcdsaBrainpoolP512r1 { get; } = new BCryptAlgorithmName("ECDSA", "brainpoolP512r1");

	/// <summary>
	/// Gets the SHA256 algorithm.
	/// </summary>
	/// <value>The SHA256 algorithm.</value>
	public static BCryptAlgorithmName Sha256 { get; } = new BCryptAlgorithmName("SHA256");

	/// <summary>
	/// Gets the SHA384 algorithm.
	/// </summary>
	/// <value>The SHA384 algorithm.</value>
	public static BCryptAlgorithmName Sha384 { get; } = new BCryptAlgorithmName("SHA384");

	/// <summary>
	/// Gets the SHA512 algorithm.
	/// </summary>
	/// <value>The SHA512 algorithm.</value>
	public static BCryptAlgorithmName Sha512 { get; } = new BCryptAlgorithmName("SHA512");

	/// <summary>
	/// Gets the AES algorithm.
	/// </summary>
	/// <value>The AES algorithm.</value>
	public static BCryptAlgorithmName Aes { get; } = new BCryptAlgorithmName("AES");
	/// <summary>
	/// Gets the Diffie-Hellman key exchange algorithm.
	/// </summary>
	/// <value>The Diffie-Hellman key exchange algorithm.</value>
	public static BCryptAlgorithmName Dh { get; } = new BCryptAlgorithmName("DH");

	/// <summary>
	/// Gets the RSA algorithm.
	/// </summary>
	/// <value>The RSA algorithm.</value>
	public static BCryptAlgorithmName Rsa { get; } = new BCryptAlgorithmName("RSA");

	/// <summary>
	/// Gets the DSA algorithm.
	/// </summary>
	/// <value>The DSA algorithm.</value>
	public static BCryptAlgorithmName Dsa { get; } = new BCryptAlgorithmName("DSA");

	/// <summary>
	/// Returns a value indicating whether this instance is equal to a specified object.
	/// </summary>
	/// <param name="other">An object to compare with this instance.</param>
	/// <returns><see langword="true"/> if other is an <see cref="BCryptAlgorithmName"/> and its value is the same as this instance; otherwise, <see langword="false" />.</returns>
	public bool Equals(BCryptAlgorithmName other)
	{
		if (other == null)
			return false;

		if (object.ReferenceEquals(this, other))
			return true;

		// Equality rests on FullName alone, ordinal and case-sensitive, so "ecdh" and "ECDH" are
		// different names.
		return string.Equals(this.FullName, other.FullName, StringComparison.Ordinal);
	}

	/// <summary>
	/// Returns a value indicating whether the curve name differs from the algorithm name.
	/// </summary>
	/// <returns><see langword="true"/> if the curve name differs from the algorithm name; otherwise, <see langword="false" />.</returns>
	public bool HasDistinctCurve()
	{
		// This compares with the culture-free, case-sensitive string equality, the same rule
		// Equals uses on FullName.
		return !CurveName.Equals(AlgorithmName) ? true : false;
	}

	/// <summary>
	/// Returns a value indicating whether this instance is equal to a specified object.
	/// </summary>
	/// <param name="obj">An object to compare with this instance.</param>
	/// <returns><see langword="true"/> if other is an <see cref="BCryptAlgorithmName"/> and its value is the same as this instance; otherwise, <see langword="false" />.</returns>
	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}

		if (ReferenceEquals(this, obj))
		{
			return true;
		}

		// An exact type match is required, so an instance of a derived type never equals a base
		// instance even with the same FullName.
		if (obj.GetType() != GetType())
		{
			return false;
		}

		return Equals((BCryptAlgorithmName)obj);
	}

	/// <summary>
	/// Computes and returns the hash code for this <see cref="BCryptAlgorithmName"/>.
	/// </summary>
	/// <returns>A hash code for this <see cref="BCryptAlgorithmName"/>.</returns>
	public override int GetHashCode()
	{
		// Hashes FullName, the same value Equals compares, so equal instances always hash alike.
		return FullName == null ? 0 : FullName.GetHashCode();
	}

	/// <summary>
	/// Indicates whether the current <see cref="BCryptAlgorithmName"/> is equal to another <see cref="BCryptAlgorithmName"/>.
	/// </summary>
	/// <param name="left">An <see cref="BCryptAlgorithmName"/> to compare to the current one.</param>
	/// <param name="right">An <see cref="BCryptAlgorithmName"/> to compare to the current one.</param>
	/// <returns>true if the current one is equal to another one; otherwise, false.</returns>
	public static bool operator ==(BCryptAlgorithmName left, BCryptAlgorithmName right)
	{
		// This calls the static object.Equals, which handles two nulls or one null before reaching
		// the override, so the operator never recurses into itself.
		return Equals(left, right);
	}

	/// <summary>
	/// Indicates whether the current <see cref="BCryptAlgorithmName"/> is not equal to another <see cref="BCryptAlgorithmName"/>.
	/// </summary>
	/// <param name="left">An <see cref="BCryptAlgorithmName"/> to compare to the current one.</param>
	/// <param name="right">An <see cref="BCryptAlgorithmName"/> to compare to the current one.</param>
	/// <returns>true if the current one is not equal to another one; otherwise, false.</returns>
	public static bool operator !=(BCryptAlgorithmName left, BCryptAlgorithmName right)
	{
		return !Equals(left, right);
	}

	/// <summary>
	/// Yields "ECDH-secP256r1" for ("ECDH", "secP256r1") and just "ECDSA_P256" for ("ECDSA_P256"),
	/// so each catalogue entry has a distinct full name.
	/// </summary>
	private string ComputeName()
	{
		if (!HasDistinctCurve())
		{
			return AlgorithmName;
		}

		// Passing the algorithm name itself as the curve, as in ("DH", "DH"), yields "DH", the
		// same as ("DH"), so the two compare equal.
		return $"{AlgorithmName}-{CurveName}";
	}
}
