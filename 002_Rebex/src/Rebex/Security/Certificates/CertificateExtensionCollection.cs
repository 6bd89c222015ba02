using System;
using System.Security;
using System.Runtime.ExceptionServices;

using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

// ReSharper disable PossibleNullReferenceException
// ReSharper disable ConditionIsAlwaysTrueOrFalse
// ReSharper disable ConstantConditionalAccessQualifier
// ReSharper disable ConstantNullCoalescingCondition

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// A collection of <see cref="CertificateExtension"/> objects.
	/// </summary>
	public class CertificateExtensionCollection : Asn1Collection<CertificateExtension>, IAsn1Node
	{
		internal CertificateExtensionCollection()
			: base(Asn1Type.Sequence)
		{
		}

		/// <summary>Creates new <see cref="CertificateExtensionCollection"/> with the specified ASN.1 encoded data.</summary>
		/// <param name="encodedData">The ASN.1 encoded data to load collection with.</param>
		public CertificateExtensionCollection(byte[] encodedData)
			: this()
		{
			Asn1Helper.Decode(this, encodedData);
		}

		/// <inheritdoc/>
		IAsn1Node IAsn1Node.BeginNode(Asn1Type type, bool optional, int tag)
		{
			// Each element decoded from the sequence becomes a new extension, appended in order
			// and then filled by the decoder.
			var item = new CertificateExtension();
			InnerList.Add(item);
			return item;
		}

		/// <summary>Gets the certificate extension with the specified OID.</summary>
		/// <param name="oid">An Oid string.</param>
		/// <returns>The <see cref="CertificateExtension"/> with the specified OID.</returns>
		public CertificateExtension this[string oid]
		{
			get
			{
				if (oid == null)
					throw new ArgumentNullException(nameof(oid));

				// The string passes through ObjectIdentifier before the comparison. The first
				// extension with an equal Oid is returned, and null is returned when none matches.
				ObjectIdentifier objectIdentifier = new ObjectIdentifier(oid);
				foreach (CertificateExtension certExtension in this)
				{
					if (certExtension.Oid == objectIdentifier.Value)
						return certExtension;
				}

				return null;
			}
		}
	}
}
