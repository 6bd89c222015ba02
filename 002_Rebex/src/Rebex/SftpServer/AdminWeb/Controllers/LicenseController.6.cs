/*
 * Reports and replaces the server's license file. Get loads the license from the effective path,
 * checks it against the current product version and returns its fields as an anonymous object,
 * with a validity flag and the check's message. The two webadmin-only POST actions overwrite the
 * license file, SwitchToFree from a bundled free key and SwitchToPro from posted text checked by
 * SwitchToProModel. Both then return Get's result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Licensing;

namespace Rebex.SftpServer.AdminWeb.Controllers {
    public class LicenseController : Controller {
        [HttpGet]
        public object Get() {
            var license = LicenseData.Load(Util.EffectiveLicensePath);
            return ConvertLicenseToJson(license);
        }

        private object ConvertLicenseToJson(LicenseData license) {
            var (valid, message) = LicenseError(license);
            // IsFree is true only when the product name exactly matches the free edition string.
            return new {
                license.CompanyName,
                license.Email,
                license.Issued,
                license.MachineCount,
                license.Product,
                license.ValidUntil,
                Version = license.Version.ToString(),
                IsFree = license.Product == "Pritemex SFTP Server Free Edition",
                Valid = valid,
                Message = message
            };
        }

        /// <summary>
        /// Turns a failed version check into (false, message). Only ValidationException is caught,
        /// so any other exception from Check propagates to the caller.
        /// </summary>
        private (bool Valid, string Message) LicenseError(LicenseData license) {
            try {
                license.Check(ProductKey.CurrentVersion);
                return (true, null);
            } catch (ValidationException e) {
                return (false, e.Message);
            }
        }

        [Authorize(Roles = "webadmin")]
        [HttpPost]
        public object SwitchToFree() {
            var tmpFree = Util.ResolvePath("license-free.key");
            var license = Util.LicenseFilePath;
            // The true argument overwrites any existing license file.
            File.Copy(tmpFree, license, true);
            return Get();
        }

        [Authorize(Roles = "webadmin")]
        [HttpPost]
        public object SwitchToPro([FromBody] SwitchToProModel model) {
            // ModelState includes the errors from SwitchToProModel.Validate, so text that fails
            // parsing, the version check or the edition check is never written.
            if (!ModelState.IsValid) return BadRequest(ModelState);
            File.WriteAllText(Util.LicenseFilePath, model.License);
            return Get();
        }

        public class SwitchToProModel : IValidatableObject {
            /// <summary>
            /// A shared array so that every validation error is attached to the License property.
            /// </summary>
            private static readonly string[] LicenseMemberName = { nameof(License) };

            [Required]
            public string License { get; set; }

            public IEnumerable<ValidationResult> Validate(ValidationContext validationContext) {
                var results = new List<ValidationResult>();

                LicenseData data;
                try {
                    data = LicenseData.Parse(License);
                    data.Check(ProductKey.CurrentVersion);
                } catch (Exception e) {
                    results.Add(new ValidationResult(e.Message, LicenseMemberName));
                    return results;
                }

                if (data.Product != "Pritemex SFTP Server Pro Edition") results.Add(new ValidationResult("This license is not applicable for Pro upgrade", LicenseMemberName));

                return results;
            }
        }
    }
}
