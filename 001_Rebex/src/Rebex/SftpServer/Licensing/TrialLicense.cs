/*
 * Defines a time-limited trial license. Create stamps the issue time and defaults expiry to 30
 * days after today. Check adds an expiry test to the base checks.
 */
namespace Rebex.SftpServer.Licensing
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.ComponentModel.DataAnnotations;

	internal sealed class TrialLicense : LicenseData
	{
		public DateTime ValidUntil { get; set; }

		public static TrialLicense Create(Version version, DateTime? validUntil = default(DateTime?))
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

		public override string FullDescription() => $"License for Contoso Pritemex SFTP Server Trial Edition valid until {this.ValidUntil:yyyy-MM-dd}.";

		public override void Check(LicenseContext context)
		{
			base.Check(context);

			// Dates are compared without time, so the license still passes on its last day. It
			// reads the system clock rather than the context's date.
			if (this.ValidUntil.Date < DateTime.Today)
			{
				throw new ValidationException($"This license expired on {this.ValidUntil.ToShortDateString()}.");
			}
		}
	}
}
