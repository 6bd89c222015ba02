/*
 * Binds the "run" command-line verb and supplies its man page file name.
 */
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.AdminWeb.Cli
{
	[Verb("run")]
	public class RunCliOptions : VerbOptionsBase
	{
		public override string ManPageFileName => "buruwa-run";
	}
}
