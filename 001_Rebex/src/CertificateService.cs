using Rebex.Security.Certificates;

/// <summary>
/// A CertificateSelector that also names the certificate authorities this end accepts, which a
/// server lists in its CertificateRequest (RFC 8446 4.2.4).
/// </summary>
internal interface CertificateService : CertificateSelector
{
	Segment<DistinguishedName> GetDistinguishedNames(ServerName2 serverName);
}
