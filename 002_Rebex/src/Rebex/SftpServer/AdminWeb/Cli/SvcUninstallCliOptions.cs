/*
 * Overrides only the man page file name of the inherited service-uninstall options.
 */
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.AdminWeb.Cli
{
	public class SvcUninstallCliOptions : SvcUninstallCliOptionsBase
	{
		public override string ManPageFileName => "buruwa-svc-uninstall";
	}
}
