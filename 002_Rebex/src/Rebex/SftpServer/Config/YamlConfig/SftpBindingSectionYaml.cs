/*
 * Maps one YAML binding entry to an endpoint with SCP and SFTP flags; the defaults are port 22 and
 * both protocols on.
 */
using System;
using System.Net;
using Rebex.SftpServer.Config.ConfigFile;
using Rebex.SftpServer.Config.RuntimeConfig;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config.YamlConfig
{
	public class SftpBindingSectionYaml
	{
		[YamlMember(Alias = "ipAddress")]
		public string Address { get; set; }

		public int? Port { get; set; }

		public bool? Scp { get; set; }

		public bool? Sftp { get; set; }

		/// <summary>
		/// A null address binds IPAddress.Any on the port, while empty or whitespace text throws
		/// ArgumentException. Any IPv4 or IPv6 literal gives an IPEndPoint, and any other text
		/// becomes a DnsEndPoint.
		/// </summary>
		public static EndPoint AddressToEndpoint(string address, int port)
		{
			// Parse IPv4 & IPv6 both
			if (address is null) return new IPEndPoint(IPAddress.Any, port);
			if (string.IsNullOrWhiteSpace(address)) throw new ArgumentException("Address cannot be null");
			if (IPAddress.TryParse(address, out var ip)) return new IPEndPoint(ip, port);

			// Fallback to dns endpoint
			return new DnsEndPoint(address, port);
		}

		public SftpBindingSection ToConfig()
		{
			EndPoint endpoint = AddressToEndpoint(Address, Port ?? 22);
			var sftp = Sftp ?? true;
			var scp = Scp ?? true;

			// The constructor takes scp before sftp, the reverse of the order of the locals above.
			return new SftpBindingSection(endpoint, scp, sftp);
		}
	}
}
