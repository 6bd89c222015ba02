/*
 * Holds a two-field ASN.1 sequence of a salt octet string followed by an integer iteration count,
 * built either empty or from a salt and count. yyk returns the two field nodes by position, and
 * yym throws unless position 1 was requested, so an iteration count must follow the salt.
 */
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Asn1;

internal class PbeParameters : IAsn1Node
{
	private bool hasIterationCount;
	private readonly Asn1OctetString salt = new Asn1OctetString();
	private readonly Asn1Integer iterationCount = new Asn1Integer();

	public byte[] CopySalt()
	{
		// Clone returns a new array, so callers can change the result without touching the stored
		// salt.
		return (byte[])salt.tlk.Clone();
	}

	public int IterationCount
	{
		get
		{
			return iterationCount.ulg();
		}
	}

	public PbeParameters() { }

	public PbeParameters(byte[] saltValue, int iterations)
	{
		salt = new Asn1OctetString(saltValue);
		iterationCount = new Asn1Integer(iterations);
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
				return salt;
			case 1:
				hasIterationCount = true;
				return iterationCount;
			default:
				return null;
		}
	}

	void IAsn1Node.yyl(byte[] data, int offset, int count) { }

	void IAsn1Node.yym()
	{
		if (!hasIterationCount)
		{
			throw new CryptographicException("Invalid PBEParameter.");
		}
	}

	void IAsn1Node.yyn(AsnWriter writer)
	{
		writer.axw(new IAsn1Node[] { salt, iterationCount });
	}

	#endregion
}
