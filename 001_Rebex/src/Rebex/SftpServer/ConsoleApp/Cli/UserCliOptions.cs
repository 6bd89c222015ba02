/*
 * Defines the options for the user command's add, delete, list, unlock and update subcommands. Add
 * and update share the password, authentication-mode and web admin options. Add, delete, unlock
 * and update take the username from a variable verb at index 2 rather than from a named option.
 * Add converts its fset access string into FileAccessRights only when that property is read.
 */
using System.Collections.Generic;
using Rebex.CmdParse;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Config;
using RuntimeConfig = Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("user")]
	[Verb("add", Index = 1)]
	public class UserAddCliOptions : VerbOptionsBase
	{
		[Option("password")]
		public string Password { get; set; }

		[Option("passwordAuth")]
		public AuthenticationMode? PasswordAuth { get; set; }

		[Option("keyAuth")]
		public AuthenticationMode? KeyAuth { get; set; }

		[Option("keys")]
		public IEnumerable<string> Keys { get; set; }

		[Option("readonly", Required = false)]
		public bool ReadOnly { get; set; }

		[Option("rootdir", Required = false)]
		public string RootDirectory { get; set; }

		[Option("fset")]
		public string SetFileAccessString { get; set; }

		/// <summary>
		/// Recomputed from SetFileAccessString on every read through
		/// RuntimeConfig.PathMapping.ToFileAccessRights, as in PathCliOptions.
		/// </summary>
		public FileAccessRights? SetFileAccess => RuntimeConfig.PathMapping.ToFileAccessRights(SetFileAccessString);

		[Option("webadmin", Required = false)]
		public bool WebAdmin { get; set; }

		[VariableVerb("Username", Index = 2)]
		public string Username { get; set; }

		public override string ManPageFileName => "pritemex-user-add";
	}

	[Verb("user")]
	[Verb("delete", Index = 1)]
	public class UserDeleteCliOptions : VerbOptionsBase
	{
		[VariableVerb("Username", Index = 2)]
		public string Username { get; set; }

		public override string ManPageFileName => "pritemex-user-delete";
	}

	[Verb("user")]
	[Verb("list", Index = 1)]
	public class UserListCliOptions : VerbOptionsBase
	{
		/// <summary>
		/// Overrides the base Verbose property to attach the v/verbose option to it for this
		/// subcommand.
		/// </summary>
		[Option('v', "verbose")]
		public override bool Verbose { get; set; }

		public override string ManPageFileName => "pritemex-user-list";
	}

	[Verb("user")]
	[Verb("unlock", Index = 1)]
	public class UserUnlockCliOptions : VerbOptionsBase
	{
		[VariableVerb("Username", Index = 2)]
		public string Username { get; set; }

		/// <summary>
		/// This subcommand points to the same man page name as user delete.
		/// </summary>
		public override string ManPageFileName => "pritemex-user-delete";
	}

	[Verb("user")]
	[Verb("update", Index = 1)]
	public class UserUpdateCliOptions : VerbOptionsBase
	{
		[Option("addkeys")]
		public IEnumerable<string> AddKeys { get; set; }

		[Option("setkeys")]
		public IEnumerable<string> SetKeys { get; set; }

		[Option("removekeys")]
		public IEnumerable<string> RemoveKeys { get; set; }

		[Option("passwordAuth")]
		public AuthenticationMode? PasswordAuth { get; set; }

		[Option("keyAuth")]
		public AuthenticationMode? KeyAuth { get; set; }

		/// <summary>
		/// PromptForPassword, Password and RemovePassword are independent options, and WebAdmin and
		/// NoAdmin likewise, so a caller may set more than one of them; this class does not check
		/// them against each other.
		/// </summary>
		[Option('p', "pwd")]
		public bool PromptForPassword { get; set; }

		[Option("password")]
		public string Password { get; set; }

		[Option("removepwd")]
		public bool RemovePassword { get; set; }

		[Option("webadmin", Required = false)]
		public bool WebAdmin { get; set; }

		[Option("noadmin", Required = false)]
		public bool NoAdmin { get; set; }

		[VariableVerb("Username", Index = 2)]
		public string Username { get; set; }

		public override string ManPageFileName => "pritemex-user-update";
	}
}
