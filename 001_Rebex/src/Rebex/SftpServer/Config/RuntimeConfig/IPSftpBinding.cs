/*
 * Pairs a listening IP endpoint with flags saying whether SCP and SFTP are enabled on it.
 */
using System.Net;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
    internal class IPSftpBinding
    {
        public IPSftpBinding(IPEndPoint endpoint, bool scp, bool sftp)
        {
            Endpoint = endpoint;
            Scp = scp;
            Sftp = sftp;
        }

        public IPEndPoint Endpoint { get; }

        public bool Scp { get; }

        public bool Sftp { get; }
    }
}
