/*
 * Wraps an X509Certificate2 and its private key info, reading the raw certificate and issuer bytes
 * once at construction. The conversion and comparison methods then reuse those stored bytes.
 */
using System.Security.Cryptography.X509Certificates;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// A certificate together with its private key and raw data.
/// </summary>
internal struct CertificateHandle
{
	private readonly X509Certificate2 _certificate;
	private readonly PrivateKeyInfo _keyInfo;
	private readonly byte[] _rawData;
	private readonly byte[] _issuerRawData;

	public CertificateHandle(X509Certificate2 certificate, PrivateKeyInfo keyInfo)
	{
		_certificate = certificate;
		_rawData = certificate.GetRawCertData();
		_issuerRawData = CertificateExtensions.GetIssuerRawData(certificate);
		_keyInfo = keyInfo;
	}

	public Certificate ToCertificate(CertificateStoreHandle store)
	{
		// Off Core, the WinCrypt path ignores _keyInfo and store.
		if (!ArgumentValidator.IsCore)
			return Certificate.FromWinCrypt(_certificate, false);
		// The last argument is true exactly when the store is not persistent.
		return Certificate.FromRaw(_rawData, _keyInfo, !store.IsPersistent);
	}

	public X509Certificate2 ToX509Certificate()
	{
		// Each call builds a new object from the stored bytes, separate from _certificate.
		return new X509Certificate2(_rawData);
	}

	public bool MatchesHash(byte[] hash)
	{
		// The hash is taken from _certificate on every call rather than stored.
		return Asn1Integer.SecureEquals(hash, _certificate.GetCertHash());
	}

	public bool MatchesRawData(byte[] data)
	{
		return Asn1Integer.SecureEquals(data, _rawData);
	}

	public byte[] GetRawData() => _rawData;
}
