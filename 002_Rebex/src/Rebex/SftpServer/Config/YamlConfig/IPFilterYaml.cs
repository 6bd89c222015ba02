using System;
using System.Linq;
using NetTools;
using Rebex.SftpServer.Config.RuntimeConfig;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config.YamlConfig
{
    /// <summary>
    /// Contains strings defining IP ranges that are allowed and denied. This structure is an in-memory
    /// representation of the yaml configuration structure defining allowed and denied IP addresses. 
    /// </summary>
    public class IPFilterYaml
    {
        /// <summary>
        /// IP ranges that are allowed to communicate with the server.
        /// </summary>
        public string[]? Allow { get; set; }

        /// <summary>
        /// IP ranges that are not allowed to communicate with the server.
        /// </summary>
        public string[]? Deny { get; set; }

        /// <summary>
        /// Missing lists become empty arrays, never null. A malformed range throws from
        /// IPAddressRange.Parse and stops the whole conversion.
        /// </summary>
        public IPFilter ToIPFilter() => new IPFilter
                                        {
                                            Allow = Allow?.Select( IPAddressRange.Parse ).ToArray()
                                                    ?? Array.Empty<IPAddressRange>(),

                                            Deny = Deny?.Select( IPAddressRange.Parse ).ToArray()
                                                   ?? Array.Empty<IPAddressRange>()
                                        };
    }
}
