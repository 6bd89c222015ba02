using System;
using System.Collections.Generic;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// The extensions of a certificate or a certification request: SEQUENCE OF Extension (RFC 5280
	/// section 4.1).
	/// </summary>
	public class CertificateExtensionCollection : IAsn1Node
	{
		private readonly List<CertificateExtension> items = new List<CertificateExtension>();
		private bool readOnly;

		internal CertificateExtensionCollection()
		{
		}

		/// <summary>
		/// Loads the collection from its DER encoding.
		/// </summary>
		public CertificateExtensionCollection(byte[] encodedData)
		{
			if (encodedData == null)
				throw new ArgumentNullException("encodedData");
			Asn1Codec.Decode(this, encodedData);
		}

		public int Count => items.Count;

		public CertificateExtension this[int index] => items[index];

		/// <summary>
		/// The first extension of the given OID, or null.
		/// </summary>
		public CertificateExtension this[string oid]
		{
			get
			{
				if (oid == null)
					throw new ArgumentNullException(nameof(oid));

				// The OID goes through ObjectIdentifier before comparing. When several extensions
				// share an OID, only the first in list order is returned.
				string value = new Rebex.Security.Cryptography.ObjectIdentifier(oid).Value;
				foreach (CertificateExtension extension in items)
				{
					if (extension.Oid == value)
						return extension;
				}

				return null;
			}
		}

		public void Add(CertificateExtension item)
		{
			if (item == null)
				throw new ArgumentNullException("item");
			if (readOnly)
				throw new InvalidOperationException("The collection is read-only.");
			items.Add(item);
		}

		public bool IsReadOnly => readOnly;

		/// <summary>
		/// Nothing makes the collection writable again.
		/// </summary>
		public void SetReadOnly()
		{
			readOnly = true;
		}

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
		{
			Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
		}

		/// <summary>
		/// Decoding appends straight to the list, bypassing the read-only check in Add.
		/// </summary>
		IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
		{
			var item = new CertificateExtension();
			items.Add(item);
			return item;
		}

		void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.End()
		{
		}

		/// <summary>
		/// Extensions are written in list order, which is the order they were decoded or added in.
		/// </summary>
		void IAsn1Node.Accept(Asn1Visitor visitor)
		{
			visitor.WriteSequence(items.ToArray());
		}
	}
}
