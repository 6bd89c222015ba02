/*
 * Converts one listening binding from YAML into a runtime binding. It resolves the address text
 * into an endpoint, defaults the port to 22 and enables both SCP and SFTP unless they are set.
 */
using System;
using System.Net;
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
        /// A null address means all IPv4 interfaces, while blank text is rejected. A literal IP
        /// address becomes an IPEndPoint, and any other text is taken as a host name for a
        /// DnsEndPoint.
        /// </summary>
        public static EndPoint AddressToEndpoint(string address, int port)
        {
            if(address == null)
                return new IPEndPoint(IPAddress.Any, port);
            if(string.IsNullOrWhiteSpace(address))
                throw new ArgumentException("Address cannot be null");
            if(IPAddress.TryParse(address, out var addr))
                return new IPEndPoint(addr, port);
            return new DnsEndPoint(address, port);
        }

        public SftpBindingSection ToConfig()
        {
            return new SftpBindingSection(AddressToEndpoint(Address, Port ?? 22), 
                Scp ?? true, Sftp ?? true);
        }
    }
}
