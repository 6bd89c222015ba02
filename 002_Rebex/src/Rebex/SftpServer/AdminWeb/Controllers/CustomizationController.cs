/*
 * Returns customization JSON to callers who need not sign in, and falls back to an empty object
 * "{}". The first controller built installs a static Lazy whose loader keeps that moment's license
 * check. The file is then read once, on the first GET, and later license changes do not alter the
 * cached text.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [AllowAnonymous]
    public class CustomizationController : Controller
    {
        private static Lazy<string> _customizationLazy;

        public CustomizationController(LicenseLoader licenseProvider)
        {
            // Do not reload the customization on each request.
            // Particularly do not load the customization when
            // the client ajax call checks the license status on each page.
            var license = licenseProvider.ValidatedLicense;
            var allowCustomization =
                license != null &&
                license.Product == "Pritemex SFTP Server Pro Edition";
            // CompareExchange keeps only the first Lazy when constructors race; a losing instance
            // is dropped without being read.
            if (_customizationLazy == null)
                Interlocked.CompareExchange(
                    ref _customizationLazy,
                    new Lazy<string>(() => LoadCustomization(allowCustomization)),
                    null);
        }

        private static string LoadCustomization(bool allowCustomization)
        {
            if (allowCustomization && System.IO.File.Exists(ConfigPaths.CustomizationPath))
                return System.IO.File.ReadAllText(ConfigPaths.CustomizationPath);

            return "{}";
        }

        [Route("/Api/Customization")]
        [HttpGet]
        public ContentResult GetCustomization()
        {
            HttpContext.Response.ContentType = "application/json";
            // Value runs LoadCustomization once; later requests reuse its text.
            return Content(_customizationLazy.Value);
        }
    }
}
