/*
 * Holds the two AlgorithmIdentifiers of a PBES2 parameter block, key derivation first and
 * encryption second, and decodes or encodes them as an ASN.1 SEQUENCE. While decoding, GetChild
 * creates each identifier as its element arrives, and End throws unless both were filled. Accept
 * writes them back in the same order.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

class Pbes2Parameters
	: IAsn1Node
{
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

	private AlgorithmIdentifier keyDerivationAlgorithm;
	private AlgorithmIdentifier keyEncryptionAlgorithm;

	public Pbes2Parameters()
	{
	}

	public Pbes2Parameters(AlgorithmIdentifier derivationAlgorithm, AlgorithmIdentifier encryptionAlgorithm)
	{
		keyDerivationAlgorithm = derivationAlgorithm;
		keyEncryptionAlgorithm = encryptionAlgorithm;
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		switch (index)
		{
			case 0:
				// A fresh identifier is made on each decode, so decoding into an instance built
				// with the second constructor replaces the algorithms it was given.
				keyDerivationAlgorithm = new AlgorithmIdentifier();
				return keyDerivationAlgorithm;
			case 1:
				keyEncryptionAlgorithm = new AlgorithmIdentifier();
				return keyEncryptionAlgorithm;
			default:
				return null;
		}
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.End()
	{
		// A null field here means decoding never reached that element's position.
		if (keyDerivationAlgorithm == null)
			throw new CryptographicException("Key derivation algorithm not found in PBES2Parameters.");
		if (keyEncryptionAlgorithm == null)
			throw new CryptographicException("Key encryption algorithm not found in PBES2Parameters.");
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		visitor.WriteSequence(keyDerivationAlgorithm, keyEncryptionAlgorithm);
	}
}
