/*
 * A free-edition license that stores company and personal contact fields. Create fills these
 * fields and stamps Issued with the local time. FullDescription builds the license text from
 * DisplayName and the issue date, falling back to generic wording when no name data exists.
 */
using System;

namespace Rebex.SftpServer.Licensing
{
    internal sealed class FreeLicense : LicenseData, ILicense
    {
        public string CompanyName { get; set; }
        public string DisplayName => LicenseFormatting.FormatDisplayName(this);
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        public static LicenseData Create(Version version, string companyName, string email, string firstName = null, string lastName = null)
        {
            return new FreeLicense
            {
                FirstName = firstName,
                Issued = DateTime.Now,
                LastName = lastName,
                Product = ProductNameFreeEdition,
                Version = version,
                CompanyName = companyName,
                Email = email,
            };
        }

        public override string FullDescription()
        {
            // DisplayName is null only when company, both names and email are all null.
            if (DisplayName == null)
                return "License for Contoso Pritemex SFTP Server Free Edition applicable for academic, non-commercial and personal use only.";

            // An unset Issued omits the date phrase; the trailing space keeps the spacing before
            // "for".
            var issued = Issued == default(DateTime) ? null : $"issued on {Issued:yyyy-MM-dd} ";
            return $"License for Contoso Pritemex SFTP Server Free Edition {issued}for {DisplayName} applicable for academic, non-commercial and personal use only.";
        }
    }
}
