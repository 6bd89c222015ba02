/*
 * Decides whether an IP address is admitted, using allow and deny range lists that start empty.
 */
using System.Linq;
using System.Net;
using NetTools;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
    public class IPFilter
    {
        private IPAddressRange[] _allow = new IPAddressRange[0];
        private IPAddressRange[] _deny = new IPAddressRange[0];

        public IPAddressRange[] Allow
        {
            get => _allow;
            set => _allow = value;
        }

        public IPAddressRange[] Deny
        {
            get => _deny;
            set => _deny = value;
        }

        /// <summary>
        /// Allow wins: an address in both lists is admitted, and one in neither is admitted too, so
        /// empty lists admit everything.
        /// </summary>
        public bool Check(IPAddress ipAddress)
        {
            var allow = Allow.Any(a => a.Contains(ipAddress));

            if (allow)
                return true;

            var deny = Deny.Any(d => d.Contains(ipAddress));
            return !deny;
        }
    }
}
