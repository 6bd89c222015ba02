/*
 * Declares the uninstall command and exposes its verb name as the constant VerbUninstallName.
 */
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("uninstall")]
	public class UninstallCliOptions : VerbOptionsBase
	{
		public const string VerbUninstallName = "uninstall";

		public override string ManPageFileName => "pritemex-uninstall";
	}
}
