/*
 * Holds whether SSH tunnelling is enabled, false by default, and its IP endpoints, which start
 * null.
 */
using System.Net;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	public class SshTunnellingSection
	{
		private bool _enabled;
		private IPEndPoint[] _endpoints;

		public bool Enabled
		{
			get => _enabled;
			set => _enabled = value;
		}

		public IPEndPoint[] Endpoints
		{
			get => _endpoints;
			set => _endpoints = value;
		}
	}
}
