/*
 * Holds one flag that enables the SSH shell, false by default.
 */
namespace Rebex.SftpServer.Config.RuntimeConfig
{
	public class SshShellSection
	{
		private bool _enabled;

		public bool Enabled
		{
			get => _enabled;
			set => _enabled = value;
		}
	}
}
