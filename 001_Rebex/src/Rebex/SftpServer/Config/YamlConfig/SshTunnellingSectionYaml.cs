/*
 * Turns the YAML tunnelling section into the runtime one. Each binding becomes an endpoint, and a
 * missing address or port is taken from the default tunnelling endpoint. Absent bindings give an
 * empty endpoint list, and an absent Enabled reads as false because the property is not nullable.
 */
using System.Linq;
using System.Net;
using YamlDotNet.Serialization;
using static Rebex.SftpServer.Config.ConfigFile.ConfigConstants;

namespace Rebex.SftpServer.Config.YamlConfig
{
   public class SshTunnellingSectionYaml
   {
      public bool Enabled { get; set; }

      public BindingSectionYaml[]? Bindings { get; set; }

      public class BindingSectionYaml
      {
         [YamlMember(Alias = "ipAddress")]
         public string? IPAddress { get; set; }

         public int? Port { get; set; }

         public IPEndPoint ToEndpoint()
         {
            // IPAddress.Parse throws FormatException on a malformed address, so one bad binding
            // fails the whole conversion; a binding with only Port 2222 yields the default address
            // with port 2222.
            var address = IPAddress is null ? DefaultSshTunnelingEndpoint.Address : System.Net.IPAddress.Parse(IPAddress);
            return new IPEndPoint(address, Port ?? DefaultSshTunnelingEndpoint.Port);
         }
      }

      public RuntimeConfig.SshTunnellingSection ToConfig()
      {
         return new RuntimeConfig.SshTunnellingSection
         {
            Enabled = Enabled,
            Endpoints = (Bindings ?? System.Array.Empty<BindingSectionYaml>()).Select(b => b.ToEndpoint()).ToArray(),
         };
      }
   }
}
