/*
 * Represents a free-edition license that carries the licensee's name, company and email alongside
 * the base license data. Create fills these fields and stamps the issue time, and FullDescription
 * turns the license into a one-sentence summary whose wording depends on whether a display name
 * and an issue date are present.
 */
using System;
using System.Diagnostics;

namespace Rebex.SftpServer.Licensing
{
	internal sealed class FreeLicense : LicenseData, IPersonIdentity
	{
		/// <summary>
		/// Company name.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string? _companyName;

		/// <summary>
		/// Company name.
		/// </summary>
		public string? CompanyName
		{
			get => this._companyName;
			set => this._companyName = value;
		}

		/// <summary>
		/// Display name for UI.
		/// </summary>
		public string? DisplayName => NameFormatting.GetDisplayName(this);

		/// <summary>
		/// licensee's email
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string? _email;

		/// <summary>
		/// licensee's email
		/// </summary>
		public string? Email
		{
			get => this._email;
			set => this._email = value;
		}

		/// <summary>
		/// licensee's first name
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string? _firstName;

		/// <summary>
		/// licensee's first name
		/// </summary>
		public string? FirstName
		{
			get => this._firstName;
			set => this._firstName = value;
		}

		/// <summary>
		/// licensee's last name
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string? _lastName;

		/// <summary>
		/// licensee's last name
		/// </summary>
		public string? LastName
		{
			get => this._lastName;
			set => this._lastName = value;
		}

		/// <summary>
		/// Issued takes the local clock time at the moment of creation and Product is fixed to the
		/// free-edition name; the result is returned typed as the base LicenseData.
		/// </summary>
		public static LicenseData Create(Version version, string? companyName, string email, string? firstName = null, string? lastName = null)
		{
			var ret = new FreeLicense
			{
				FirstName = firstName,
				Issued = DateTime.Now,
				LastName = lastName,
				Product = ProductNameFreeEdition,
				Version = version,
				CompanyName = companyName,
				Email = email,
			};

			return ret;
		}

		public override string FullDescription()
		{
			// A default Issued, as on a license never stamped by Create, drops the date phrase;
			// when the phrase is present, its trailing space keeps it apart from the following
			// "for".
			var issuedSectionSummary =
				this.Issued == default
				? null
				: $"issued on {this.Issued:yyyy-MM-dd} ";
			// With no display name, neither the name nor the issue date appears in the text.
			var ret = this.DisplayName == null
				? "License for Rebex Pritemex SFTP Server Free Edition applicable for academic, non-commercial and personal use only."
				: "License for Rebex Pritemex SFTP Server Free Edition " + issuedSectionSummary + "for " + this.DisplayName + " applicable for academic, non-commercial and personal use only.";
			return ret;
		}
	}
}
