/*
 * Maps the optional YAML shell switch to the runtime section, where a missing value becomes false,
 * and back again through a null-if-equal helper against false.
 */
namespace Rebex.SftpServer.Config.YamlConfig
{
   public class SshShellSectionYaml
   {
      public bool? Enabled { get; set; }

      public RuntimeConfig.SshShellSection ToConfig()
      {
         return new RuntimeConfig.SshShellSection
         {
            Enabled = Enabled ?? false,
         };
      }

      public static SshShellSectionYaml FromConfig(RuntimeConfig.SshShellSection sshShell)
      {
         return new SshShellSectionYaml
         {
            Enabled = NullableHelpers.NullIfEqual<bool>(false, sshShell.Enabled),
         };
      }
   }
}
