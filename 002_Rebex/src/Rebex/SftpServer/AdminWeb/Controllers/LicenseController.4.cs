/*
 * Reports and switches the server's license for the admin web. Get loads the license file and
 * shapes it, together with the result of a machine check, into an anonymous object for JSON.
 * SwitchToFree copies a backed-up free key over the license file. SwitchToPro writes a posted key
 * once SwitchToProModel has parsed it, checked it and matched its product name. Both switches
 * require the webadmin role and end by calling Get, so the caller sees the license as reloaded
 * from disk.
 */
namespace Rebex.SftpServer.AdminWeb.Controllers
{
   using System;
   using System.Collections.Generic;
   using System.ComponentModel.DataAnnotations;
   using Microsoft.AspNetCore.Authorization;
   using Microsoft.AspNetCore.Http;
   using Microsoft.AspNetCore.Mvc;
   using Rebex.SftpServer.Licensing;

   public class LicenseController: Controller
   {
      [HttpGet]
      public object Get()
      {
         var license = LicenseData.Load(State.LicenseFilePath);
         if (license == null)
         {
            // A null license yields a null result rather than an error.
            return null;
         }

         return ConvertLicenseToJson(license);
      }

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
            IsFree = license.Product == "Pritemex SFTP Server Free Edition",
            IsError = error.Invalid,
            error.Message
         };
      }

      private (bool Invalid, string Message) LicenseError(LicenseData license)
      {
         try
         {
            // Only ValidationException from Check is caught here, and other exceptions propagate
            // to the caller.
            license.Check(MachineIdentity.MachineID);
            return (true, null);
         }
         catch (ValidationException ex)
         {
            return (false, ex.Message);
         }
      }

      public class SwitchToProModel: IValidatableObject
      {
         /// <summary>
         /// Points each validation error at the License property, so the error appears under that
         /// key in ModelState.
         /// </summary>
         private static readonly string[] LicenseMemberName = { nameof(License) };

         [Required]
         public string License { get; set; }

         public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
         {
            var errors = new List<ValidationResult>();
            LicenseData license;
            try
            {
               license = LicenseData.Parse(License);
               license.Check(MachineIdentity.MachineID);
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

      [Authorize(Roles = "webadmin")]
      [HttpPost]
      public object SwitchToFree()
      {
         var source = State.BackupFile("license-free.key");
         var destination = State.LicenseFile;

         System.IO.File.Copy(source, destination, overwrite: true);

         return Get();
      }

      [Authorize(Roles = "webadmin")]
      [HttpPost]
      public object SwitchToPro([FromBody] SwitchToProModel model)
      {
         if (!ModelState.IsValid)
         {
            return BadRequest(ModelState);
         }

         System.IO.File.WriteAllText(State.LicenseFile, model.License);

         return Get();
      }
   }
}
