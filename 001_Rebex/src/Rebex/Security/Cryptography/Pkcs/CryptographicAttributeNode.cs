using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// A PKCS attribute (RFC 2986 section 4.1, RFC 5652 section 5.3): its type and its values, each
	/// kept as its DER encoding.
	/// </summary>
	public class CryptographicAttributeNode : IAsn1Node
	{
		private DerOid oidNode;
		private ValueSet valueSet;

		public CryptographicAttributeNode(ObjectIdentifier oid, byte[][] values)
		{
			if (oid == null)
				throw new ArgumentNullException("oid");
			if (values == null)
				throw new ArgumentNullException("values");
			Oid = oid;
			// Only the outer array is copied. Each value array is shared with the caller.
			Values = new List<byte[]>(values);
		}

		internal CryptographicAttributeNode()
		{
		}

		public ObjectIdentifier Oid { get; private set; }

		public IList<byte[]> Values { get; private set; }

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
		{
			Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
		{
			// Child 0 is the attribute type and child 1 the value set. Any further child gets
			// null.
			switch (index)
			{
				case 0:
					oidNode = new DerOid();
					return oidNode;
				case 1:
					valueSet = new ValueSet();
					return valueSet;
				default:
					return null;
			}
		}

		void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.End()
		{
			// Both the type and the value set are required. An empty set is allowed and gives no
			// values.
			if (oidNode == null || valueSet == null)
				throw new CryptographicException("Invalid cryptographic attribute.");
			Oid = oidNode.Oid;
			Values = new List<byte[]>();
			// Each value is kept as the raw encoding of one element of the set.
			foreach (Asn1SetContainer value in valueSet.Items)
				Values.Add(value.RawData);
		}

		void IAsn1Node.Accept(Asn1Visitor visitor)
		{
			var values = new List<IAsn1Node>();
			foreach (byte[] value in Values)
				values.Add(new Asn1SetContainer(value));
			// The encoding is rebuilt from Values, so list changes made after decoding are written
			// out.
			visitor.WriteSequence(new DerOid(Oid), new ValueSet(values));
		}

		/// <summary>
		/// The SET OF AttributeValue.
		/// </summary>
		private sealed class ValueSet : IAsn1Node
		{
			public readonly List<IAsn1Node> Items;

			public ValueSet()
			{
				Items = new List<IAsn1Node>();
			}

			public ValueSet(List<IAsn1Node> items)
			{
				// The given list is used as is, not copied.
				Items = items;
			}

			void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
			{
				Asn1Codec.CheckType(Asn1Type.Set, type, constructed);
			}

			IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
			{
				var item = new Asn1SetContainer();
				Items.Add(item);
				return item;
			}

			void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
			{
			}

			void IAsn1Node.End()
			{
			}

			void IAsn1Node.Accept(Asn1Visitor visitor)
			{
				visitor.WriteConstructed(Asn1Type.Set, Items.ToArray());
			}
		}
	}
}
