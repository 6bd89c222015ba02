using System.Linq;
using System.Net;
using NetTools;

namespace Rebex.SftpServer.Config
{
	public class IPFilter
	{
		public IPFilter()
		{
			Allow = new IPAddressRange[0];
			Deny = new IPAddressRange[0];
		}

		public IPAddressRange[] Allow { get; set; }
		public IPAddressRange[] Deny { get; set; }

		/// <summary>
		/// Allow is checked first, so an address in both lists is allowed; an address in neither
		/// list is allowed too.
		/// </summary>
		public bool Check(IPAddress ipAddress)
		{
			bool allowed;
			if (Allow.Any(a => a.Contains(ipAddress)))
				allowed = true;
			else if (Deny.Any(d => d.Contains(ipAddress)))
				allowed = false;
			else
				allowed = true;

			return allowed;
		}
	}
}
