/*
 * Reports the installed license to the admin web and lets a webadmin replace it. Get loads the
 * license file and returns its fields together with the result of a signature check. SwitchToFree
 * copies a bundled free key over the license file. SwitchToPro writes a posted key that has passed
 * validation. Both switch actions end by returning Get's report.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Licensing;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System;
using System.ComponentModel.Design;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    public class LicenseController : Controller
    {
        [HttpGet]
        public object Get()
        {
            var license = LicenseData.Load(Helpers.LicenseFilePath);
            return ConvertLicenseToJson(license);
        }

        /// <summary>
        /// Builds an anonymous object that is serialized as JSON. isFreeEdition is an exact
        /// comparison of the product name, and the validity fields come from LicenseError.
        /// </summary>
        private object ConvertLicenseToJson(LicenseData license)
        {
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
                isFreeEdition = license.Product == "Pritemex SFTP Server Free Edition",
                isLicenseValid = error.Item1,
                licenseValidationError = error.Item2
            };
        }

        /// <summary>
        /// Only a ValidationException becomes (false, message), and any other exception from Check
        /// propagates out of Get. A passing check yields (true, null).
        /// </summary>
        private (bool, string) LicenseError(LicenseData license)
        {
            try
            {
                license.Check(LicenseKeys.LicensePublicKey);
                return (true, null);
            }
            catch (ValidationException ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Validate adds object-level errors to the model. Any error makes ModelState invalid, so
        /// SwitchToPro returns 400 and writes nothing.
        /// </summary>
        public class SwitchToProModel : IValidatableObject
        {
            private static readonly string[] LicenseMemberName;

            /// <summary>
            /// This member-name array is attached to each ValidationResult, so the errors are
            /// reported under the License field.
            /// </summary>
            static SwitchToProModel() => LicenseMemberName = new[] { nameof(License) };

            [Required]
            public string License { get; set; }

            public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
            {
                var validationErrors = new List<ValidationResult>();
                LicenseData license;
                // A parse failure or a failed signature check, of any exception type, becomes a
                // single License error and stops further checks.
                try
                {
                    license = LicenseData.Parse(License);
                    license.Check(LicenseKeys.LicensePublicKey);
                }
                catch (Exception ex)
                {
                    validationErrors.Add(new ValidationResult(ex.Message, LicenseMemberName));
                    return validationErrors;
                }

                // A correctly signed key for another product is still rejected; only the exact Pro
                // product name passes.
                if (license.Product != "Pritemex SFTP Server Pro Edition")
                    validationErrors.Add(new ValidationResult("This license is not applicable for Pro upgrade", LicenseMemberName));

                return validationErrors;
            }
        }

        [HttpPost, Authorize(Roles = "webadmin")]
        public object SwitchToFree()
        {
            var sourceLicense = Helpers.GetFullPath("license-free.key");
            var destLicense = Helpers.LicenseFileName;
            // The overwrite flag replaces any existing license file at the destination.
            System.IO.File.Copy(sourceLicense, destLicense, true);
            return Get();
        }

        [HttpPost, Authorize(Roles = "webadmin")]
        public object SwitchToPro([FromBody]SwitchToProModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Writes the posted text verbatim over the license file. It has already been parsed
            // and checked during model validation.
            System.IO.File.WriteAllText(Helpers.LicenseFileName, model.License);
            return Get();
        }
    }
}
