using System;
using Rebex;
using Rebex.Security.Cryptography;

/// <summary>
/// Describes an asymmetric key algorithm.
/// </summary>
internal class AsymmetricKeyDescriptor
{
	/// <summary>
	/// Initializes a new instance of the <see cref="AsymmetricKeyDescriptor"/> class.
	/// </summary>
	/// <param name="name">An algorithm name.</param>
	/// <param name="sourceKeyType">The ASN tag that identifies the source key type.</param>
	/// <param name="bCryptAlgorithmName">A Windows CNG provider algorithm name that identifies the algorithm. See http://msdn2.microsoft.com/en-us/library/aa375534.aspx for list of algorithm names.</param>
	/// <param name="asymmetricKeyAlgorithmId">The asymmetric key algorithm identifier.</param>
	public AsymmetricKeyDescriptor(string name, AsnTagValue sourceKeyType, BCryptAlgorithmName bCryptAlgorithmName, AsymmetricKeyAlgorithmId asymmetricKeyAlgorithmId)
	{
		// The null check runs first because the default-tag check below calls Equals on this
		// argument.
		if (bCryptAlgorithmName == null)
			throw new ArgumentNullException(nameof(bCryptAlgorithmName));

		if (string.IsNullOrEmpty(name))
			throw new ArgumentException(nameof(name));

		// A default ASN tag is allowed only for RSA or DSA; any other algorithm with no source key
		// type is rejected.
		if (sourceKeyType == default(AsnTagValue))
		{
			if (!IsRsaOrDsa(bCryptAlgorithmName))
				throw new ArgumentException("algorithmTag");
		}

		// An undefined numeric cast of the enum is rejected, so AlgorithmId always holds a
		// declared member.
		if (!Enum.IsDefined(typeof(AsymmetricKeyAlgorithmId), asymmetricKeyAlgorithmId))
			throw new ArgumentException(nameof(asymmetricKeyAlgorithmId));

		this.Name = name;
		this.SourceKeyType = sourceKeyType;
		this.BCryptAlgorithm = bCryptAlgorithmName;
		this.AlgorithmId = asymmetricKeyAlgorithmId;
		// The key type is derived from the source tag, including the default tag accepted for RSA
		// and DSA.
		this.KeyType = CurveValidator.GetKeyType(sourceKeyType);
	}

	private static bool IsRsaOrDsa(BCryptAlgorithmName algorithmName)
	{
		// Comparison goes through Equals on FullName, so any instance named "RSA" or "DSA"
		// matches, not just the static ones.
		if (!algorithmName.Equals(BCryptAlgorithmName.Rsa))
			return algorithmName.Equals(BCryptAlgorithmName.Dsa);

		return true;
	}

	/// <summary>
	/// Gets the name of the algorithm.
	/// </summary>
	/// <value>The name of the algorithm.</value>
	public string Name { get; private set; }

	/// <summary>
	/// Gets the ASN tag that identifies the source key type.
	/// </summary>
	/// <value>The ASN tag that identifies the source key type.</value>
	public AsnTagValue SourceKeyType { get; private set; }

	/// <summary>
	/// Gets the ASN tag that identifies the key type.
	/// </summary>
	/// <value>The ASN tag that identifies the key type.</value>
	public AsnTagValue KeyType { get; private set; }

	/// <summary>
	/// Gets the Windows CNG algorithm name. BCrypt algorithm names are specified at http://msdn2.microsoft.com/en-us/library/aa375534.aspx
	/// </summary>
	/// <value>The Windows CNG algorithm name.</value>
	public BCryptAlgorithmName BCryptAlgorithm { get; private set; }

	/// <summary>
	/// Gets a value of <see cref="AsymmetricKeyAlgorithmId"/> enumeration that identifies the asymmetric key algorithm.
	/// </summary>
	/// <value>A value of <see cref="AsymmetricKeyAlgorithmId"/> enumeration that identifies the asymmetric key algorithm.</value>
	public AsymmetricKeyAlgorithmId AlgorithmId { get; private set; }

	/// <summary>
	/// Returns a <see cref="string"/> that represents the current <see cref="AsymmetricKeyDescriptor"/>.
	/// </summary>
	/// <returns>A <see cref="string"/> that represents the current <see cref="AsymmetricKeyDescriptor"/>.</returns>
	public override string ToString()
	{
		// Only the name is shown; two descriptors with the same name print the same.
		return string.Format("Name: {0}", Name);
	}
}
