namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Identifies a certificate in a CMS message (RFC 5652 sections 5.3 and 6.2.2): by its issuer and
	/// serial number, by its subject key identifier, or by the originator's public key.
	/// </summary>
	public class SubjectIdentifier
	{
		internal SubjectIdentifier(IssuerAndSerial issuerAndSerial)
		{
			IssuerAndSerial = issuerAndSerial;
		}

		internal SubjectIdentifier(KeyBlob subjectKeyIdentifier)
		{
			SubjectKeyIdentifier = subjectKeyIdentifier;
		}

		internal SubjectIdentifier(OriginatorPublicKey originatorKey)
		{
			OriginatorKey = originatorKey;
		}

		internal IssuerAndSerial IssuerAndSerial { get; }

		internal KeyBlob SubjectKeyIdentifier { get; }

		internal OriginatorPublicKey OriginatorKey { get; }
	}
}
