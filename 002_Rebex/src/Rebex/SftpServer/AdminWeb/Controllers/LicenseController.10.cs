/*
 * Reports the installed license's details and validity to the admin interface, and lets webadmin
 * users replace the license file. Get loads the current license, checks it for this application
 * and returns its fields along with IsFree, IsLicensed and any error text. SwitchToFree copies a
 * bundled free key over the license path. SwitchToPro writes a posted key once model validation
 * has parsed it, checked it and confirmed the Pro product. Both switch actions then return the
 * result of Get.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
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
            var license = LicenseData.Load(AppPaths.CurrentLicensePath);
            return ConvertLicenseToJson(license);
        }

        private object ConvertLicenseToJson(LicenseData license)
        {
            var licenseError = LicenseError(license);

            // The anonymous object is serialized as the JSON response, with Version turned into
            // its string form.
            return new
            {
                CompanyName = license.CompanyName,
                Email = license.Email,
                Issued = license.Issued,
                MachineCount = license.MachineCount,
                Product = license.Product,
                ValidUntil = license.ValidUntil,
                Version = license.Version.ToString(),
                IsFree = license.Product == "Pritemex SFTP Server Free Edition",
                IsLicensed = licenseError.IsValid,
                LicenseError = licenseError.Reason
            };
        }

        /// <summary>
        /// Only a ValidationException becomes (false, message). Any other exception thrown by Check
        /// propagates to the caller.
        /// </summary>
        private (bool IsValid, String Reason) LicenseError(LicenseData license)
        {
            try
            {
                license.Check(AppInfo.AppName);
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
            var freeLicensePath = AppPaths.GetAppPath("license-free.key");
            // Passing true overwrites any existing key file at the license path.
            System.IO.File.Copy(freeLicensePath, AppPaths.LicensePath, true);
            return Get();
        }

        [HttpPost]
        [Authorize(Roles = "webadmin")]
        public object SwitchToPro([FromBody] SwitchToProModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // The raw posted text is written as-is. It already passed Parse, Check and the product
            // test in Validate, which is why ModelState is valid at this point.
            System.IO.File.WriteAllText(AppPaths.LicensePath, model.License);
            return Get();
        }

        public class SwitchToProModel : IValidatableObject
        {
            /// <summary>
            /// This array is shared by every ValidationResult, so each error is attached to the
            /// License property.
            /// </summary>
            private static readonly string[] LicenseMemberName;

            [Required]
            public string License { get; set; }

            static SwitchToProModel()
            {
                LicenseMemberName = new[] { nameof(License) };
            }

            public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
            {
                var errors = new List<ValidationResult>();

                LicenseData license;
                try
                {
                    // Any exception from parsing or checking becomes a single error, and the
                    // product test is skipped.
                    license = LicenseData.Parse(License);
                    license.Check(AppInfo.AppName);
                }
                catch (Exception ex)
                {
                    errors.Add(new ValidationResult(ex.Message, LicenseMemberName));
                    return errors;
                }

                if (license.Product != "Pritemex SFTP Server Pro Edition")
                    errors.Add(new ValidationResult("This license is not applicable for Pro upgrade", LicenseMemberName));

                return errors;
            }
        }
    }
}
