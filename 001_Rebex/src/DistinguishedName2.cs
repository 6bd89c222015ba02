using System.Collections.Generic;
using System.Security.Cryptography;

/// <summary>
/// A decoded X.501 Name (RFC 5280 section 4.1.2.4): the relative distinguished names in encoding
/// order, each a list of attribute type and value pairs.
/// </summary>
internal class DistinguishedName2 : List<List<DistinguishedName2.Attribute>>
{
	/// <summary>An AttributeTypeAndValue: the type's object identifier and the DER encoding of the value.</summary>
	internal class Attribute
	{
		public Oid objectID;

		public byte[] value;

		public Attribute(Oid objectID, byte[] value)
		{
			this.objectID = objectID;
			this.value = value;
		}
	}
}
