/*
 * Options for the init verb, which adds no options and only names its man page.
 */
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("init")]
	public class InitCliOptions : VerbOptionsBase
	{
		/// <inheritdoc />
		public override string ManPageFileName { get => "pritemex-init"; }
	}
}
