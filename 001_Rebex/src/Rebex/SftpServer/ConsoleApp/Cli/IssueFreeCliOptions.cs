using Rebex.CmdParse;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	/// <summary>
	/// This makes the command "__issue free". It shares the first verb with the trial command, and
	/// the second verb tells the two apart.
	/// </summary>
	[Verb("__issue", Index = 0)]
	[Verb("free", Index = 1)]
	public class IssueFreeCliOptions : IssueLicenseCliOptions
	{
		/// <summary>
		/// Gets or sets the company to include into the license.
		/// </summary>
		[Option("company")]
		public string Company { get; set; }

		/// <summary>
		/// Gets or sets the email address of the license.
		/// </summary>
		[Option("email")]
		public string Email { get; set; }
	}
}
