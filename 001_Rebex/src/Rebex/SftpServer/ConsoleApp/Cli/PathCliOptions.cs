/*
 * Defines the options for the path command and its delete and list subcommands, each naming its
 * own man page file.
 */
using System;
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Config;
using RuntimeConfig = Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("path")]
	public class PathCliOptions : VerbOptionsBase
	{
		public const string VerbPathName = "path";

		[Option('u', "username", Required = true)]
		public string Username { get; set; }

		[Option('v', "virt", Required = true)]
		public string VirtualPath { get; set; }

		[Option('p', "phys")]
		public string PhysicalPath { get; set; }

		[Option("fset")]
		public string SetFileAccessString { get; set; }

		/// <summary>
		/// Recomputed on every read from the raw SetFileAccessString by
		/// RuntimeConfig.PathMapping.ToFileAccessRights; only the string is bound to the option.
		/// </summary>
		public FileAccessRights? SetFileAccess => RuntimeConfig.PathMapping.ToFileAccessRights(SetFileAccessString);

		[Option('f', "force")]
		public bool Force { get; set; }

		public override string ManPageFileName => "pritemex-path";
	}

	[Verb("path")]
	[Verb("delete", Index = 1)]
	public class PathDeleteCliOptions : VerbOptionsBase
	{
		[Option('u', "username", Required = true)]
		public string Username { get; set; }

		/// <summary>
		/// The long name here is virtualPath, while PathCliOptions binds the same short flag v to
		/// virt.
		/// </summary>
		[Option('v', "virtualPath", Required = true)]
		public string VirtualPath { get; set; }

		public override string ManPageFileName => "pritemex-path-delete";
	}

	[Verb("path")]
	[Verb("list", Index = 1)]
	public class PathListCliOptions : VerbOptionsBase
	{
		/// <summary>
		/// Username is optional here, unlike in the other two path option classes, where it is
		/// required.
		/// </summary>
		[Option('u', "username")]
		public string Username { get; set; }

		public override string ManPageFileName => "pritemex-path-list";
	}
}
