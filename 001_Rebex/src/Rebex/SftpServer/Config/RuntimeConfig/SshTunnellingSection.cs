using System.Diagnostics;
using System.Net;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	/// <summary>
	/// Congigures the SSH tunneling service.
	/// </summary>
	public class SshTunnellingSection
	{
		/// <summary>
		/// Whether the tunneling should be enabled.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _enabled;

		/// <summary>
		/// Whether the tunneling should be enabled.
		/// </summary>
		public bool Enabled
		{
			// False by default; tunnelling stays off unless configuration enables it.
			get => this._enabled;
			set => this._enabled = value;
		}

		/// <summary>
		/// Connection targets to tunnel server's direct-tcpip connections to.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private IPEndPoint[]? _endpoints;

		/// <summary>
		/// Connection targets to tunnel server's direct-tcpip connections to.
		/// </summary>
		public IPEndPoint[]? Endpoints
		{
			// Null means no targets were configured; ConfigConstants.DefaultSshTunnelingEndpoint
			// gives a port 22 default on IPAddress.Any.
			get => this._endpoints;
			set => this._endpoints = value;
		}
	}
}
