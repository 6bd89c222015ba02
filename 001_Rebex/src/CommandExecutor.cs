using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Rebex.IO;

/// <summary>
/// Performs basic file operation commands.
/// </summary>
class CommandExecutor : CommandBase
{
	private static readonly char[] WildcardChars = new[] { '*', '?' };

	private readonly IAuthRequest request;
	private readonly string commandName, currentDirectory;
	private readonly IFileSystem fileSystem;
	private readonly IItemEnumerator2 pathHelper;
	private readonly IExtensionFilter arguments;
	private readonly ILogger2 serverInfo;
	private readonly char[] separators;
	private string errorMessage;
	private int exitCode;

	/// <summary>
	/// Separates wildcards from given path.
	/// </summary>
	private string SplitWildcard(string path, out string pattern)
	{
		// find last directory separator
		int pos = path.LastIndexOfAny(separators);

		// if there is none, pattern is empty
		if (pos < 0) { pattern = null; return path; }

		// if there are wildcard characters after it, move it to separate pattern
		if (path.IndexOfAny(WildcardChars, pos + 1) > pos)
		{
			pattern = path.Substring(pos + 1);
			path = path.Substring(0, pos);
		}
		else pattern = null;

		// done
		return path;
	}

	/// <summary>
	/// Initializes a new <see cref="CommandExecutor"/> instance.
	/// </summary>
	public CommandExecutor(IAuthRequest request, string commandName, IExtensionFilter arguments) : base(request)
	{
		this.request = request;
		this.commandName = commandName;
		this.fileSystem = request.FileSystem;
		this.pathHelper = this.fileSystem.GetPathSettings();
		this.arguments = arguments;

		// separators recognized in specified path
		this.separators = (
			(pathHelper.DirectorySeparator == pathHelper.AltDirectorySeparator) ?
				new char[] { pathHelper.DirectorySeparator } :
				new char[] { pathHelper.DirectorySeparator, pathHelper.AltDirectorySeparator }
		);

		// current directory and server info
		this.currentDirectory = request.CurrentDirectory;
		this.serverInfo = request.Logger;
	}

	/// <summary>
	/// Implements command's behavior.
	/// </summary>
	protected override void Execute()
	{
		try
		{
			// execute given command
			switch (commandName)
			{
				case "ls": RunList(); break;
				case "rm": RunRm(); break;
				case "mv": RunMv(); break;
				case "cp": RunCp(); break;
				case "mkdir": RunMkdir(); break;
				case "rmdir": RunRmdir(); break;
				case "dir": RunList(); break;
				case "passwd": RunPasswd(); break;
			}
		}
		catch (Exception ex)
		{
			// store error message for later
			this.errorMessage = "error in `" + commandName + "': " + ex.Message
				.TrimEnd('\x20', '\x0A', '.');
			// 127 marks an unexpected exception, while expected failures set 1 themselves.
			this.exitCode = 127;
		}

		// something gone wrong?
		if (this.errorMessage != null)
		{
			// log error
			WriteLine(
				"{0}: {1}",
				this.commandName, this.errorMessage
			);

			// fix exit code, if not already set
			if (this.exitCode == 0) this.exitCode = 127;
		}

		// suggest given exit code to the framework
		this.SetExitCode(this.exitCode);
	}

	/// <summary>
	/// Runs 'passwd' command.
	/// </summary>
	private void RunPasswd()
	{
		this.errorMessage = "Password changing not supported yet.";
		return;
	}

