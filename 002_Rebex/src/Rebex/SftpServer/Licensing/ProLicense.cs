using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace Rebex.SftpServer.Licensing
{
	/// <summary>
	/// Provides pro license metadata
	/// </summary>
	internal sealed class ProLicense : LicenseData, ILicense
	{
		/// <summary>
		/// Retrieves or sets full name of the user which was issued this license.
		/// </summary>
		public string CompanyName { get; set; }

		/// <summary>
		/// Retrieves user name to be displayed in the dialog about the application
		/// </summary>
		public string DisplayName => LicenseFormatting.FormatDisplayName(this);

		/// <summary>
		/// Retrieves or sets the email address of the user which was issued this license.
		/// </summary>
		public string Email { get; set; }

		/// <summary>
		/// Retrieves or sets the first name of the user which was issued this license.
		/// </summary>
		public string FirstName { get; set; }

		/// <summary>
		/// Retrieves or sets the last name of the user which was issued this license.
		/// </summary>
		public string LastName { get; set; }

		/// <summary>
		/// Retrieves or sets the date up to which the owner of this license is eligible for free updates and customer support.
		/// </summary>
		public DateTime EndOfSupport
		{
			get => _endOfSupport;
			// Only the date part is stored, so a time of day passed in is dropped.
			set => _endOfSupport = value.Date;
		}

		private DateTime _endOfSupport;

		/// <summary>
		/// Gets or sets maximum number of instance of Pritemex SFTP Server running on the same host.
		/// </summary>
		public int MachineCount { get; set; }

		/// <summary>
		/// Creates new license data instance.
		/// </summary>
		/// <param name="companyName">Company name</param>
		/// <param name="email">Email address</param>
		/// <param name="firstName">First name</param>
		/// <param name="lastName">Last name</param>
		/// <param name="machineCount">Maximum number of instances on the same machine</param>
		public static LicenseData Create(Version version, string companyName, string email, string firstName,
			string lastName, int machineCount, DateTime endOfSupport)
		{
			// Zero and negative machine counts are rejected; company name and email may not be
			// null, while first and last name may.
			if (machineCount <= 0)
				throw new ArgumentOutOfRangeException(nameof(machineCount));

			var license = new ProLicense
			{
				CompanyName = companyName ?? throw new ArgumentNullException(nameof(companyName)),
				Email = email ?? throw new ArgumentNullException(nameof(email)),
				FirstName = firstName,
				LastName = lastName,
				Issued = DateTime.Now,
				Product = ProductNameProEdition,
				EndOfSupport = endOfSupport,
				Version = version,
				MachineCount = machineCount
			};

			return license;
		}

		/// <summary>
		/// Converts data to human readable string.
		/// </summary>
		/// <returns>Returns human readable string.</returns>
		public override string FullDescription()
		{
			var sb = new StringBuilder();

			sb.Append("License for Contoso Pritemex SFTP Server Pro Edition issued for " + DisplayName + ".\r\n");
			sb.AppendFormat(
				"The owner of this license is entitled to replace this installation by any updates of this product released before {0:yyyy-MM-dd}.\r\n",
				EndOfSupport);
			sb.AppendFormat("This license was issued on {0:yyyy-MM-dd} and is applicable for {1} machine(s).", Issued,
				MachineCount);

			return sb.ToString();
		}

		/// <summary>
		/// Performs license validation checks.
		/// </summary>
		public override void Check(ReleaseInfo context)
		{
			// The shared product, version and issue-date checks run first.
			base.Check(context);

			if (EndOfSupport == default)
			{
				throw new ValidationException("End of support field is missing");
			}

			// A license issued for major version 0 is treated as beta and bypasses the
			// end-of-support date.
			bool isBeta = Version.Major == 0;
			if (isBeta)
			{
				// Beta licenses cover running versions 0.x and 1.x; 2.0 and later are refused.
				if (context.ProductVersion.Major > 1)
					throw new ValidationException("Beta users are eligible only for version 1.x");
			}
			else
			{
				// Support still covers the end-of-support day itself; only later days fail.
				bool expired = context.Today > EndOfSupport;
				if (expired)
					throw new ValidationException("The license is not applicable for this application version.");
			}
		}
	}
}
