using NetTools;
using System.Linq;
using System.Net;
using System.Text.Json.Serialization;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config
{
	public class IPFilter
	{
		public IPFilter()
		{
			Allow = new IPAddressRange[0];
			Deny = new IPAddressRange[0];
		}

		/// <summary>
		/// If any range matches the IP address, the client is allowed
		/// </summary>
		public IPAddressRange[] Allow { get; set; }

		/// <summary>
		/// If any range matches the IP address, the client is denied. <see cref="Allow"/> is checked before.
		/// </summary>
		public IPAddressRange[] Deny { get; set; }

		public bool Check(IPAddress ipAddress)
		{
			// Allow wins: an address in both lists is accepted.
			bool matchAllow = Allow.Any(a => a.Contains(ipAddress));
			bool result;
			if(matchAllow)
			{
				result = true;
			}
			else
			{
				// Addresses matching neither list are accepted, so empty lists let every client
				// in.
				bool matchDeny = Deny.Any(d => d.Contains(ipAddress));
				result = !matchDeny;
			}

			if(result)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
	 }
}
