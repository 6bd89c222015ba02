/*
 * Decides whether an IP address may connect using two lists of address ranges, where a match in
 * Allow wins over any match in Deny.
 */
using NetTools;
using System;
using System.Linq;
using System.Net;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
    public class IPFilter
    {
        public IPAddressRange[] Allow { get; set; } = Array.Empty<IPAddressRange>();

        public IPAddressRange[] Deny { get; set; } = Array.Empty<IPAddressRange>();

        public bool Check(IPAddress ipAddress)
        {
            var allow = Allow.Any(a => a.Contains(ipAddress));
            bool deny;

            if (allow)
            {
                return true;
            }
            else
            {
                deny = Deny.Any(d => d.Contains(ipAddress));

                if (deny)
                {
                    return false;
                }
            }

            // An address in neither list is permitted, so with both lists empty every address
            // passes.
            return true;
        }
    }
}
