/*
 * Pairs an IP endpoint with two flags, Scp and Sftp, set once in the constructor and exposed
 * read-only.
 */
using System.Net;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
    internal class IPSftpBinding
    {
        private readonly IPEndPoint _endpoint;
        private readonly bool _scp;
        private readonly bool _sftp;

        public IPSftpBinding(IPEndPoint endpoint, bool scp, bool sftp)
        {
            _endpoint = endpoint;
            _scp = scp;
            _sftp = sftp;
        }


        public IPEndPoint Endpoint => _endpoint;
        public bool Scp => _scp;
        public bool Sftp => _sftp;
    }
}
