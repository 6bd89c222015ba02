using System;
using System.Security.Cryptography;
using Rebex.Utils.Functional;

/// <summary>
/// Probes what the platform's CNG provider supports (the web part's CngFeatureProbe).
/// </summary>
internal static class CngFeatureProbe
{
	/// <summary>
	/// CNG's status for an algorithm it does not have (STATUS_NOT_FOUND), as CheckStatus writes it.
	/// </summary>
	private const string NotFoundStatus = "C0000225";

	private static readonly Func<bool> brainpoolProbe = FuncUtils.Memoize<bool>(ProbeEcdsaBrainpool);

	/// <summary>
	/// Whether CNG makes keys on the brainpool curves; probed once.
	/// </summary>
	public static bool IsEcdsaBrainpoolAvailable() => brainpoolProbe();

	private static bool ProbeEcdsaBrainpool()
	{
		try
		{
			SshAlgorithmDescriptor descriptor = SshAlgorithmDescriptor.FromName("ecdsa-sha2-brainpoolp256r1");
			if (descriptor == null)
				return false;

			using (AsymmetricKeyAlgorithmBase key = descriptor.CreateFactory())
			{
				key.ExportPublicKey();
				return true;
			}
		}
		catch (CryptographicException ex)
		{
			// Only the not-found status means unsupported; any other failure is passed on.
			if (ex.Message.Contains(NotFoundStatus))
				return false;

			throw;
		}
	}
}
