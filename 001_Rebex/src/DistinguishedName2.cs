using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// X.501 Name node: a SEQUENCE of relative distinguished names, each a SET of attributes (an
/// object identifier and a DER-encoded value).
/// </summary>
internal class DistinguishedName2 : List<DistinguishedName2.RelativeName>, IAsn1Node
{
	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
		// Clearing on Begin makes a read into a reused instance replace earlier names rather than
		// append to them.
		Clear();
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		// Each child becomes one relative name, added in the order read, so list order is encoding
		// order.
		var name = new RelativeName();
		Add(name);
		return name;
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.End()
	{
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		// Written back as a SEQUENCE in list order.
		visitor.WriteSequence(ToArray());
	}

	/// <summary>
	/// A relative distinguished name: a SET of attributes.
	/// </summary>
	internal class RelativeName : List<Attribute>, IAsn1Node
	{
		void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
		{
			Asn1Codec.CheckType(Asn1Type.Set, type, constructed);
			// Cleared for the same reason as the outer list.
			Clear();
		}

		IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
		{
			// Attributes are kept in the order they are read.
			var attribute = new Attribute();
			Add(attribute);
			return attribute;
		}

		void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.End()
		{
		}

		void IAsn1Node.Accept(Asn1Visitor visitor)
		{
			visitor.WriteSet(ToArray());
		}
	}

	/// <summary>
	/// AttributeTypeAndValue: the attribute's object identifier and its DER-encoded value.
	/// </summary>
	internal class Attribute : IAsn1Node
	{
		public ObjectIdentifier objectID;

		public byte[] value;

		private DerOid typeNode;

		private Asn1SetContainer valueNode;

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
		{
			Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
		{
			// Index 0 is the type identifier, index 1 the value, kept whole as raw encoding; any
			// further child gets no node.
			switch (index)
			{
				case 0:
					typeNode = new DerOid();
					return typeNode;
				case 1:
					valueNode = new Asn1SetContainer();
					return valueNode;
				default:
					return null;
			}
		}

		void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.End()
		{
			// Both the type and the value must have been read, else the attribute is rejected.
			if (typeNode == null || valueNode == null)
				throw new CryptographicException("Invalid distinguished name attribute.");
			objectID = typeNode.Oid;
			// value holds the DER encoding of the value element, not its decoded content.
			value = Asn1Visitor.Write(valueNode);
		}

		void IAsn1Node.Accept(Asn1Visitor visitor)
		{
			visitor.WriteSequence(new DerOid(objectID), new Asn1SetContainer(value));
		}
	}
}
