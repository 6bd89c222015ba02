/*
 * Declares the run command, whose options add only its man page name.
 */
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("run")]
	public class RunCliOptions : VerbOptionsBase
	{
		public override string ManPageFileName => "pritemex-run";
	}
}