	/// <summary>
	/// Runs 'mkdir' command.
	/// </summary>
	private void RunMkdir()
	{
		string path;

		/*
		 * sftp's original mkdir command fails if directory already exist.
		 * But Unix mkdir don't, so we enable this behavior when -p option is
		 * given.
		 */
		bool parents = (
			(this.arguments.Options.Contains("p")) ||
			(this.arguments.Options.Contains("parents"))
		);

		// for every path specified as an argument
		foreach (string argument in this.arguments.Arguments)
		{
			// get normalized path
			path = this.pathHelper.Combine(this.currentDirectory, argument);

			// remove trailing directory separators, if any
			path = path.TrimEnd(separators);

			// nothing left? skip it
			if (path.Length == 0) continue;

			// given directory creation is not requested?
			if (!parents)
			{
				// just create directory
				this.fileSystem.CreateDirectory(path);
			}
			else
			{
				/*
				 * Create every missing parent directory component by component,
				 * then the requested directory itself.
				 */

				// go through positions of nested directories
				int position = 0;
				string parent;
				while (true)
				{
					// find next directory separator
					position = path.IndexOfAny(separators, position + 1);

					// no more separators? create the whole path and finish
					if (position == -1)
					{
						EnsureDirectory(path);
						break;
					}

					// create inner directory if it doesn't exist yet
					parent = path.Substring(0, position);
					// Existing parents are skipped without trying to create them; EnsureDirectory
					// also tolerates the one error code it filters, so directories that already
					// exist never fail the -p form.
					if (this.fileSystem.GetItemInfo(parent) == null)
						EnsureDirectory(parent);
				}
			}
		}
	}

	private void EnsureDirectory(string path)
	{
		try
		{
			// create directory
			this.fileSystem.CreateDirectory(path);
		}
		catch (FileSystemException2 ex)
		{
			// Only the error code it filters is swallowed; every other file system error still
			// propagates to Execute.
			if (ex.ErrorCode != FileSystemErrorCode.AlreadyExists) throw;
		}
	}

	/// <summary>
	/// Runs 'rmdir' command.
	/// </summary>
	private void RunRmdir()
	{
		foreach (string argument in arguments.Arguments)
		{
			// remove given directory
			this.fileSystem.DeleteDirectory(this.pathHelper.Combine(this.currentDirectory, argument));
		}
	}

	/// <summary>
	/// Runs 'cp' command.
	/// </summary>
	private void RunCp()
	{RunCopyOrMove(false);}

	/// <summary>
	/// Runs 'mv' command.
	/// </summary>
	private void RunMv()
	{RunCopyOrMove(true);}

