using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;

/// <summary>
/// Decodes DER structures into their object forms.
/// </summary>
internal static class Asn1Codec
{
	/// <summary>
	/// Decodes a Name: SEQUENCE OF RelativeDistinguishedName, each a SET OF
	/// SEQUENCE { type OBJECT IDENTIFIER, value ANY }. Malformed data throws CryptographicException.
	/// </summary>
	public static void Decode(DistinguishedName2 name, byte[] data)
	{
		try
		{
			AsnReader reader = new AsnReader(data, AsnEncodingRules.DER);
			AsnReader rdns = reader.ReadSequence();
			reader.ThrowIfNotEmpty();
			while (rdns.HasData)
			{
				AsnReader set = rdns.ReadSetOf();
				List<DistinguishedName2.Attribute> attributes = new List<DistinguishedName2.Attribute>();
				while (set.HasData)
				{
					AsnReader pair = set.ReadSequence();
					string oid = pair.ReadObjectIdentifier();
					byte[] value = pair.ReadEncodedValue().ToArray();
					pair.ThrowIfNotEmpty();
					attributes.Add(new DistinguishedName2.Attribute(new Oid(oid), value));
				}
				name.Add(attributes);
			}
		}
		catch (AsnContentException ex)
		{
			throw new CryptographicException("Invalid distinguished name.", ex);
		}
	}
}
