/*
 * Holds the options for importing FileZilla users. Its only option, path, is not required.
 */
using System.ComponentModel.DataAnnotations;
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	/// <summary>
	/// Two Verb attributes are stacked here, filezilla then import-users, and neither gives an
	/// Index.
	/// </summary>
	[Verb("filezilla")]
	[Verb("import-users")]
	public class FilezillaUserImportCliOptions : VerbOptionsBase
	{
		/// <inheritdoc/>
		public override string ManPageFileName => "pritemex-filezilla-import-users";

		/// <summary>
		/// Gets or sets the configuration path.
		/// </summary>
		[Option("path", Required = false)]
		public string ConfigPath { get; set; }
	}
}
