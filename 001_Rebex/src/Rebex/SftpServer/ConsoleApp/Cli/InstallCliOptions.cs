/*
 * Options for the install verb, which adds no options and only names its man page.
 */
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	/// <summary>
	/// The verb name comes from the VerbInstallName constant declared below.
	/// </summary>
	[Verb(VerbInstallName)]
	public class InstallCliOptions : VerbOptionsBase
	{
		/// <summary>
		/// Install name
		/// </summary>
		public const string VerbInstallName = "install";
		/// <inheritdoc />
		public override string ManPageFileName { get => "pritemex-install"; }
	}
}
