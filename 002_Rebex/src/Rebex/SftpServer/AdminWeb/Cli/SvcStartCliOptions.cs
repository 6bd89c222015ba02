/*
 * Overrides only the man page file name of the inherited service-start options.
 */
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.AdminWeb.Cli
{
	public class SvcStartCliOptions : SvcStartCliOptionsBase
	{
		public override string ManPageFileName => "buruwa-svc-start";
    }
}
