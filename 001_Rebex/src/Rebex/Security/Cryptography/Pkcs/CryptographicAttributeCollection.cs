using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// The attributes of a certification request: [0] IMPLICIT SET OF Attribute (RFC 2986 section
	/// 4.1). Once read-only, no attribute can be added.
	/// </summary>
	public class CryptographicAttributeCollection : IAsn1Node
	{
		private readonly List<CryptographicAttributeNode> items = new List<CryptographicAttributeNode>();
		private bool readOnly;

		public void Add(CryptographicAttributeNode item)
		{
			if (item == null)
				throw new ArgumentNullException("item");
			if (readOnly)
				throw new InvalidOperationException("The collection is read-only.");
			items.Add(item);
		}

		public void SetReadOnly()
		{
			readOnly = true;
		}

		public IEnumerator<CryptographicAttributeNode> GetNodeEnumerator() => items.GetEnumerator();

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
		{
			// The implicit [0] tag replaces the SET tag, so a constructed context-specific 0 is
			// required.
			if (type != Asn1Type.Context0 || !constructed)
				throw new CryptographicException("Unexpected ASN.1 type " + type + ", attributes [0] were expected.");
		}

		/// <summary>
		/// Decoding appends straight to the list, bypassing the read-only check in Add.
		/// </summary>
		IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
		{
			var item = new CryptographicAttributeNode();
			items.Add(item);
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
			// Written back under the same [0] tag it is read with, in list order.
			visitor.WriteConstructed(Asn1Type.Context0, items.ToArray());
		}
	}
}
