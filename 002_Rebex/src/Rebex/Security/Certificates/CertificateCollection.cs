using System.Security;
using System.Runtime.ExceptionServices;

using Rebex.Security.Cryptography.Asn1;

// ReSharper disable ConditionIsAlwaysTrueOrFalse
// ReSharper disable RedundantLogicalConditionalExpressionOperand

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// A collection of <see cref="Certificate"/> objects.
	/// </summary>
	public class CertificateCollection : Asn1Collection<Certificate>, IAsn1Node
	{
		/// <summary>Initializes a new instance of the <see cref="CertificateCollection"/> class.</summary>
		public CertificateCollection()
			: base(Asn1Type.Set)
		{
		}

		/// <inheritdoc/>
		IAsn1Node IAsn1Node.BeginNode(Asn1Type type, bool optional, int tag)
		{
			// Each element the decoder meets inside the set becomes a new Certificate, appended in
			// order and then filled by the decoder.
			var item = new Certificate();
			InnerList.Add(item);
			return item;
		}

		internal bool ContainsCertificate(Certificate certificate)
		{
			if (certificate == null)
				return false;

			// Certificates match only when their raw encoded bytes are identical. A null
			// certificate is never contained.
			var raw = certificate.GetRaw();
			for (int i = 0; i < this.Count; i++)
			{
				if (Asn1Integer.SecureEquals(raw, this[i].GetRaw()))
				{
					return true;
				}
			}

			return false;
		}
	}
}
