/*
 * Runs one file-system shell command (rmdir, cp, mv, ls/dir, rm, passwd, mkdir) against an
 * ISessionClient and reports the outcome as an exit code. OnProcess dispatches on the command
 * name; each command handler reads options and arguments from the CommandLineParser, combines each
 * argument with the session's current directory through _pathFormat.tjl, and calls the client.
 * Handlers report failure by setting the shared _error and _exitCode fields rather than throwing,
 * and OnProcess turns those into an output line and the final state. SplitMask lets rm and ls
 * apply a trailing wildcard segment to a directory enumeration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

internal class FileCommand : TerminalSessionBase
{
	private readonly AuthenticationRequest _request;
	private readonly string _commandName;
	private readonly CommandLineParser _parser;
	private readonly ILogger2 _logger;
	private readonly string _currentDirectory;
	private readonly ISessionClient _client;
	private readonly PathFormat _pathFormat;
	/// <summary>
	/// Set by any handler to stop with a message; OnProcess prints it and forces a nonzero exit
	/// code.
	/// </summary>
	private string _error;
	private int _exitCode;
	/// <summary>
	/// One or two path separator characters taken from the volume info, used for splitting,
	/// trimming and wildcard detection.
	/// </summary>
	private readonly char[] _separators;
	private static readonly char[] WildcardChars = new char[2]
	{
		'*',
		'?'
	};

	private string SplitMask(string path, out string mask)
	{
		int index = path.LastIndexOfAny(_separators);
		if (path.IndexOfAny(WildcardChars, index + 1) > index)
		{
			mask = path.Substring(index + 1);
			path = path.Substring(0, index);
			return path;
		}
		mask = null;
		return path;
	}

	public FileCommand(AuthenticationRequest request, string commandName, CommandLineParser parser) : base(request)
	{
		_request = request;
		_commandName = commandName;
		_parser = parser;
		_logger = request.ybh;
		_currentDirectory = request.ybk;
		_client = request.ybj;
		_pathFormat = _client.GetVolumeInfo();
		// Only two distinct characters are stored, so that a volume whose two separator values are
		// equal does not get a duplicate entry.
		if (_pathFormat.mwg != _pathFormat.mwh)
		{
			_separators = new char[2]
			{
				_pathFormat.mwg,
				_pathFormat.mwh
			};
		}
		else
		{
			_separators = new char[1]
			{
				_pathFormat.mwg
			};
		}
	}

	protected override void OnProcess()
	{
		try
		{
			switch (_commandName)
			{
			case "rmdir":
				RemoveDirectories();
				break;
			case "cp":
				Copy();
				break;
			case "ls":
			case "dir":
				List();
				break;
			case "mv":
				Move();
				break;
			case "rm":
				Remove();
				break;
			case "passwd":
				ChangePassword();
				break;
			case "mkdir":
				MakeDirectories();
				break;
			}
		}
		catch (Exception ex)
		{
			// Trailing spaces, newlines and periods are stripped so the message fits the quoted
			// one-line form, e.g. "Access denied.\n" becomes "Access denied".
			_error = "error in `" + _commandName + "': " + ex.Message.TrimEnd(new char[3]
			{
				' ',
				'\n',
				'.'
			});
			_exitCode = 127;
		}
		// Handlers may set _error without an exit code, as with the "same file" case in Transfer;
		// those end with 127 rather than 0.
		if (_error != null)
		{
			WriteLine("{0}: {1}", _commandName, _error);
			if (_exitCode == 0)
			{
				_exitCode = 127;
			}
		}
		SetState(_exitCode);
	}

	private void ChangePassword()
	{
		_error = "Password changing not supported yet.";
	}

	private void MakeDirectories()
	{
		// Without -p/--parents, every argument is created directly and any client error propagates
		// out of the loop, leaving later arguments unprocessed.
		bool parents = _parser.Options.Contains("p") || _parser.Options.Contains("parents");
		foreach (string argument in _parser.Arguments)
		{
			string path = _pathFormat.tjl(_currentDirectory, argument);
			path = path.TrimEnd(_separators);
			// A path consisting only of separator characters becomes empty after trimming and is
			// skipped.
			if (path.Length == 0)
			{
				continue;
			}
			if (!parents)
			{
				_client.CreateDirectory(path);
				continue;
			}
			// Search starts at index 1, so a leading separator at position 0 is not treated as a
			// prefix. For "/a/b/c" the loop visits "/a" and "/a/b", then the full path is created
			// after the loop.
			int index = 0;
			while ((index = path.IndexOfAny(_separators, index + 1)) != -1)
			{
				string parent = path.Substring(0, index);
				if (_client.GetItemInfo(parent) == null)
				{
					CreateDirectoryIfMissing(parent);
				}
			}
			CreateDirectoryIfMissing(path);
		}
	}

	/// <summary>
	/// Swallows only a FileSystemException2 whose amc equals ResponseCode.ojs; any other failure
	/// rethrows.
	/// </summary>
	private void CreateDirectoryIfMissing(string path)
	{
		try
		{
			_client.CreateDirectory(path);
		}
		catch (FileSystemException2 ex)
		{
			if (ex.amc != ResponseCode.ojs)
			{
				throw;
			}
		}
	}

	private void RemoveDirectories()
	{
		foreach (string argument in _parser.Arguments)
		{
			string path = _pathFormat.tjl(_currentDirectory, argument);
			_client.RemoveFile(path);
		}
	}

	private void Copy()
	{
		Transfer(move: false);
	}

	private void Move()
	{
		Transfer(move: true);
	}

	private void Transfer(bool move)
	{
		// Checked before the target is removed from the argument list, so even with
		// --target-directory two arguments are needed.
		if (_parser.Arguments.Count < 2)
		{
			_error = "missing operand";
			_exitCode = 1;
			return;
		}
		string operation = move ? "move" : "copy";
		// The target comes from --target-directory, else with -t from the first argument, else
		// from the last argument. For "cp a b dir" the target is "dir" and the sources are "a" and
		// "b". Arguments is modified in place.
		string target = _parser.GetOptionValue("target-directory");
		if (_parser.GetOptionValue("t") != null)
		{
			if (target != null)
			{
				_error = "duplicate target";
				_exitCode = 1;
				return;
			}
			target = _parser.Arguments[0];
			_parser.Arguments.RemoveAt(0);
		}
		if (target == null)
		{
			int last = _parser.Arguments.Count - 1;
			target = _parser.Arguments[last];
			_parser.Arguments.RemoveAt(last);
		}
		bool verbose = _parser.GetOptionValue("v") != null || _parser.GetOptionValue("verbose") != null;
		bool force = _parser.GetOptionValue("f") != null || _parser.GetOptionValue("force") != null;
		bool interactive = _parser.GetOptionValue("i") != null || _parser.GetOptionValue("interactive") != null;
		string originalTarget = target;
		target = _pathFormat.tjl(_currentDirectory, target);
		FileEntry2 targetInfo = _client.GetItemInfo(target);
		// With more than one remaining source, the target must already exist as a directory.
		if (_parser.Arguments.Count > 1 && (targetInfo == null || targetInfo.die != Rebex.IO.ItemType.Directory))
		{
			_error = StringFormatter.Format("cannot {0}: Target `{1}' is not a directory", operation, target);
			_exitCode = 1;
			return;
		}
		if (targetInfo != null && targetInfo.die != Rebex.IO.ItemType.Directory && targetInfo.die != Rebex.IO.ItemType.File)
		{
			_error = StringFormatter.Format("cannot {0}: Target `{1}' is {2}", operation, target, targetInfo.die.ToString().ToLower(CultureInfo.InvariantCulture));
			_exitCode = 1;
			return;
		}
		// The first failing source stops the loop; sources already copied or moved stay done.
		foreach (string argument in _parser.Arguments)
		{
			string source = _pathFormat.tjl(_currentDirectory, argument);
			FileEntry2 sourceInfo = _client.GetItemInfo(source);
			if (sourceInfo == null)
			{
				_error = StringFormatter.Format("cannot {0} `{1}': No such file or directory", operation, source);
				_exitCode = 1;
				return;
			}
			string destination = target;
			Rebex.IO.ItemType itemType = sourceInfo.die;
			// A file copied onto an existing directory lands inside it under the source's dif
			// name; otherwise the target path itself is the destination.
			if (itemType == Rebex.IO.ItemType.File)
			{
				if (targetInfo != null && targetInfo.die == Rebex.IO.ItemType.Directory)
				{
					destination = _pathFormat.tjl(target, sourceInfo.dif);
				}
				if (source == destination)
				{
					_error = StringFormatter.Format("`{1}' and `{2}' are the same file", operation, argument, originalTarget);
					return;
				}
			}
			else if (itemType == Rebex.IO.ItemType.Directory)
			{
				// A directory source goes inside an existing directory target; a missing target
				// becomes the new directory name.
				if (targetInfo != null)
				{
					if (targetInfo.die != Rebex.IO.ItemType.Directory)
					{
						_error = StringFormatter.Format("cannot {0} `{1}': Target is a file", operation, source);
						_exitCode = 1;
						return;
					}
					destination = _pathFormat.tjl(target, sourceInfo.dif);
				}
				if (source == destination || source == target)
				{
					_error = StringFormatter.Format("cannot {0} a directory `{1}' into itself `{2}'", operation, argument, originalTarget);
					return;
				}
			}
			else
			{
				_error = StringFormatter.Format("cannot {0} `{1}': Is {2}", operation, source, itemType.ToString().ToLower(CultureInfo.InvariantCulture));
				_exitCode = 1;
				return;
			}
			// A false return leaves _error set and _exitCode at 0, which OnProcess turns into 127.
			if (!PrepareDestination(operation, source, destination, verbose, force, interactive))
			{
				return;
			}
			if (move)
			{
				_client.MoveItem(source, destination);
			}
			else
			{
				_client.CopyItem(source, destination);
			}
			if (verbose)
			{
				WriteLine(StringFormatter.Format("`{1}' -> `{2}'", operation, source, destination), Array.Empty<object>());
			}
		}
	}

	private bool PrepareDestination(string operation, string source, string destination, bool verbose, bool force, bool interactive)
	{
		// An existing destination is replaced only when force is given without interactive; it is
		// then removed recursively before the transfer.
		FileEntry2 existing = _client.GetItemInfo(destination);
		if (existing == null)
		{
			return true;
		}
		if (!interactive && force)
		{
			return RemoveItem(destination, existing, verbose, true, true);
		}
		_error = StringFormatter.Format("cannot {0} `{1}': Target `{2}' already exists", operation, source, destination);
		return false;
	}

	private void Remove()
	{
		bool verbose = _parser.GetOptionValue("v") != null || _parser.GetOptionValue("verbose") != null;
		bool force = _parser.GetOptionValue("f") != null || _parser.GetOptionValue("force") != null;
		bool recursive = _parser.GetOptionValue("r") != null || _parser.GetOptionValue("R") != null || _parser.GetOptionValue("recursive") != null;
		if (_parser.Arguments.Count == 0)
		{
			_error = "missing operand";
			_exitCode = 1;
			return;
		}
		// Processing stops at the first argument that fails, with exit code 1 and the message set
		// by RemoveItem.
		foreach (string argument in _parser.Arguments)
		{
			string path = _pathFormat.tjl(_currentDirectory, argument);
			if (!RemoveItem(path, null, verbose, force, recursive))
			{
				_exitCode = 1;
				return;
			}
		}
	}

	/// <summary>
	/// Removes one item, or with a wildcard mask, every matching entry. entry may be passed in from
	/// an enumeration to avoid another GetItemInfo lookup.
	/// </summary>
	private bool RemoveItem(string path, FileEntry2 entry, bool verbose, bool force, bool recursive)
	{
		string mask;
		path = SplitMask(path, out mask);
		if (mask != null)
		{
			FileEntry2 skippedDirectory = null;
			IStateReader reader = _client.EnumerateEntries(path, mask);
			try
			{
				FileEntry2 item;
				while ((item = reader.GetNextItem()) != null)
				{
					string name = item.dif;
					if (name == "." || name == "..")
					{
						continue;
					}
					// Without recursion, only the first directory met is remembered, so that it is
					// reported after the enumeration finishes.
					if (!recursive && item.die == Rebex.IO.ItemType.Directory)
					{
						if (skippedDirectory == null)
						{
							skippedDirectory = item;
						}
					}
					else
					{
						string childPath = _pathFormat.tjl(path, name);
						if (!RemoveItem(childPath, item, verbose, force, recursive))
						{
							return false;
						}
					}
				}
			}
			finally
			{
				// The reader is released even when a nested removal fails and returns early.
				reader.ReleaseResources(true);
			}
			// Otherwise the remembered directory is looked at again below; because recursive is
			// false, that path reaches the "Is a directory" error and returns false.
			if (recursive || skippedDirectory == null)
			{
				return true;
			}
			path = _pathFormat.tjl(path, "../" + skippedDirectory.dif);
			entry = skippedDirectory;
		}
		if (entry == null)
		{
			entry = _client.GetItemInfo(path);
		}
		if (entry == null)
		{
			_error = "cannot remove `" + path + "': No such file or directory";
			return false;
		}
		// Reparse points and read-only entries are refused before the type is checked, for both
		// files and directories.
		if ((entry.Flags & PermissionFlags2.pdo) != 0)
		{
			_error = "cannot remove `" + path + "': Is a reparse point";
			return false;
		}
		if ((entry.Flags & PermissionFlags2.ReadOnly2) != 0)
		{
			_error = "cannot remove `" + path + "': Is read-only";
			return false;
		}
		Rebex.IO.ItemType itemType = entry.die;
		if (itemType == Rebex.IO.ItemType.File)
		{
			_client.RemoveDirectory(path);
			if (verbose)
			{
				WriteLine("removed `" + path + "'", Array.Empty<object>());
			}
			return true;
		}
		if (itemType == Rebex.IO.ItemType.Directory)
		{
			if (!recursive)
			{
				_error = "cannot remove `" + path + "': Is a directory";
				return false;
			}
			// The contents are removed through a "*" mask under the directory first, and the
			// directory itself is removed only after they all succeed.
			string pattern = _pathFormat.tjl(path, "");
			pattern = pattern + _pathFormat.mwg.ToString() + "*";
			if (!RemoveItem(pattern, null, verbose, force, recursive))
			{
				return false;
			}
			_client.RemoveFile(path);
			if (verbose)
			{
				WriteLine("removed `" + path + "'", Array.Empty<object>());
			}
			return true;
		}
		_error = "cannot remove `" + path + "': Is " + entry.die.ToString().ToLower(CultureInfo.InvariantCulture);
		return false;
	}

	private void List()
	{
		string client;
		_request.ybl.TryGetValue("SSH_CLIENT", out client);
		// WinSCP detection reads the SSH_CLIENT value from the request's ybl map and is passed on
		// to the listing formatter.
		bool isWinScp = client != null && client.StartsWith("WinSCP");
		int format = 0;
		// --full-time (format 2) takes precedence over -l (format 1); without either, format 0 is
		// used.
		if (_parser.GetOptionValue("full-time") != null)
		{
			format = 2;
		}
		else if (_parser.GetOptionValue("l") != null)
		{
			format = 1;
		}
		IEnumerable<string> targets;
		if (_parser.Arguments.Count == 0)
		{
			targets = new string[1]
			{
				_currentDirectory
			};
		}
		else
		{
			targets = _parser.Arguments;
		}
		// Captured once so that every entry in this command is formatted against the same time.
		DateTime now = DateTime.Now;
		StringBuilder builder = new StringBuilder();
		foreach (string argument in targets)
		{
			string path = _pathFormat.tjl(_currentDirectory, argument);
			string mask;
			path = SplitMask(path, out mask);
			if (mask == null)
			{
				FileEntry2 info = _client.GetItemInfo(path);
				if (info == null)
				{
					// Paths that do not exist are skipped without output or error.
					continue;
				}
				if (info.die != Rebex.IO.ItemType.Directory)
				{
					builder.Length = 0;
					ListingFormatter.AppendEntry(builder, info, now, isWinScp, _logger.vdn, format);
					builder.Append('\n');
					Write(builder.ToString(), Array.Empty<object>());
					continue;
				}
				// An unmasked directory is listed as its whole contents.
				mask = "*";
			}
			IStateReader reader = _client.EnumerateEntries(path, mask);
			try
			{
				FileEntry2 entry;
				while ((entry = reader.GetNextItem()) != null)
				{
					// "." and ".." are hidden only in format 0; the long formats list them.
					if (format == 0)
					{
						string name = entry.dif;
						if (name == ".")
						{
							continue;
						}
						if (name == "..")
						{
							continue;
						}
					}
					// The builder is reused and cleared for each line, and each entry is written
					// as soon as it is formatted.
					builder.Length = 0;
					ListingFormatter.AppendEntry(builder, entry, now, isWinScp, _logger.vdn, format);
					builder.Append('\n');
					Write(builder.ToString(), Array.Empty<object>());
				}
			}
			finally
			{
				reader.ReleaseResources(true);
			}
		}
	}
}
