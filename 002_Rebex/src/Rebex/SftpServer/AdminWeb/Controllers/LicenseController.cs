/*
 * Exposes the loaded license to the admin web and replaces it through three POST actions that need
 * an antiforgery token. Each replacement goes through LicenseLoader.SaveLicenseAsync, and each
 * action then answers with Get, so the client sees the license after the save. Except in
 * SwitchToFree, the request models' Validate methods parse and check incoming text before the
 * action runs. SwitchToFree reads the bundled free license file and turns any exception into a
 * model error. ConvertToModel flattens the license subtype into one LicenseModel, and fields that
 * do not apply keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Licensing;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [Route("[controller]/[action]")]
    public class LicenseController : Controller
    {
        private readonly LicenseLoader _licenseProvider;

        public LicenseController(LicenseLoader licenseProvider)
        {
            _licenseProvider = licenseProvider;
        }

        [AllowAnonymous]
        [HttpGet]
        public LicenseModel Get()
        {
            // A null LoadedLicense becomes the unlicensed placeholder model below.
            return ConvertToModel(_licenseProvider.LoadedLicense);
        }

        private LicenseModel ConvertToModel(LicenseData license)
        {
            if (license == null)
            {
                // With no license the model carries an empty description and a zero Version, since
                // new Version() is 0.0.
                return new LicenseModel
                {
                    FullDescription = string.Empty,
                    Product = "Pritemex SFTP Server Unlicensed",
                    Error = "The license file was not found",
                    Version = new Version()
                };
            }

            var licenseModel = new LicenseModel
            {
                FullDescription = license.FullDescription(),
                Product = license.Product,
                Version = license.Version
            };

            // Null when Check passes; otherwise the ValidationException message, so a failing
            // license is still described.
            licenseModel.Error = CheckLicenseError(license);

            // Subtypes are tried in the order Pro, Trial, Free. Pro fills DisplayName and
            // EndOfSupport, Trial fills ValidUntil, Free fills DisplayName only, and any other
            // LicenseData subtype throws NotSupportedException.
            var proLicense = license as ProLicense;
            if (proLicense != null)
            {
                licenseModel.DisplayName = proLicense.DisplayName;
                licenseModel.EndOfSupport = proLicense.EndOfSupport;
            }
            else
            {
                var trialLicense = license as TrialLicense;
                if (trialLicense != null)
                {
                    licenseModel.ValidUntil = trialLicense.ValidUntil;
                }
                else
                {
                    var freeLicense = license as FreeLicense;
                    if (freeLicense != null)
                        licenseModel.DisplayName = freeLicense.DisplayName;
                    else
                        throw new NotSupportedException();
                }
            }

            return licenseModel;
        }

        /// <summary>
        /// Only a ValidationException becomes a message; any other exception from Check propagates
        /// to the caller.
        /// </summary>
        internal static string CheckLicenseError(LicenseData l)
        {
            try
            {
                l.Check(ProductConstants.BuildInfo);
                return null;
            }
            catch (ValidationException ex)
            {
                return ex.Message;
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<object> Update([FromBody]UpdateLicenseModel model)
        {
            // IsValid already includes UpdateLicenseModel.Validate, so a license that fails
            // parsing or Check never reaches SaveLicenseAsync.
            if (ModelState.IsValid)
            {
                await _licenseProvider.SaveLicenseAsync(model.License);
                return Get();
            }
            // The response lists the errors keyed by the License member.
            return BadRequest(ModelState);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<object> SwitchToFree()
        {
            // The bundled free license replaces the current one, checked like any other update; a
            // license that fails is reported as the update reports it.
            try
            {
                // Both a missing free license file and a license rejected by the loader land in
                // the catch.
                await _licenseProvider.SaveLicenseAsync(System.IO.File.ReadAllText(ConfigPaths.LicenseFreePath));
            }
            catch (Exception ex)
            {
                ModelState.AddModelError(nameof(UpdateLicenseModel.License), ex.Message);
                return BadRequest(ModelState);
            }
            return Get();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<object> SwitchToPro([FromBody] SwitchToProModel model)
        {
            // Besides Required and the parse-and-check, SwitchToProModel.Validate rejects a valid
            // license whose Product is not the Pro edition string.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Validate has already parsed and checked this text.
            await _licenseProvider.SaveLicenseAsync(model.License);
            return Get();
        }

        public class SwitchToProModel : IValidatableObject
        {
            /// <summary>
            /// The shared member-name array ties each ValidationResult to License, so ModelState
            /// files the error under that key.
            /// </summary>
            private static readonly string[] LicenseMemberName = new[] { nameof(License) };

            [Required]
            public string License { get; set; }

            /// <summary>
            /// Returns after the first parse or check failure. Only a license that passes both is
            /// compared with the Pro product name, so at most one error comes back.
            /// </summary>
            public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
            {
                var errors = new List<ValidationResult>();

                LicenseData license;
                try
                {
                    license = LicenseData.Parse(License);
                    license.Check(ProductConstants.BuildInfo);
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

        /// <summary>
        /// Serialized as the response of Get and of each successful POST. Fields not set for a
        /// license type keep their defaults, for example DateTime.MinValue in EndOfSupport for a
        /// trial license.
        /// </summary>
        public class LicenseModel
        {
            public string DisplayName { get; set; }
            public string FullDescription { get; set; }
            public string Product { get; set; }
            public Version Version { get; set; }
            public DateTime EndOfSupport { get; set; }
            public DateTime ValidUntil { get; set; }
            public string Error { get; set; }
        }

        public class UpdateLicenseModel : IValidatableObject
        {
            [Required]
            public string License { get; set; }

            /// <summary>
            /// Collects at most one error and accepts any product, unlike
            /// SwitchToProModel.Validate.
            /// </summary>
            public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
            {
                var errorList = new List<ValidationResult>();

                try
                {
                    // LicenseData.Parse Checks for syntax errors in the license value
                    var license = LicenseData.Parse(License);

                    // Checks whether the license is valid for this version of the web admin and SFTP server
                    license.Check(ProductConstants.BuildInfo);
                }
                catch (Exception ex)
                {
                    // Any exception, not only ValidationException, becomes a validation error, so
                    // malformed text gives a 400 response rather than a server error.
                    errorList.Add(new ValidationResult(ex.Message, LicenseMemberName));
                }

                return errorList;
            }

            private static readonly string[] LicenseMemberName = new[] { nameof(License) };
        }
    }
}
