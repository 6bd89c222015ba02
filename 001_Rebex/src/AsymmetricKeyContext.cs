/*
 * Holds an asymmetric key's setup in one of two exclusive forms: an algorithm id with cipher
 * settings, or an algorithm id with key parameters. The two flags record which constructor ran.
 */
using Rebex.Security.Cryptography;

internal class AsymmetricKeyContext
{
	public AsymmetricKeyContext(AsymmetricKeyAlgorithmId algorithmId, CipherSettings cipherSettings)
	{
		AlgorithmId = algorithmId;
		CipherSettings = cipherSettings;
		IsAlgorithmBased = true;
		IsParamsBased = false;
	}

	public AsymmetricKeyContext(AsymmetricKeyAlgorithmId algorithmId, KeyParameters keyParameters)
	{
		AlgorithmId = algorithmId;
		KeyParameters = keyParameters;
		IsParamsBased = true;
		IsAlgorithmBased = false;
	}

	/// <summary>
	/// Exactly one of IsParamsBased and IsAlgorithmBased is true. The other form's member is left
	/// unset.
	/// </summary>
	public bool IsParamsBased { get; private set; }

	public AsymmetricKeyAlgorithmId AlgorithmId { get; private set; }

	public KeyParameters KeyParameters { get; private set; }

	public CipherSettings CipherSettings { get; private set; }

	public bool IsAlgorithmBased { get; private set; }
}
