/*
 * Reads and replaces the server's license file. Get loads the file and converts it to an anonymous
 * JSON object, or returns null when the file is missing. That object includes a validity flag and
 * message from checking the license against the machine requirements. SwitchToFree copies a
 * bundled free key over the license file. SwitchToPro writes posted license text once its model
 * passes validation. Both switches require the "webadmin" role and end by calling Get, so the
 * response shows the newly stored license.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Licensing;
using Microsoft.AspNetCore.Authorization;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    public class LicenseController : Controller
    {
        [HttpGet]
        public object Get()
        {
            // Only FileNotFoundException is caught here. Parse or I/O errors from Load propagate
            // to the caller.
            try
            {
                var license = LicenseData.Load(SftpServerService.LicenseFileName);
                return ConvertLicenseToJson(license);
            }
            catch (FileNotFoundException)
            {
                // no license - return null
            }

            return null;
        }

        private object ConvertLicenseToJson(LicenseData license)
        {
            // A failed check does not hide the license. Its fields are still returned, with
            // isValid false and the check's message.
            var (isValid, validationMessage) = LicenseError(license);

            return new
            {
                name = license.CompanyName,
                email = license.Email,
                issued = license.Issued,
                machines = license.MachineCount,
                product = license.Product,
                validUntil = license.ValidUntil,
                version = license.Version.ToString(),
                free = license.Product == "Pritemex SFTP Server Free Edition",
                isValid = isValid,
                validationMessage = validationMessage
            };
        }

        private (bool isValid, string validationMessage) LicenseError(LicenseData license)
        {
            try
            {
                // Check signals failure with ValidationException, which is turned into the tuple.
                // Any other exception type escapes.
                license.Check(SftpServerConsole.LicenseMachineRequirements);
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
            var sourceLicensePath = SftpWebAdminServer.GetAbsoluteServerDataPath("license-free.key");
            var destinationLicensePath = SftpServerService.LicenseFileName;
            // Passing true overwrites an existing license file instead of throwing.
            File.Copy(sourceLicensePath, destinationLicensePath, true);

            return Get();
        }

        [HttpPost]
        [Authorize(Roles = "webadmin")]
        public object SwitchToPro([FromBody] SwitchToProModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Because ModelState was checked first, only text that parsed, passed Check and named
            // the Pro product is written to disk.
            File.WriteAllText(SftpServerService.LicenseFileName, model.License);
            return Get();
        }

        public class SwitchToProModel : IValidatableObject
        {    
            /// <summary>
            /// Shared member-name array that attaches every error to the License key in ModelState.
            /// </summary>
            static readonly string[] LicenseMemberName = { nameof(License) };

            [Required]
            public string License { get; set; }

            public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
            {
                var result = new List<ValidationResult>();

                LicenseData license;
                // Any exception from Parse or Check becomes a single error, and validation stops
                // there. The product test runs only for a license that parsed and checked cleanly.
                try
                {
                    license = LicenseData.Parse(License);
                    license.Check(SftpServerConsole.LicenseMachineRequirements);
                }
                catch (Exception ex)
                {
                    result.Add(new ValidationResult(ex.Message, LicenseMemberName));
                    return result;
                }

                if (license.Product != "Pritemex SFTP Server Pro Edition")
                    result.Add(new ValidationResult("This license is not applicable for Pro upgrade", LicenseMemberName));

                return result;
            }
        }
    }
}
