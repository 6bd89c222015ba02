/*
 * Reports license status and lets a webadmin replace the license. Get loads the license, verifies
 * it against the public key and returns its fields with a validity flag and message. SwitchToFree
 * copies a bundled key file over the license config file. SwitchToPro validates the posted text
 * through SwitchToProModel and then writes it there. Both switch actions then return whatever Get
 * reports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Licensing;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    public class LicenseController : Controller
    {
        [HttpGet]
        public object Get()
        {
            var license = LicenseData.Load(Program.LicenseFilePath);
            return ConvertLicenseToJson(license);
        }

        private object ConvertLicenseToJson(LicenseData license)
        {
            // Item1 is true with a null message for a valid license. Otherwise it is false and
            // carries the check's message.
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
                IsFreeEdition = license.Product == "Pritemex SFTP Server Free Edition",
                IsValid = error.Item1,
                Error = error.Item2
            };
        }

        /// <summary>
        /// Only ValidationException is turned into a result. Any other exception thrown by Check
        /// propagates out of Get.
        /// </summary>
        private (bool, string) LicenseError(LicenseData license)
        {
            try
            {
                license.Check(LicenseKeys.PublicKey);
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
            string source = Program.CombineDataFilePath("license-free.key");
            string destination = Program.LicenseConfigFilePath;
            // An existing license config file is replaced. File.Copy throws if the bundled source
            // file is absent.
            System.IO.File.Copy(source, destination, overwrite: true);
            return Get();
        }


        public class SwitchToProModel : IValidatableObject
        {

            [Required]
            public string License { get; set; }

            public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
            {
                List<ValidationResult> errors = new List<ValidationResult>();
                LicenseData license;
                // A parse or signature failure becomes one error on License, and the product check
                // is skipped.
                try
                {
                    license = LicenseData.Parse(License);
                    license.Check(LicenseKeys.PublicKey);
                }
                catch (Exception ex)
                {
                    errors.Add(new ValidationResult(ex.Message, LicenseMemberName));
                    return errors;
                }
                // A correctly signed license still fails unless its product name matches this
                // string exactly.
                if (license.Product != "Pritemex SFTP Server Pro Edition")
                    errors.Add(new ValidationResult("This license is not applicable for Pro upgrade", LicenseMemberName));

                return errors;
            }

            /// <summary>
            /// This ties every error to the License key in ModelState.
            /// </summary>
            private readonly static string[] LicenseMemberName = new string[] { nameof(License) };

        }

        [HttpPost]
        [Authorize(Roles = "webadmin")]
        public object SwitchToPro(
            [FromBody] SwitchToProModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // The posted text is written exactly as received, overwriting the existing file.
            System.IO.File.WriteAllText(Program.LicenseConfigFilePath, model.License);
            return Get();
        }
        
    }
}
