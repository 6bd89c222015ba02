/*
 * Reports and replaces the installed license key. Get loads the license from the key search path
 * and checks it against the current release. It returns an anonymous object with the license
 * fields, a validity flag and the error text. SwitchToFree copies a bundled free key over the
 * writable key file. SwitchToPro writes a pasted key to that same file after SwitchToProModel has
 * validated it during binding. Both switch actions require the webadmin role and end by calling
 * Get, which rereads the license from disk instead of echoing the input.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Rebex.SftpServer.Licensing;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    public class LicenseController : Controller
    {
        [HttpGet]
        public object Get()
        {
            var license = LicenseData.Load(KeyPaths.SearchPath);
            return ConvertLicenseToJson(license);
        }

        private object ConvertLicenseToJson(LicenseData license)
        {
            // The error is null when the license is valid.
            var (valid, error) = LicenseError(license);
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
                Valid = valid,
                ValidationError = error,
            };
        }

        private (bool, string) LicenseError(LicenseData license)
        {
            try
            {
                // Check signals failure by throwing ValidationException. Only that type is caught,
                // so other exceptions propagate out of Get.
                license.Check(Build.Release);
                return (true, null);
            }
            catch (ValidationException ex)
            {
                return (false, ex.Message);
            }
        }

        public class SwitchToProModel : IValidatableObject
        {
            [System.ComponentModel.DataAnnotations.Required]
            public string License { get; set; }

            /// <summary>
            /// The member name attaches each error to the License key in ModelState.
            /// </summary>
            static readonly string[] LicenseMemberName = new[] { nameof(License) };
            public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
            {
                var result = new List<ValidationResult>();
                // Any exception from Parse or Check becomes a validation error, so a malformed key
                // leads to a 400 from SwitchToPro instead of an unhandled exception.
                try
                {
                    var license = LicenseData.Parse(License);
                    license.Check(Build.Release);
                    // This runs only after Check succeeded, so a key gets the wrong-product
                    // message only when it is otherwise valid.
                    if (license.Product != "Pritemex SFTP Server Pro Edition")
                        result.Add(new ValidationResult("This license is not applicable for Pro upgrade", LicenseMemberName));
                }
                catch (Exception ex)
                {
                    result.Add(new ValidationResult(ex.Message, LicenseMemberName));
                }
                return result;
            }
        }

        [HttpPost]
        [Authorize(Roles = "webadmin")]
        public object SwitchToFree()
        {
            string resourceName = "license-free.key";
            string keyPath = KeyPaths.GetResourcePath(resourceName);
            string newPath = KeyPaths.WritablePath;
            // overwrite replaces any key already at the writable path.
            File.Copy(keyPath, newPath, overwrite: true);
            return Get();
        }

        [HttpPost]
        [Authorize(Roles = "webadmin")]
        public object SwitchToPro([FromBody] SwitchToProModel model)
        {
            if (!ModelState.IsValid) { return BadRequest(ModelState); }
            // The raw submitted text is written, not a re-serialized form of the parsed license.
            File.WriteAllText(KeyPaths.WritablePath, model.License);
            return Get();
        }
    }
}
