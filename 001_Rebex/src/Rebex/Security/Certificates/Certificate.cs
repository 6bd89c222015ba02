/*
 * Wraps one platform X509Certificate2 and reads this library's views of it from that instance. The
 * byte-array constructor loads the certificate through X509CertificateLoader, and the other
 * constructor takes an existing one. KeyAlgorithm maps the public key's algorithm OID to the
 * library's enum. GetPublicKeyInfo exports the key as SubjectPublicKeyInfo so a CryptoProvider can
 * import it.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// An X.509 certificate; parsing is handed on to the platform's X509Certificate2.
	/// </summary>
	public class Certificate
	{
		private readonly X509Certificate2 _certificate;

		public Certificate(byte[] data)
		{
			if (data == null) throw new ArgumentNullException(nameof(data));
			try
			{
				_certificate = X509CertificateLoader.LoadCertificate(data);
			}
			catch (CryptographicException ex)
			{
				// Parse failures are rethrown as CertificateException, with the platform error
				// kept as the inner exception.
				throw new CertificateException("Invalid certificate data.", ex);
			}
		}

		public Certificate(X509Certificate2 certificate)
		{
			_certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
		}

		public KeyAlgorithm KeyAlgorithm
		{
			get
			{
				// The OID is that of the key, not of the signature; any OID not listed gives
				// Unsupported rather than an exception.
				switch (_certificate.PublicKey.Oid.Value)
				{
					case CryptoProvider.OidRsa: return KeyAlgorithm.RSA;
					case CryptoProvider.OidDsa: return KeyAlgorithm.DSA;
					case CryptoProvider.OidEc: return KeyAlgorithm.ECDsa;
					case Rebex.Security.Cryptography.Ed25519.Oid: return KeyAlgorithm.EdDsa;
					default: return KeyAlgorithm.Unsupported;
				}
			}
		}

		public string Thumbprint => _certificate.Thumbprint;

		public bool HasPrivateKey() => _certificate.HasPrivateKey;

		public byte[] GetRawCertData() => _certificate.RawData;

		public string GetSubjectName() => _certificate.Subject;

		/// <summary>Whether the certificate is self-issued (its issuer is its subject), as a root's is.</summary>
		internal bool IsSelfIssued => _certificate.SubjectName.RawData.AsSpan().SequenceEqual(_certificate.IssuerName.RawData);

		public PublicKeyInfo GetPublicKeyInfo() => new PublicKeyInfo(_certificate.PublicKey.ExportSubjectPublicKeyInfo());

		/// <summary>
		/// Gives the held instance itself, so disposing it also affects this Certificate.
		/// </summary>
		public X509Certificate2 ToX509Certificate2() => _certificate;

		/// <summary>Loads a certificate with its private key from a PKCS #12 (.pfx) file.</summary>
		public static Certificate LoadPfx(string path, string password) => new Certificate(X509CertificateLoader.LoadPkcs12FromFile(path, password));

		public override string ToString() => _certificate.Subject;
	}
}
