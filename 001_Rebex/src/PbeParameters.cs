/*
 * Holds a PBE salt and iteration count and moves them to and from an ASN.1 SEQUENCE: Begin checks
 * the outer tag, GetChild hands each element to its field, End validates, and Accept writes both
 * back.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

class PbeParameters
	: IAsn1Node
{
	public byte[] GetSaltBytes()
	{
		// Returns a copy so callers cannot alter the stored salt.
		return (byte[])salt.Data.Clone();
	}

	public int IterationCount
	{
		get
		{
			return iterationCount.ToInt32();
		}
	}

	private readonly KeyBlob salt = new KeyBlob();
	private readonly IntegerValue iterationCount = new IntegerValue();
	private bool hasIterationCount;

	public PbeParameters()
	{
	}

	public PbeParameters(byte[] saltBytes, int iterations)
	{
		salt = new KeyBlob(saltBytes);
		iterationCount = new IntegerValue(iterations);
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
				return salt;
			case 1:
				// Marks that the second element arrived, so End can reject a sequence that holds
				// only a salt.
				hasIterationCount = true;
				return iterationCount;
			default:
				return null;
		}
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.End()
	{
		if (!hasIterationCount)
			throw new CryptographicException("Invalid PBEParameter.");
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		visitor.WriteSequence(salt, iterationCount);
	}
}
