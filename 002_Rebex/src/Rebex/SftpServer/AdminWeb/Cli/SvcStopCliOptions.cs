/*
 * Overrides only the man page file name of the inherited service-stop options.
 */
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.AdminWeb.Cli
{
	public class SvcStopCliOptions : SvcStopCliOptionsBase
	{
		public override string ManPageFileName => "buruwa-svc-stop";

    }
}
