using System;
using System.Diagnostics;
using System.Net;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	/// <summary>
	/// A binding section within the runtimeConfig server configuration file.
	/// </summary>
	/// <remarks>
	/// Create a new binding section.
	/// </remarks>
	/// <param name="endpoint">The endpoint.</param>
	/// <param name="scp">Use SCP protocol.</param>
	/// <param name="sftp">Use SFTP protocol.</param>
	// ReSharper disable once UnusedMember.Global
	/// <exception cref="ArgumentNullException">Thrown if endpoint is null.</exception>
	// ReSharper disable once ClassWithVirtualMembersNeverInherited.Global
	public class SftpBindingSection(EndPoint endpoint,
		bool scp,
		bool sftp)
	{
		/// <summary>
		/// The binding endpoint.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly EndPoint _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));

		/// <summary>
		/// The binding endpoint.
		/// </summary>
		public EndPoint Endpoint => this._endpoint;

		/// <summary>
		/// Whether the endpoint should/may accept SCP protocol sessions.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly bool _scp = scp;

		/// <summary>
		/// Whether the endpoint should/may accept SCP protocol sessions.
		/// </summary>
		public bool Scp => this._scp;

		/// <summary>
		/// Whether the endpoint should/may accept SFTP protocol sessions.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly bool _sftp = sftp;

		/// <summary>
		/// Whether the endpoint should/may accept SFTP protocol sessions.
		/// </summary>
		public bool Sftp => this._sftp;
	}
}
