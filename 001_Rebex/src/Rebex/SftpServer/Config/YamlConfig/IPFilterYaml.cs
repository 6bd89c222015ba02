/*
 * Turns the allow and deny address lists read from YAML into a runtime IPFilter, parsing each
 * entry as an IP address range.
 */
using System;
using System.Linq;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Config.YamlConfig
{
    public class IPFilterYaml
    {
        public string[] Allow { get; set; }
        public string[] Deny { get; set; }

        public IPFilter ToIPFilter()
        {
            // A missing list becomes an empty array, so neither list on the runtime filter is
            // null.
            return new IPFilter
            {
                Allow = Allow?.Select(NetTools.IPAddressRange.Parse).ToArray() ?? Array.Empty<NetTools.IPAddressRange>(),
                Deny = Deny?.Select(NetTools.IPAddressRange.Parse).ToArray() ?? Array.Empty<NetTools.IPAddressRange>()
            };
        }
    }
}
