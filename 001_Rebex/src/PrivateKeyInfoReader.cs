/*
 * Guesses which kind of key structure a DER blob holds from the outer SEQUENCE alone.
 * Asn1Codec.Decode drives this node, and GetChild counts the elements and records the tags of the
 * first four, returning null for each. TryReadPrivateKeyInfo then matches that shape against the
 * traditional, PKCS#8, encrypted PKCS#8 and public key layouts.
 */
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Certificates;

class PrivateKeyInfoReader
	: IAsn1Node
{
	private Asn1Type[] childTypes = new Asn1Type[4];
	private int childCount;

	public static bool TryReadPrivateKeyInfo(byte[] data, int length, out PrivateKeyInfo.PrivateKeyFormat format, out KeyAlgorithm algorithm, out string algorithmId)
	{
		PrivateKeyInfoReader version = new PrivateKeyInfoReader();

		Asn1Codec.Decode(version, data, 0, length);
		algorithmId = null;
		algorithm = KeyAlgorithm.Unsupported;
		format = PrivateKeyInfo.PrivateKeyFormat.PublicKey;

		// A leading INTEGER needs at least three elements. Three INTEGERs in a row mean a
		// traditional key told apart by count, so nine or more elements give RSA and exactly six
		// give DSA. INTEGER, non-INTEGER, OCTET STRING means PKCS#8.
		if (version.childTypes[0] == Asn1Type.Integer)
		{
			if (version.childCount >= 3)
			{
				if (version.childTypes[1] == Asn1Type.Integer)
				{
					if (version.childTypes[2] != Asn1Type.Integer)
						return false;

					algorithmId = "";
					format = PrivateKeyInfo.PrivateKeyFormat.Traditional;
					if (version.childCount == 6)
						algorithm = KeyAlgorithm.DSA;
					else if (version.childCount >= 9)
						algorithm = KeyAlgorithm.RSA;
					else
						return false;
				}
				else if (version.childTypes[2] == Asn1Type.OctetString)
				{
					format = PrivateKeyInfo.PrivateKeyFormat.Pkcs8;
					algorithm = KeyAlgorithm.Unsupported;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}
		else if (version.childCount != 2)
		{
			return false;
		}
		else if (version.childTypes[1] == Asn1Type.OctetString)
		{
			format = PrivateKeyInfo.PrivateKeyFormat.EncryptedPkcs8;
			algorithm = KeyAlgorithm.Unsupported;
		}
		else if (version.childTypes[1] == Asn1Type.BitString)
		{
			format = PrivateKeyInfo.PrivateKeyFormat.PublicKey;
			algorithm = KeyAlgorithm.Unsupported;
		}
		else
		{
			return false;
		}

		return true;
	}
	
	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		// Every element is counted, but types are stored only for the first four, so a
		// nine-integer sequence still fits the array.
		childCount = index + 1;
		if (index < 4)
			childTypes[index] = type;

		return null;
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.End()
	{
	}

	public void Accept(Asn1Visitor visitor)
	{
	}
}
