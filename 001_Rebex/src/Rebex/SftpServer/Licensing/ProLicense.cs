/*
 * Holds a paid-edition license tied to a person or company, a machine count and an end-of-support
 * date. Create stamps the current time and the pro product name. The base class's Issue embeds the
 * FullDescription text as a comment. Check runs the base checks and then rejects licenses whose
 * support period has passed, unless the license version is major 0.
 */
namespace Rebex.SftpServer.Licensing
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.ComponentModel.DataAnnotations;
	using System.Numerics;

	internal sealed class ProLicense : LicenseData, IPersonIdentity
	{
		private DateTime _endOfSupport;

		public string CompanyName { get; set; }

		public string DisplayName => NameFormatting.GetDisplayName(this);

		public string Email { get; set; }

		public string FirstName { get; set; }

		public string LastName { get; set; }

		public DateTime EndOfSupport
		{
			get => _endOfSupport;
			// Only the date part is kept, so a value of 14:30 on some day is stored as midnight of
			// that day, which is what Check compares against.
			set => _endOfSupport = value.Date;
		}

		public int MachineCount { get; set; }

		/// <summary>
		/// Creates a new license.
		/// </summary>
		/// <param name="endOfSupport">End of support date.</param>
		/// <param name="machineCount">Machines count.</param>
		/// <param name="version">Product version.</param>
		/// <param name="companyName">Company name.</param>
		/// <param name="email">Contact email address.</param>
		/// <param name="firstName">First name.</param>
		/// <param name="lastName">Last name.</param>
		/// <returns>A new <see cref="ProLicense"/> instance.</returns>
		public static LicenseData Create(Version version, string companyName, string email, string firstName, string lastName, int machineCount, DateTime endOfSupport)
		{
			// Zero or negative counts are rejected. Company and email are required, but either
			// name may be null.
			if (machineCount <= 0)
			{
				throw new ArgumentOutOfRangeException("machineCount");
			}

			var license = new ProLicense
			{
				CompanyName = companyName ?? throw new ArgumentNullException("companyName"),
				Email = email ?? throw new ArgumentNullException("email"),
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

		public override string FullDescription() =>
			$"License for Contoso Pritemex SFTP Server Pro Edition issued for {this.DisplayName}.\r\n" +
			$"The owner of this license is entitled to replace this installation by any updates of this product released before {this.EndOfSupport:yyyy-MM-dd}.\r\n" +
			$"This license was issued on {this.Issued:yyyy-MM-dd} and is applicable for {this.MachineCount} machine(s).";

		public override void Check(LicenseContext context)
		{
			base.Check(context);

			if (this.EndOfSupport == default(DateTime))
			{
				throw new ValidationException("End of support field is missing");
			}

			// The base check has already ensured Version is not null. Major 0 marks an early
			// license, which skips the end-of-support test and is accepted only for application
			// versions 0.x and 1.x.
			var isEarlyUpdate = this.Version.Major == 0;
			if (isEarlyUpdate)
			{
				if (context.ApplicationVersion.Major > 1)
				{
					throw new ValidationException("Beta users are eligible only for version 1.x");
				}
				return;
			}

			// Only a date strictly after end of support fails, so the last day passes when
			// CurrentDate carries no time part.
			bool eos = context.CurrentDate > this.EndOfSupport;
			if (!eos)
			{
				return;
			}
			throw new ValidationException("The license is not applicable for this application version.");
		}
	}
}
