/*
 * Holds a sequence of two algorithm identifiers: the key derivation one first, the key encryption
 * one second. It is built from two given identifiers or left empty. yyk creates a fresh identifier
 * for each position, and yym checks that both exist.
 */
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

internal class Pbes2Parameters : IAsn1Node
{
	private AlgorithmIdentifier keyDerivationAlgorithm;
	private AlgorithmIdentifier keyEncryptionAlgorithm;

	public AlgorithmIdentifier KeyDerivationAlgorithm
	{
		get
		{
			return keyDerivationAlgorithm;
		}
	}

	public AlgorithmIdentifier KeyEncryptionAlgorithm
	{
		get
		{
			return keyEncryptionAlgorithm;
		}
	}

	public Pbes2Parameters() { }

	public Pbes2Parameters(AlgorithmIdentifier keyDerivation, AlgorithmIdentifier keyEncryption)
	{
		keyDerivationAlgorithm = keyDerivation;
		keyEncryptionAlgorithm = keyEncryption;
	}

	#region IAsn1Node Members

	void IAsn1Node.yyj(Asn1Type type, bool constructed, int length)
	{
		Asn1Helper.mgr(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node? IAsn1Node.yyk(Asn1Type type, bool constructed, int index)
	{
		switch (index)
		{
		case 0:
			// A new identifier replaces any one passed to the constructor, so the node returned is
			// the same one kept in the field and exposed by the property.
			keyDerivationAlgorithm = new AlgorithmIdentifier();
			return keyDerivationAlgorithm;
		case 1:
			keyEncryptionAlgorithm = new AlgorithmIdentifier();
			return keyEncryptionAlgorithm;
		default:
			return null;
		}
	}

	void IAsn1Node.yyl(byte[] data, int offset, int count) { }

	void IAsn1Node.yym()
	{
		// Both slots must be set. After the parameterless constructor, that means yyk was called
		// for positions 0 and 1.
		if ((keyDerivationAlgorithm == null ? 0 : 1) == 0)
		{
			throw new CryptographicException("Key derivation algorithm not found in PBES2Parameters.");
		}
		if ((keyEncryptionAlgorithm != null ? 1 : 0) == 0)
		{
			throw new CryptographicException("Key encryption algorithm not found in PBES2Parameters.");
		}
	}

	void IAsn1Node.yyn(AsnWriter writer)
	{
		// The order here matches the positions used by yyk.
		writer.axw(new IAsn1Node[] { keyDerivationAlgorithm, keyEncryptionAlgorithm });
	}

	#endregion
}
