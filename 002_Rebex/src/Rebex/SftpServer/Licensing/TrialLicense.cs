using System;
using System.ComponentModel.DataAnnotations;

namespace Rebex.SftpServer.Licensing
{
	/// <summary>
	/// Provides trial license metadata
	/// </summary>
	internal sealed class TrialLicense : LicenseData
	{
		/// <summary>
		/// Gets or sets rhe date up to which the owner of this license is allowed to use this application.
		/// </summary>
		public DateTime ValidUntil { get; set; }

		/// <summary>
		/// Creates new trial license data instance.
		/// </summary>
		/// <param name="version">Version to which the license is issued</param>
		/// <param name="validUntil">Valid until date. 30 days from now is used when null</param>
		public static TrialLicense Create(Version version, DateTime? validUntil = null)
		{
			var license = new TrialLicense
			{
				Issued = DateTime.Now,
				Product = ProductNameTrialEdition,
				Version = version,
				ValidUntil = validUntil ?? DateTime.Today.AddDays(30)
			};

			return license;
		}

		/// <summary>
		/// Converts data to human readable string.
		/// </summary>
		/// <returns>Returns human readable string.</returns>
		public override string FullDescription() => $"License for Contoso Pritemex SFTP Server Trial Edition valid until {ValidUntil:yyyy-MM-dd}.";

		/// <summary>
		/// Performs license validation checks.
		/// </summary>
		public override void Check(ReleaseInfo context)
		{
			base.Check(context);

			// This uses the local clock rather than context.Today, and the trial is still valid on
			// the ValidUntil day itself.
			var expired = ValidUntil.Date < DateTime.Today;
			if (expired)
			{
				throw new ValidationException($"This license expired on {ValidUntil.ToShortDateString()}.");
			}
		}
	}
}
