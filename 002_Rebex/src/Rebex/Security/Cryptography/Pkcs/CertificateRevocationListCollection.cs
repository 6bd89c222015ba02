/*
 * Collects the revocation lists of an ASN.1 SET, adding one empty list for each child node the
 * decoder begins and finishing each list once the set closes.
 */
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents a collection of PKCS #7 or CMS certificate revocation lists as defined in RFC 5652
	/// </summary>
	public class CertificateRevocationListCollection : Asn1Collection<CertificateRevocationList>, IAsn1Node
	{
		internal CertificateRevocationListCollection()
			: base(Asn1Type.Set)
		{
		}

		IAsn1Node IAsn1Node.BeginNode(Asn1Type type, bool primitive, int index)
		{
			// Every child is treated as a revocation list, whatever its type, form or index.
			var result = new CertificateRevocationList();
			InnerList.Add(result);
			return result;
		}

		internal CertificateRevocationListCollection Clone()
		{
			var outputCollection = new CertificateRevocationListCollection();
			foreach (var inputCrl in this)
				outputCollection.Add(inputCrl);

			return outputCollection;
		}

		void IAsn1Node.EndNode()
		{
			// This runs after all children have been decoded, so each list is finished in order.
			for (var i = 0; i < Count; i++)
				this[i].DecodePost();
		}
	}
}
