/*
 * Builds the runtime users section from YAML and fills in defaults: SHA512 hashing, a salt size of
 * 20, and usernames of 1 to 128 letters, digits, underscores, at signs, hyphens or dots.
 */
using System.Text.RegularExpressions;
using Rebex.Security.Cryptography;

namespace Rebex.SftpServer.Config.YamlConfig
{
   public class UsersSectionYaml
   {
      public HashingAlgorithmId? PasswordHashAlgorithm { get; set; }

      public int? PasswordSaltSize { get; set; }

      public string? UsernamePattern { get; set; }

      public RuntimeConfig.UsersSection ToConfig()
      {
         var section = new RuntimeConfig.UsersSection
         {
            UsernameRegex = new Regex(UsernamePattern ?? @"^[a-zA-Z0-9_\@\-\.]{1,128}$"),
            PasswordHashAlgorithm = PasswordHashAlgorithm ?? HashingAlgorithmId.SHA512,
            PasswordSaltSize = PasswordSaltSize ?? 20,
         };
         return section;
      }
   }
}