	/// <summary>
	/// Runs 'cp' or 'mv' command.
	/// </summary>
	private void RunCopyOrMove(bool move)
	{
		string originalTarget;
		ItemInfo targetInfo;
		string sourcePath;

		// check argument count
		if (this.arguments.Arguments.Count < 2)
		{
			this.errorMessage = "missing operand";
			this.exitCode = 1;
			return;
		}

		// get requested operation name
		string operation = (move ? "move" : "copy");

		// destination directory specified by a switch?
		string target = arguments.GetOptionValue("target-directory");
		if (arguments.GetOptionValue("t") != null)
		{
			// check argument count
			if (target != null)
			{
				this.errorMessage = "duplicate target";
				this.exitCode = 1;
				return;
			}

			// get destination directory from first path
			target = arguments.Arguments[0];
			// With -t the first path is the target and is removed from the argument list, so every
			// remaining path is a source.
			arguments.Arguments.RemoveAt(0);
		}

		// destination wasn't specified explicitly? use last path then
		if (target == null)
		{
			// Without -t the last path is the target; the earlier check guarantees at least two
			// paths, so at least one source remains.
			int last = (arguments.Arguments.Count - 1);
			target = arguments.Arguments[last];
			arguments.Arguments.RemoveAt(last);
		}

		// get basic options
		bool verbose = (arguments.GetOptionValue("v") != null || arguments.GetOptionValue("verbose") != null);
		bool force = (arguments.GetOptionValue("f") != null || arguments.GetOptionValue("force") != null);
		bool interactive = (arguments.GetOptionValue("i") != null || arguments.GetOptionValue("interactive") != null);

		// remember target as specified
		originalTarget = target;

		// combine it with working directory
		target = this.pathHelper.Combine(this.currentDirectory, target);

		// query it
		targetInfo = fileSystem.GetItemInfo(target);

		// multiple sources require an existing target directory
		if (this.arguments.Arguments.Count > 1)
		{
			// With several sources each one is placed inside the target, so the target must
			// already exist as a directory.
			if (targetInfo == null || targetInfo.Type != ItemType.Directory)
			{
				this.errorMessage = StringFormatter.Format(
					"cannot {0}: Target `{1}' is not a directory",
					operation, target
				);
				exitCode = 1;
				return;
			}
		}

		// target of unsupported type?
		if (targetInfo != null && targetInfo.Type != ItemType.Directory && targetInfo.Type != ItemType.File)
		{
			this.errorMessage = StringFormatter.Format(
				"cannot {0}: Target `{1}' is {2}",
				operation, target,
				targetInfo.Type.ToString().ToLower(CultureInfo.InvariantCulture)
			);
			exitCode = 1;
			return;
		}

		// process each specified path
		foreach (string source in this.arguments.Arguments)
		{
			// combine it with directory
			sourcePath = pathHelper.Combine(currentDirectory, source);

			// query it
			ItemInfo sourceInfo = fileSystem.GetItemInfo(sourcePath);

			// remote path doesn't exist?
			if (sourceInfo == null)
			{
				this.errorMessage = StringFormatter.Format(
					"cannot {0} `{1}': No such file or directory",
					operation, sourcePath
				);
				exitCode = 1;
				return;
			}

			// get resulting target name
			string destination = target;
			switch (sourceInfo.Type)
			{
				// copy/move file?
				case ItemType.File:

					/*
					 * target is a directory? added an additional file name. Example:
					 * cp a/b.txt c -> when c is a directory, command effectively
					 * copies a/b.txt to c/b.txt, because cp wants to behave lik Unix.
					 */
					if ((targetInfo != null) && (targetInfo.Type == ItemType.Directory))
					{
						// add current file name to directory
						destination = pathHelper.Combine(target, sourceInfo.Name);
					}

					// can't copy file to itself
					if (sourcePath == destination)
					{
						this.errorMessage = StringFormatter.Format(
							"`{1}' and `{2}' are the same file",
							operation, source, originalTarget
						);
						return;
					}
					break;

				// copy/move directory?
				case ItemType.Directory:

					// target file exist?
					if (targetInfo != null)
					{
						if (targetInfo.Type != ItemType.Directory)
						{
							this.errorMessage = StringFormatter.Format(
								"cannot {0} `{1}': Target is a file", operation,
								sourcePath
							);
							exitCode = 1;
							return;
						}

						// add current file name to directory
						destination = pathHelper.Combine(target, sourceInfo.Name);
					}

					// can't copy directory to itself
					if (sourcePath == destination || sourcePath == target)
					{
						this.errorMessage = StringFormatter.Format(
							"cannot {0} a directory `{1}' " +
							"into itself `{2}'",
							operation, source, originalTarget
						);
						return;
					}
					break;

				// file type not supported or recognized
				default:
					this.errorMessage = StringFormatter.Format(
						"cannot {0} `{1}': Is {2}",
						operation, sourcePath,
						sourceInfo.Type.ToString().ToLower(CultureInfo.InvariantCulture)
					);
					exitCode = 1;
					return;
			}

			// check and prepare the destination
			if (PrepareTarget(operation, sourcePath, destination, verbose, force, interactive) == false)
				return;

			// choose between copy and move operation
			if (move) fileSystem.MoveDirectory(sourcePath, destination);
			else fileSystem.CopyFile(sourcePath, destination);

			// output progressive information
			if (verbose) this.WriteLine(StringFormatter.Format("`{1}' -> `{2}'", operation, sourcePath, destination));
		}
	}

