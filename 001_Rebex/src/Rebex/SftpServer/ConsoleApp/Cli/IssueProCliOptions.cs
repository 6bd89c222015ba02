/*
 * Holds the command-line options for issuing a pro license, adding company, email, machine count
 * and an optional end-of-support date to the options inherited from IssueLicenseCliOptions.
 */
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;
using System;
using System.Globalization;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("__issue", Index = 0)]
	[Verb("pro", Index = 1)]
	public class IssueProCliOptions : IssueLicenseCliOptions
	{
		[Option("company", Required = true)]
		public string Company { get; set; }

		[Option("email", Required = true)]
		public string Email { get; set; }

		public DateTime? EndOfSupport { get; set; }

		/// <summary>
		/// The date travels as yyyy-MM-dd text parsed with the invariant culture; null clears it,
		/// and any other format makes ParseExact throw a FormatException.
		/// </summary>
		[Option("endOfSupport", Required = false)]
		public string EndOfSupportString
		{
			get => EndOfSupport?.ToString("yyyy-MM-dd");
			set => EndOfSupport = (value != null) ? DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture) : (DateTime?)null;
		}

		[Option("machines", Required = true)]
		public int Machines { get; set; }
	}
}
