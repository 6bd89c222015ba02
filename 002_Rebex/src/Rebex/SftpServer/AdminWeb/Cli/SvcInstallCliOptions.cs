/*
 * Overrides only the man page file name of the inherited service-install options.
 */
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.AdminWeb.Cli
{
	public class SvcInstallCliOptions : SvcInstallCliOptionsBase
	{
		public override string ManPageFileName => "buruwa-install";
	}
}
