using Rebex.Security.Certificates;

/// <summary>
/// The text of a rejected peer certificate: whose it is, its subject, the host it was checked
/// for and the validation status.
/// </summary>
internal static class CertificateErrorDetails
{
	public static string Create(HashAlgorithmType status, string side, CertificateChain chain, string hostName)
	{
		string subject = chain != null && chain.LeafCertificate != null ? chain.LeafCertificate.GetSubjectName() : null;
		return StringFormatter.Format("Validation of the {0} certificate ('{1}') for '{2}' failed: {3}.", new object[] { side, subject, hostName, status });
	}
}