	private bool PrepareTarget(string operation, string source, string target,
						bool verbose, bool force, bool interactive)
	{
		// remote destination path exist?
		ItemInfo targetInfo = this.fileSystem.GetItemInfo(target);
		if (targetInfo == null) return true;

		/*
		 * cp / mv reports error when destination file exist and -f
		 * (forced overwrite) switch is not given or -i is given.
		 */
		if (interactive || !force)
		{
			this.errorMessage = StringFormatter.Format(
				"cannot {0} `{1}': Target `{2}' already exists", operation,
				source, target
			);
			return false;
		}

		// remove target file/dir
		return Remove(target, targetInfo, verbose, true, true);
	}

	/// <summary>
	/// Runs 'rm' command.
	/// </summary>
	private void RunRm()
	{
		string path;

		// get basic options
		bool verbose = (arguments.GetOptionValue("v") != null || arguments.GetOptionValue("verbose") != null);
		bool force = (arguments.GetOptionValue("f") != null || arguments.GetOptionValue("force") != null);
		bool recursive = (
			arguments.GetOptionValue("r") != null ||
			arguments.GetOptionValue("R") != null ||
			arguments.GetOptionValue("recursive") != null
		);

		// path(s) must be specified
		if (arguments.Arguments.Count == 0)
		{
			this.errorMessage = "missing operand";
			this.exitCode = 1;
			return;
		}

		// destroy all specified paths
		foreach (string argument in arguments.Arguments)
		{
			// combine it with working directory
			path = this.pathHelper.Combine(this.currentDirectory, argument);

			// destroy that path
			if (Remove(path, null, verbose, force, recursive) == false)
			{
				this.exitCode = 1;
				return;
			}
		}
	}

	/// <summary>
	/// Removes given file or directory. If 'tree' is <c>true</c>, removes it
	/// recursively.
	/// </summary>
	private bool Remove(string path, ItemInfo info,
						bool verbose, bool force, bool tree)
	{
		string pattern;
		path = SplitWildcard(path, out pattern);

		// wildcard given? process all matching entries
		if (pattern != null)
		{
			// get all them paths
			ItemInfo firstDirectory = null;
			EntryEnumerator entries = fileSystem.EnumerateItems(path, pattern);

			// go through single files/directories
			try
			{
				while (true)
				{
					// query enum if any left
					ItemInfo entry = entries.NextItem();
					if (entry == null) break;

					// skip dummy entries
					switch (entry.Name)
					{
						case ".":
						case "..":
							continue;
					}

					// directories found without recursive switch?
					if (!tree && entry.Type == ItemType.Directory)
					{
						// remember first directory entry found
						if (firstDirectory == null) firstDirectory = entry;
					}
					else
					{
						// combine entry path
						string entryPath = pathHelper.Combine(path, entry.Name);

						// remove it
						if (Remove(entryPath, entry, verbose, force, tree) == false)
							return false;
					}
				}
			}
			finally
			{
				// The enumerator is always closed, even when a nested removal fails and returns
				// early from inside the loop.
				entries.Close(true);
			}

			// recursive removal or no directories found? done
			if (tree || firstDirectory == null) return true;
			else
			{
				// report the directory
				path = pathHelper.Combine(path, "../" + firstDirectory.Name);
				info = firstDirectory;
			}
		}

		// query object info if not specified
		if (info == null) info = fileSystem.GetItemInfo(path);

		// remote path not found?
		if (info == null)
		{
			errorMessage = "cannot remove `" + path + "': No such file or directory";
			return false;
		}

		// can't remove reparse point
		if ((info.Flags & ItemFlags.ReparsePoint) != 0)
		{
			errorMessage = "cannot remove `" + path + "': Is a reparse point";
			return false;
		}

		// can't remove read-only item
		if ((info.Flags & ItemFlags.ReadOnly) != 0)
		{
			errorMessage = "cannot remove `" + path + "': Is read-only";
			return false;
		}

		// do an extra jobs if necessary
		switch (info.Type)
		{
			// regular files
			case ItemType.File:

				// remove file
				fileSystem.DeleteFile(path);

				// output progressive information, if requested
				if (verbose) this.WriteLine("removed `" + path + "'");
				break;

			// directories
			case ItemType.Directory:

				// not allowed to remove directories?
				if ((!tree) == true)
				{
					this.errorMessage = "cannot remove `" + path + "': Is a directory";
					return false;
				}

				// append trailing slash then
				string contentPattern = (pathHelper.Combine(path, "") + pathHelper.DirectorySeparator + "*");

				// remove all the directory content
				if (Remove(contentPattern, null, verbose, force, tree) == false)
					return false;

				// remove directory itself
				fileSystem.DeleteDirectory(path);

				// output progressive information, if requested
				if (verbose) this.WriteLine("removed `" + path + "'");
				break;

			// file type not supported or recognized
			default:
				this.errorMessage = "cannot remove `" + path + "': Is " +
					info.Type.ToString().ToLower(CultureInfo.InvariantCulture);
				return false;
		}

		// done
		return true;
	}

