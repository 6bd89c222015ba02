using System.Collections.Generic;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// A certificate chain as a TLS Certificate message carries it (RFC 8446 section 4.4.2): the
	/// end-entity certificate first, then each certificate that certifies the one before it.
	/// </summary>
	public class CertificateChain
	{
		private readonly List<Certificate> certificates;

		public CertificateChain(params Certificate[] certificates)
		{
			this.certificates = new List<Certificate>(certificates ?? new Certificate[0]);
		}

		/// <summary>The end-entity certificate, or null for an empty chain.</summary>
		public Certificate LeafCertificate => certificates.Count > 0 ? certificates[0] : null;

		public int Count => certificates.Count;

		public Certificate this[int index] => certificates[index];

		/// <summary>A new chain over the same certificates.</summary>
		public CertificateChain Duplicate() => new CertificateChain(certificates.ToArray());
	}
}
