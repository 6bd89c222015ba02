using System;
using System.Collections.Generic;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// A certificate chain as TLS sends it: the leaf (end-entity) certificate first, each following
	/// certificate the issuer of the one before it (RFC 5246 7.4.2, RFC 8446 4.4.2).
	/// </summary>
	public class CertificateChain : IDisposable
	{
		private readonly List<Certificate> _certificates;

		public CertificateChain(params Certificate[] certificates)
		{
			if (certificates == null) throw new ArgumentNullException(nameof(certificates));
			_certificates = new List<Certificate>(certificates);
		}

		public int Count => _certificates.Count;

		public Certificate this[int index] => _certificates[index];

		/// <summary>The end-entity certificate, or null when the chain is empty.</summary>
		public Certificate LeafCertificate => _certificates.Count == 0 ? null : _certificates[0];

		/// <summary>A new chain of the same certificates, so the copy's owner may change or drop it alone.</summary>
		public CertificateChain Clone() => new CertificateChain(_certificates.ToArray());

		public CertificateChain Duplicate() => Clone();

		/// <summary>
		/// Drops this chain's certificates. Clones share the certificates, so they stay usable there.
		/// </summary>
		public void Dispose() => _certificates.Clear();
	}
}
