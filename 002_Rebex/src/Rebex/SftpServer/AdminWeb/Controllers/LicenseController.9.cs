/*
 * Reports and replaces the server's license. Get loads TheConstants.LicenseFile and runs Check
 * against the product build time. It returns selected fields plus a validity flag and error text
 * as an anonymous object. SwitchToFree copies a bundled free key over the license target file.
 * SwitchToPro writes pasted license text there after SwitchToProModel has validated it. Both
 * switch actions require the webadmin role and return the result of Get.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using Rebex.SftpServer.Logger;
using Rebex.SftpServer.Cli;
using Microsoft.AspNetCore.Authorization;
using Rebex.SftpServer.Licensing;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    /// <summary>
    /// There is no class-level Authorize, so Get needs no role; only the two switch actions require
    /// webadmin.
    /// </summary>
    public class LicenseController : Controller
    {
        [HttpGet]
        public object Get()
        {
            var license = LicenseData.Load(TheConstants.LicenseFile);
            return ConvertLicenseToJson(license);
        }

        private object ConvertLicenseToJson(LicenseData license)
        {
            // Checked once, then split into the Valid and Error fields.
            var error = LicenseError(license);
            return new
            {
                license.CompanyName,
                license.Email,
                license.Issued,
                license.MachineCount,
                license.Product,
                license.ValidUntil,
                Version = license.Version.ToString(),
                IsFree = license.Product == "Pritemex SFTP Server Free Edition",
                Valid = error.Valid,
                Error = error.Error
            };
        }

        /// <summary>
        /// Turns a ValidationException from Check into (false, message); a passing license yields
        /// (true, null), and other exceptions propagate.
        /// </summary>
        private (bool Valid, string Error) LicenseError(LicenseData license)
        {
            try
            {
                license.Check(Program.ProductBuildTime);
                return (true, null);
            }
            catch (ValidationException ex)
            {
                return (false, ex.Message);
            }
        }

        [HttpPost]
        [Authorize(Roles = "webadmin")]
        public object SwitchToFree()
        {
            var freeKeyFilePath = TheConstants.GetExecutableRelativePath("license-free.key");
            var licensePath = TheConstants.LicenseTargetFile;

            // Overwrite is true, so an existing license file is replaced.
            File.Copy(freeKeyFilePath, licensePath, true);

            return Get();
        }

        [HttpPost]
        [Authorize(Roles = "webadmin")]
        public object SwitchToPro([FromBody]SwitchToProModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // This line runs only after the model has parsed and checked the text, so invalid text
            // never reaches the file.
            File.WriteAllText(TheConstants.LicenseTargetFile, model.License);

            return Get();
        }

        public class SwitchToProModel : IValidatableObject
        {
            /// <summary>
            /// Cached member-name array that ties every error to the License property in
            /// ModelState.
            /// </summary>
            private static readonly string[] LicenseMemberName = new string[] { nameof(License) };

            [Required]
            public string License { get; set; }

            public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
            {
                var results = new List<ValidationResult>();

                LicenseData license;
                // Any exception from Parse or Check becomes a single validation error carrying its
                // message, and the product check is skipped.
                try
                {
                    license = LicenseData.Parse(License);
                    license.Check(Program.ProductBuildTime);
                }
                catch (Exception ex)
                {
                    results.Add(new ValidationResult(ex.Message, LicenseMemberName));
                    return results;
                }

                // A license that parses and passes Check must also be for the Pro edition.
                if (license.Product != "Pritemex SFTP Server Pro Edition")
                    results.Add(new ValidationResult("This license is not applicable for Pro upgrade", LicenseMemberName));

                return results;
            }
        }
    }
}
