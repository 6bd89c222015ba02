/*
 * Defines the license and version options as required boolean flags on classes with no Verb
 * attribute, each returning null for ManPageFileName.
 */
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	public class ShowLicenseCliOptions : VerbOptionsBase
	{
		[Option("license", Required = true)]
		public bool ShowLicense { get; set; }

		public override string ManPageFileName => null;
	}

	public class ShowVersionCliOptions : VerbOptionsBase
	{
		[Option("version", Required = true)]
		public bool ShowVersion { get; set; }

		public override string ManPageFileName => null;
	}
}
