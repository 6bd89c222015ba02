using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;
using Xunit;

namespace Pritemex.Tests.Crypto
{
	/// <summary>
	/// The PKCS #10 certification request (RFC 2986), checked against the platform's own
	/// reader and writer of the format.
	/// </summary>
	public class CertificateRequestTests
	{
		[Fact]
		public void SignedRequestIsReadByThePlatformAndVerifies()
		{
			using (var rsa = RSA.Create(2048))
			{
				// global:: names the tested class, which would otherwise clash with the platform's
				// CertificateRequest from the imported namespace.
				var request = new global::CertificateRequest(new DistinguishedName("CN=server.example, O=Example"), new PublicKeyInfo(rsa.ExportSubjectPublicKeyInfo()));
				request.Sign(new PrivateKeyInfo(rsa.ExportPkcs8PrivateKey()), SignatureHashAlgorithm.SHA256);
				byte[] der = request.GetEncoded();

				// LoadSigningRequest checks the signature over the request body.
				var platform = System.Security.Cryptography.X509Certificates.CertificateRequest.LoadSigningRequest(der, HashAlgorithmName.SHA256);
				Assert.Equal("CN=server.example, O=Example", platform.SubjectName.Name);
				Assert.Equal(rsa.ExportSubjectPublicKeyInfo(), platform.PublicKey.ExportSubjectPublicKeyInfo());

				// The constructor reads DER here and PEM text further down.
				var loaded = new global::CertificateRequest(der);
				Assert.True(loaded.VerifySignature());
				Assert.True(loaded.VerifySignatureForSubject(new DistinguishedName("CN=server.example, O=Example")));
				// The signature check is tied to the subject, so a different subject fails even
				// though the signature is the same.
				Assert.False(loaded.VerifySignatureForSubject(new DistinguishedName("CN=other.example, O=Example")));
			}
		}

		[Fact]
		public void PlatformRequestLoadsFromPemWithItsAlternativeNames()
		{
			using (var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256))
			{
				var platform = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=host.example", ec, HashAlgorithmName.SHA256);
				var san = new SubjectAlternativeNameBuilder();
				san.AddDnsName("host.example");
				san.AddIpAddress(IPAddress.Parse("127.0.0.1"));
				platform.CertificateExtensions.Add(san.Build());
				byte[] signed = platform.CreateSigningRequest();
				string pem = PemEncoding.WriteString("CERTIFICATE REQUEST", signed);

				var request = new global::CertificateRequest(System.Text.Encoding.ASCII.GetBytes(pem));
				Assert.True(request.VerifySignature());
				Assert.Equal("CN=host.example", request.Subject.ToString());
				Assert.Equal(new[] { "host.example", "127.0.0.1" }, request.GetSubjectAlternativeNames());

				// Written back as PEM, the request keeps the signed bytes unchanged.
				var output = new MemoryStream();
				request.WritePem(output);
				// GetEncoded must give back exactly the bytes the platform signed.
				Assert.Equal(signed, new global::CertificateRequest(output.ToArray()).GetEncoded());

				// A changed byte in the signed body breaks the signature.
				byte[] der = (byte[])signed.Clone();
				// The DNS name appears as plain ASCII inside the DER, and IndexOf finds its first
				// occurrence, in the subject.
				int subjectAt = System.Text.Encoding.ASCII.GetString(der).IndexOf("host.example");
				// XOR with 0x20 flips the letter's case, so 'h' becomes 'H' and the signed body
				// changes by one byte.
				der[subjectAt] ^= 0x20;
				Assert.False(new global::CertificateRequest(der).VerifySignature());
			}
		}
	}
}
