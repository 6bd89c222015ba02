using System.Diagnostics;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	/// <summary>
	/// Configures the SSH shell service.
	/// </summary>
	public class SshShellSection
	{
		/// <summary>
		/// Whether the shell should be enabled.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _enabled;

		/// <summary>
		/// Whether the shell should be enabled.
		/// </summary>
		public bool Enabled
		{
			// False by default, so the shell stays off unless configuration enables it.
			get => this._enabled;
			set => this._enabled = value;
		}
	}
}
