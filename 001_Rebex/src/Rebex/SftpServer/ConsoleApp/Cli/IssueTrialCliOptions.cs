using Rebex.CmdParse;
using Rebex.SftpServer.Cli;
using System;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	/// <summary>
	/// The verb at index 0 comes first and the one at index 1 second, giving the command "__issue
	/// trial".
	/// </summary>
	[Verb("__issue", Index = 0)]
	[Verb("trial", Index = 1)]
	public class IssueTrialCliOptions : IssueLicenseCliOptions
	{
		/// <summary>
		/// Gets or sets when the license will expire.
		/// </summary>
		[Option("validUntil", Required = true)]
		public DateTime ValidUntil { get; set; }
	}
}
