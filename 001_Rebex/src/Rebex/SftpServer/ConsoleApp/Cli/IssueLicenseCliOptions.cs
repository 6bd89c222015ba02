using System;
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	/// <summary>
	/// This class has no Verb attribute of its own, so the subclasses supply the "__issue" verbs.
	/// </summary>
	public class IssueLicenseCliOptions : VerbOptionsBase
	{
		/// <summary>
		/// A null man page file name means this command has no man page.
		/// </summary>
		public override string ManPageFileName => null;

		/// <summary>
		/// Gets or sets the location of the master key.
		/// </summary>
		[Option("key", Required = true)]
		public string MasterKeyFile { get; set; }

		/// <summary>
		/// Gets or sets the output file to which to write the license file.
		/// </summary>
		[Option("output", Required = true)]
		public string Output { get; set; }

		/// <summary>
		/// Gets or sets the version of the license.
		/// </summary>
		[Option("version", Required = true)]
		public Version Version { get; set; }

		/// <summary>
		/// Gets or sets the first name on the license.
		/// </summary>
		[Option("firstName")]
		public string FirstName { get; set; }

		/// <summary>
		/// Gets or sets the last name on the license.
		/// </summary>
		[Option("lastName")]
		public string LastName { get; set; }

		/// <summary>
		/// Gets or sets the date when the license was issued.
		/// </summary>
		public DateTime? Issued { get; set; }

		/// <summary>
		/// Gets or sets when the license was issued in string format.
		/// </summary>
		[Option("issued")]
		public string IssuedString
		{
			// Only the exact yyyy-MM-dd form, in the invariant culture, is accepted; any other
			// form makes ParseExact throw.
			get => this.Issued?.ToString("yyyy-MM-dd");
			set => this.Issued = value is not null
				? DateTime.ParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
				: null;
		}
	}
}
