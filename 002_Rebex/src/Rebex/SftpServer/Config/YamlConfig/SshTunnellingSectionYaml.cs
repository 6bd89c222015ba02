/*
 * Builds the tunnelling settings from YAML. A missing Enabled reads as false because it is a plain
 * bool, and a missing binding list yields no endpoints.
 */
using System;
using System.Linq;
using System.Net;
using Rebex.SftpServer.Config.ConfigFile;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Config.YamlConfig
{
	public class SshTunnellingSectionYaml
	{
		public bool Enabled { get; set; }

		public BindingSectionYaml[] Bindings { get; set; }

		public SshTunnellingSection ToConfig()
		{
			return new SshTunnellingSection()
			{
				Enabled = Enabled,
				Endpoints = (Bindings ?? Array.Empty<BindingSectionYaml>()).Select(b => b.ToEndpoint()).ToArray()
			};
		}

		public class BindingSectionYaml
		{
			[YamlDotNet.Serialization.YamlMember(Alias = "ipAddress")]
			public string IPAddress { get; set; }

			public int? Port { get; set; }

			public IPEndPoint ToEndpoint()
			{
				// Unlike the SFTP bindings, this has no DNS fallback. A missing address or port
				// takes the value from the default tunnelling endpoint, and text that is not an IP
				// literal makes IPAddress.Parse throw FormatException.
				var address = IPAddress is null ? ConfigConstants.DefaultSshTunnelingEndpoint.Address : System.Net.IPAddress.Parse(IPAddress);
				return new IPEndPoint(address, Port ?? ConfigConstants.DefaultSshTunnelingEndpoint.Port);
			}
		}
	}
}
