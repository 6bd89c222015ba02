using System.Collections.Generic;
using System.Formats.Asn1;

/// <summary>
/// Encodes object forms as DER.
/// </summary>
internal static class Asn1Visitor
{
	/// <summary>Encodes a Name in the order of its relative distinguished names.</summary>
	public static byte[] Write(DistinguishedName2 name)
	{
		AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
		writer.PushSequence();
		foreach (List<DistinguishedName2.Attribute> attributes in name)
		{
			writer.PushSetOf();
			foreach (DistinguishedName2.Attribute attribute in attributes)
			{
				writer.PushSequence();
				writer.WriteObjectIdentifier(attribute.objectID.Value);
				writer.WriteEncodedValue(attribute.value);
				writer.PopSequence();
			}
			writer.PopSetOf();
		}
		writer.PopSequence();
		return writer.Encode();
	}
}
