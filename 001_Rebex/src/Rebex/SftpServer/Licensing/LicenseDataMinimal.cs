namespace Rebex.SftpServer.Licensing
{
	using System.ComponentModel.DataAnnotations;

	/// <summary>
	/// Minimal license data containing product details only.
	/// </summary>
	internal sealed class LicenseDataMinimal : LicenseData
	{
		/// <summary>
		/// Returns a human-readable description of this license, if applicable.
		/// </summary>
		/// <returns>Human-readable license information</returns>
		public override string FullDescription() => null;
	}
}
