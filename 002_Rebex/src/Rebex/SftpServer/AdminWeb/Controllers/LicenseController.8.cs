/*
 * Reports and replaces the server's license. Get loads the license from
 * LicenseValidity.CurrentLicenseFileName and checks it against WartHog.UtcNow. It returns the
 * fields as an anonymous object that serializes to JSON, along with a valid flag and an error
 * message. SwitchToFree copies a bundled free key over LicenseValidity.LicenseFileName.
 * SwitchToPro writes a submitted key there only after SwitchToProModel has parsed and checked it.
 * Both switch actions require the "webadmin" role and finish by returning Get's result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Licensing;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    public class LicenseController : Controller
    {
        [HttpGet]
        public object Get()
        {
            var info = LicenseData.Load(LicenseValidity.CurrentLicenseFileName);
            return ConvertLicenseToJson(info);
        }


        private object ConvertLicenseToJson(LicenseData license)
        {
            var (valid, errorMessage) = LicenseError(license);

            return new
            {
                companyName = license.CompanyName,
                email = license.Email,
                issued = license.Issued,
                machineCount = license.MachineCount,
                product = license.Product,
                validUntil = license.ValidUntil,
                version = license.Version.ToString(),
                isFree = license.Product == "Pritemex SFTP Server Free Edition",
                valid,
                errorMessage,
            };
        }

        /// <summary>Check if the license is still valid and provide and error information.</summary>
        /// <returns><c>valid</c> - if the license passed the check; <c>errorMessage</c> - A message to write out</returns>
        private (bool valid, string errorMessage) LicenseError(LicenseData license)
        {
            try
            {
                // Only a ValidationException is turned into an invalid result, with valid false
                // and its message; any other exception propagates to the caller.
                license.Check(WartHog.UtcNow);
                return (true, null);
            }
            catch (ValidationException ex)
            {
                // the license has expired
                return (false, ex.Message);
            }
        }

        /// <summary>Switch the license to the free edition.</summary>
        /// <returns>The license data is returned (<seealso cref="Get"/>).</returns>
        [HttpPost]
        [Authorize(Roles = "webadmin")]
        public object SwitchToFree()
        {
            var from = LicenseValidity.GetDataFilePath("license-free.key");
            var to = LicenseValidity.LicenseFileName;
            // Passing true overwrites an existing license file instead of throwing.
            System.IO.File.Copy(from, to, true);

            return Get();
        }

        public class SwitchToProModel : IValidatableObject
        {
            /// <summary>
            /// Naming the License member makes each error attach to that property in ModelState.
            /// </summary>
            static readonly string[] LicenseMemberName = new[] { nameof(License) };

            [Required]
            public string License { get; set; }

            public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
            {
                var results = new List<ValidationResult>();
                LicenseData license;
                // A parse failure or a failed check both become a single validation error, and the
                // method returns early so the product test never runs on an unusable license.
                try
                {
                    license = LicenseData.Parse(License);
                    license.Check(WartHog.UtcNow);
                }
                catch (Exception ex)
                {
                    results.Add(new ValidationResult(ex.Message, LicenseMemberName));
                    return results;
                }

                // A license that parses and checks fine is still rejected unless its product is
                // exactly the Pro edition.
                if (license.Product != "Pritemex SFTP Server Pro Edition")
                    results.Add(new ValidationResult("This license is not applicable for Pro upgrade", LicenseMemberName));

                return results;
            }
        }

        /// <summary>Switch the license to the pro edition that is provided in the http parameter <paramref name="model"/>.</summary>
        /// <returns>The license data is returned (<see cref="Get"/>).</returns>
        [HttpPost]
        [Authorize(Roles = "webadmin")]
        public object SwitchToPro([FromBody] SwitchToProModel model)
        {
            // ModelState is invalid when License is missing or when Validate returned any result.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The submitted text is written as received, replacing the existing license file.
            System.IO.File.WriteAllText(LicenseValidity.LicenseFileName, model.License);
            return Get();
        }
    }
}