	/// <summary>
	/// Runs 'ls'/'dir' commands.
	/// </summary>
	private void RunList()
	{
		string path, pattern;

		// get basic options
		bool winScpClient = false;

		// detect WinSCP client by its SSH_CLIENT value
		string sshClient;
		// WinSCP clients may get a different entry format from AppendListEntry.
		if (request.Environment.TryGetValue("SSH_CLIENT", out sshClient) && sshClient.StartsWith("WinSCP")) winScpClient = true;

		// list full yyyy-mm-dd HH:MM:GG date, or use default one
		int format = 0;
		// --full-time wins over -l when both are given.
		if (arguments.GetOptionValue("full-time") != null) format = 2;
		else if (arguments.GetOptionValue("l") != null) format = 1;

		// specific path(s) specified?
		// enumerate all paths
		System.Collections.Generic.IEnumerable<string> paths;
		if (arguments.Arguments.Count != 0) paths = arguments.Arguments;
		else
		{
			// enum content of working directory
			paths = new[] { this.currentDirectory };
		}

		// get current date for further checks
		DateTime now = DateTime.Now;

		// string buffer to store all entries
		StringBuilder buffer = new StringBuilder();

		// go through all specified paths
		foreach (string argument in paths)
		{
			// combine it with working directory
			path = pathHelper.Combine(this.currentDirectory, argument);

			// separate wildcards from the path
			path = SplitWildcard(path, out pattern);

			// no wildcard given? check the path itself
			if (pattern == null)
			{
				// get remote info about this path
				ItemInfo info = fileSystem.GetItemInfo(path);

				// non-existant path specified? skip it
				if (info == null)
				{
					// A nonexistent path produces no output and no error, and listing continues
					// with the next path.
					continue;
				}

				// single file requested?
				if (info.Type != ItemType.Directory)
				{
					// reset buffer
					buffer.Length = 0;

					// add single directory info
					PathFormatter.AppendListEntry(
						buffer, info,
						now, winScpClient, serverInfo.Name2, format
					);

					// add line end
					buffer.Append('\n');

					// output it
					this.Write(buffer.ToString());
					continue;
				}

				// default wildcard is required
				pattern = "*";
			}

			// scan directory entrances
			EntryEnumerator entries = fileSystem.EnumerateItems(path, pattern);

			// go through single tokens
			try
			{
				while (true)
				{
					// query enum if any left
					ItemInfo entry = entries.NextItem();
					if (entry == null) break;

					// skip . and .. when long format is not requested
					if (format == 0)
					{
						// skip dummy entries
						switch (entry.Name)
						{
							case ".":
							case "..":
								continue;
						}
					}

					// reset buffer
					buffer.Length = 0;

					// add single directory info
					PathFormatter.AppendListEntry(
						buffer, entry,
						now, winScpClient, serverInfo.Name2, format
					);

					// add line end
					buffer.Append('\n');

					// output it
					this.Write(buffer.ToString());
				}
			}
			finally
			{
				entries.Close(true);
			}
		}
	}
}
