using System;
using System.Collections.Generic;
using System.IO;
using Rebex;
using Rebex.IO;
using Rebex.IO.Compression;

/// <summary>
/// The multi-file transfer engine: it takes the sources of a transfer (Folders: a base path and
/// the patterns their items must match), finds their items, on the local drive when uploading and in
/// the store (the derived class) otherwise, and then uploads, downloads or deletes them one by one,
/// deciding by the action on existing files what to do with an item whose target exists. The
/// derived class holds the store: it lists a store directory (ExtractItems, which hands each item
/// to AddItem), finds, creates, writes, reads and removes its items, and reports problems and
/// progress.
/// </summary>
internal abstract class TransferHandlerBase
{
	private ActionOnExistingFiles actionOnExistingFiles;
	private List<PathSpec> pendingDirectories;

	protected TransferState State { get; set; }

	/// <summary>
	/// The items the last transfer found, a directory before what lies beneath it.
	/// </summary>
	protected List<PathSpec> ScannedItems { get; private set; }

	protected abstract ChecksumAlgorithm ChecksumAlgorithm { get; }

	protected abstract bool SupportsSymlinks { get; }

	protected abstract bool UsesItemNames { get; }

	protected abstract bool SupportsAppend { get; }

	/// <summary>
	/// The local path of the store itself, which is never uploaded into it.
	/// </summary>
	protected abstract string ArchiveName { get; }

	protected abstract char PrimarySeparator { get; }

	protected abstract char AlternateSeparator { get; }

	protected abstract char[] PathSeparators { get; }

	protected abstract object UserState { get; }

	protected abstract bool SupportsOverwrite { get; }

	protected abstract bool IsReadOnly { get; }

	protected abstract bool IsTransactional { get; }

	protected abstract string GetSelfAddMessage(string path);

	/// <summary>
	/// The store's normalized form of a path.
	/// </summary>
	protected abstract string GetFileName(string path);

	/// <summary>
	/// Called before each item; throws when the transfer is to stop.
	/// </summary>
	protected abstract void Refresh();

	/// <summary>
	/// The error to throw in place of one that ends the transfer, or null to keep it.
	/// </summary>
	protected abstract Exception TranslateException(Exception error);

	protected abstract bool ChecksumMatches(FileItem local, FileItem remote);

	protected abstract FileItem ResolveLinkTarget(string path, bool follow, FileItem link);

	/// <summary>
	/// The store's item at the path, or null.
	/// </summary>
	protected abstract FileItem FindItem(string path, FileItem source);

	/// <summary>
	/// Lists the store directory of the spec, handing each item of the source to AddItem; returns
	/// the number of items in the directory.
	/// </summary>
	protected abstract int ExtractItems(PathSpec spec, bool skipScan);

	protected abstract bool CanCreateDirectories();

	protected abstract Exception CreateError(string message);

	protected abstract Exception CreateNotFoundError(string message);

	protected abstract Exception CreateTransferError(string message, Exception innerException, TransferProblemType problemType);

	/// <summary>
	/// Creates the store directory at the path.
	/// </summary>
	protected abstract void CreateDirectory(string path);

	/// <summary>
	/// Writes the local source into the store at the target path, replacing the target item.
	/// </summary>
	protected abstract long CompressItem(FileItem source, FileItem target, string sourcePath, string targetPath, bool replace);

	protected abstract long CompressItem(FileItem source, FileItem target, string sourcePath, string targetPath, long offset, long length);

	/// <summary>
	/// Reads the store's source item into the local file at the target path.
	/// </summary>
	protected abstract long ExtractItem(FileItem source, FileItem target, string sourcePath, string targetPath, bool replace);

	protected abstract long ExtractItem(FileItem source, FileItem target, string sourcePath, string targetPath, long offset, long length);

	/// <summary>
	/// Removes the store's source item once it is done with (deleted or moved out).
	/// </summary>
	protected abstract void CompleteExtraction(FileItem source, string targetPath);

	/// <summary>
	/// Lets the problem's handler choose the reaction (and a new name).
	/// </summary>
	protected abstract void ReportProblem(ProblemContext problem, FileItem source, FileItem target);

	protected abstract void ApplyMetadata(object value);

	protected abstract void ApplyAttributes(object value);

	protected abstract void ApplyTimestamps(object value);

	/// <summary>
	/// Counts the files done.
	/// </summary>
	protected virtual void ReportProgress(TransferProgress step)
	{
		if (step == TransferProgress.FileProcessed)
			State.ProcessedFiles++;
	}

	protected char[] TrimChars
	{
		get { return PathSeparators; }
	}

	/// <summary>
	/// Items the store cannot read are sorted out when downloading.
	/// </summary>
	protected bool CheckUnsupportedItems
	{
		get { return State.Action == TransferAction.Downloading; }
	}

	/// <summary>
	/// Whether paths compare case-sensitively: they do not.
	/// </summary>
	protected bool PathComparison
	{
		get { return false; }
	}

	protected bool UseCustomSeparators
	{
		get { return false; }
	}

	protected char[] DefaultSeparators
	{
		get { return new char[] { PrimarySeparator, AlternateSeparator }; }
	}

	protected PathSpec GetCurrentItem()
	{
		return State.CurrentItem;
	}

	/// <summary>
	/// Whether the item is checked against the patterns of its source: every item is.
	/// </summary>
	protected bool IsMasked(FileSystemItem item, bool storeItem)
	{
		return true;
	}

	protected string GetItemPath(string directory, string name, bool source)
	{
		if (string.IsNullOrEmpty(directory))
			return name;
		string trimmed = directory.TrimEnd(PathSeparators);
		return trimmed + PrimarySeparator + name;
	}

	/// <summary>
	/// Takes an item that ExtractItems found in the spec's directory: it joins the found items when
	/// its source takes it, and is listed in turn when items of the source may lie beneath it.
	/// </summary>
	protected void AddItem(PathSpec spec, FileItem item)
	{
		PathSpec child = new PathSpec(item, spec.Parent, spec.Pattern);
		child.Tag = GetItemPath(spec.Tag, item.Name, false);
		if (spec.Parent.Includes(item.Path, PathComparison))
			ScannedItems.Add(child);
		if (item.IsDirectory && spec.Parent.Enters(item.Path, PathComparison))
			pendingDirectories.Add(child);
	}

	/// <summary>
	/// Asks the problem's handler what to do; failing (the default unless the handler chooses
	/// otherwise) throws the error.
	/// </summary>
	protected BatchProblemReactions HandleProblem(Exception error, TransferProblemType problemType, FileItem source, FileItem target, BatchProblemReactions defaultReaction, BatchProblemReactions possibleReactions, out string newName)
	{
		ProblemContext problem = new ProblemContext(error, problemType, defaultReaction, possibleReactions);
		ReportProblem(problem, source, target);
		newName = problem.NewName;
		BatchProblemReactions reaction = problem.Reaction;
		if (reaction == 0 || (reaction & (BatchProblemReactions.Fail | BatchProblemReactions.Cancel)) != 0)
			throw error;
		return reaction;
	}

	protected void Transfer(TransferAction action, ItemList sources, string targetPath, TransferMethod method, CharsetMode charset, HostSystemKind hostSystem, ActionOnExistingFiles actionOnExistingFiles, FileItem sourceItem)
	{
		State = new TransferState(action);
		State.SourceItem = sourceItem;
		ScannedItems = new List<PathSpec>();
		this.actionOnExistingFiles = actionOnExistingFiles;
		try
		{
			if (IsReadOnly && action != TransferAction.Downloading && action != TransferAction.Listing)
				throw CreateError("The target is read-only.");

			foreach (Folder folder in sources)
			{
				if (action == TransferAction.Uploading)
					ScanLocal(folder, targetPath);
				else
					ScanStore(folder, targetPath);
			}

			foreach (PathSpec spec in ScannedItems)
			{
				if (spec.Entry.IsFile)
				{
					State.TotalFiles++;
					State.TotalBytes += spec.Entry.Length;
				}
			}

			switch (action)
			{
				case TransferAction.Uploading:
					foreach (PathSpec spec in ScannedItems)
						Upload(spec);
					break;
				case TransferAction.Downloading:
					foreach (PathSpec spec in ScannedItems)
						Download(spec);
					break;
				case TransferAction.Deleting:
					for (int i = ScannedItems.Count - 1; i >= 0; i--)
						Delete(ScannedItems[i]);
					break;
			}
		}
		catch (Exception ex)
		{
			Exception translated = TranslateException(ex);
			if (translated != null)
				throw translated;
			throw;
		}
	}

	private void ScanStore(Folder folder, string targetPath)
	{
		string basePath = GetFileName(folder.BasePath);
		FileItem baseItem = FindItem(basePath, null);
		if (baseItem == null)
			throw CreateNotFoundError(StringFormatter.Format("Path '{0}' not found.", new object[] { basePath }));
		PathSpec root = new PathSpec(new FileItem(baseItem.Item, baseItem.Name, basePath), folder, null);
		root.Tag = targetPath;
		ScanStoreDirectory(root);
	}

	private void ScanStoreDirectory(PathSpec spec)
	{
		List<PathSpec> outer = pendingDirectories;
		pendingDirectories = new List<PathSpec>();
		try
		{
			ExtractItems(spec, false);
			foreach (PathSpec directory in pendingDirectories.ToArray())
				ScanStoreDirectory(directory);
		}
		finally
		{
			pendingDirectories = outer;
		}
	}

	private void ScanLocal(Folder folder, string targetPath)
	{
		string basePath = folder.BasePath;
		if (!Directory.Exists(basePath))
			throw CreateNotFoundError(StringFormatter.Format("Path '{0}' not found.", new object[] { basePath }));
		string targetBase = targetPath == null ? PrimarySeparator.ToString() : targetPath;
		foreach (LocalItem item in folder.Set.EnumerateItems())
		{
			if (item.IsLink && !SupportsSymlinks)
				continue;
			string fullPath = Path.GetFullPath(item.Path);
			if (ArchiveName != null && string.Equals(fullPath, Path.GetFullPath(ArchiveName), StringComparison.Ordinal))
				throw CreateError(GetSelfAddMessage(fullPath));
			string relative = Path.GetRelativePath(basePath, item.Path);
			string target = targetBase;
			foreach (string name in FileSet.Split(relative))
				target = GetItemPath(target, name, false);
			PathSpec spec = new PathSpec(new FileItem(item, item.Name, fullPath), folder, null);
			spec.Tag = target;
			ScannedItems.Add(spec);
		}
	}

	private void Upload(PathSpec spec)
	{
		Refresh();
		string target = spec.Tag;
		State.CurrentItem = spec;
		State.SetCurrentItem(spec.Entry.Item, target, spec.Path);
		if (spec.Entry.IsDirectory)
		{
			if (CanCreateDirectories() && FindItem(target, null) == null)
			{
				CreateDirectory(target);
				ReportProgress(TransferProgress.DirectoryCreated);
			}
			return;
		}

		FileItem existing = FindItem(target, null);
		bool replace = false;
		if (existing != null)
		{
			BatchProblemReactions reaction = Decide(spec.Entry, existing, spec.Entry, existing, ref target, delegate (string path) { return FindItem(path, null) != null; });
			if (reaction == BatchProblemReactions.Skip)
			{
				ReportProgress(TransferProgress.FileSkipped);
				return;
			}
			if (reaction == BatchProblemReactions.Overwrite)
			{
				if (!existing.IsFile)
					throw CreateTransferError(StringFormatter.Format("Cannot overwrite directory '{0}'.", new object[] { target }), null, TransferProblemType.NotFileOrDirectory);
				replace = true;
			}
			else
			{
				existing = null;
			}
			State.ItemPath = target;
		}

		ReportProgress(TransferProgress.FileProcessing);
		State.ProcessedBytes += CompressItem(spec.Entry, existing, spec.Path, target, replace);
		ReportProgress(TransferProgress.FileProcessed);
	}

	private void Download(PathSpec spec)
	{
		Refresh();
		string target = spec.Tag;
		State.CurrentItem = spec;
		State.SetCurrentItem(spec.Entry.Item, spec.Path, target);
		if (spec.Entry.IsDirectory)
		{
			Directory.CreateDirectory(target);
			ReportProgress(TransferProgress.DirectoryCreated);
			return;
		}
		if (!spec.Entry.IsFile)
		{
			ReportProgress(TransferProgress.FileSkipped);
			return;
		}

		string directory = Path.GetDirectoryName(target);
		if (!string.IsNullOrEmpty(directory))
			Directory.CreateDirectory(directory);

		FileItem existing = null;
		bool replace = false;
		if (File.Exists(target) || Directory.Exists(target))
		{
			existing = new FileItem(new LocalItem(target), Path.GetFileName(target), target);
			BatchProblemReactions reaction = Decide(spec.Entry, existing, existing, spec.Entry, ref target, delegate (string path) { return File.Exists(path) || Directory.Exists(path); });
			if (reaction == BatchProblemReactions.Skip)
			{
				ReportProgress(TransferProgress.FileSkipped);
				return;
			}
			if (reaction == BatchProblemReactions.Overwrite)
			{
				if (!existing.IsFile)
					throw CreateTransferError(StringFormatter.Format("Cannot overwrite directory '{0}'.", new object[] { target }), null, TransferProblemType.NotFileOrDirectory);
				replace = true;
			}
			else
			{
				existing = null;
			}
			State.TargetPath = target;
		}

		ReportProgress(TransferProgress.FileProcessing);
		State.ProcessedBytes += ExtractItem(spec.Entry, existing, spec.Path, target, replace);
		ReportProgress(TransferProgress.FileProcessed);
	}

	private void Delete(PathSpec spec)
	{
		Refresh();
		State.CurrentItem = spec;
		State.SetCurrentItem(spec.Entry.Item, spec.Path, null);
		bool directory = spec.Entry.IsDirectory;
		CompleteExtraction(spec.Entry, null);
		ReportProgress(directory ? TransferProgress.DirectoryDeleted : TransferProgress.FileDeleted);
	}

	/// <summary>
	/// What to do with a source whose target exists: skip it, overwrite the target, or (Rename) go to
	/// a free name, which the target path then holds.
	/// </summary>
	private BatchProblemReactions Decide(FileItem source, FileItem target, FileItem local, FileItem remote, ref string targetPath, Predicate<string> exists)
	{
		BatchProblemReactions reaction;
		string newName = null;
		switch (actionOnExistingFiles)
		{
			case ActionOnExistingFiles.SkipAll:
				reaction = BatchProblemReactions.Skip;
				break;
			case ActionOnExistingFiles.OverwriteAll:
				reaction = BatchProblemReactions.Overwrite;
				break;
			case ActionOnExistingFiles.OverwriteOlder:
				reaction = source.LastWriteTime > target.LastWriteTime ? BatchProblemReactions.Overwrite : BatchProblemReactions.Skip;
				break;
			case ActionOnExistingFiles.OverwriteDifferentSize:
				reaction = source.Length != target.Length ? BatchProblemReactions.Overwrite : BatchProblemReactions.Skip;
				break;
			case ActionOnExistingFiles.OverwriteDifferentChecksum:
				reaction = !target.IsFile || !ChecksumMatches(local, remote) ? BatchProblemReactions.Overwrite : BatchProblemReactions.Skip;
				break;
			case ActionOnExistingFiles.Rename:
				reaction = BatchProblemReactions.Rename;
				break;
			default:
				Exception error = CreateTransferError(StringFormatter.Format("File '{0}' already exists.", new object[] { targetPath }), null, TransferProblemType.FileExists);
				reaction = HandleProblem(error, TransferProblemType.FileExists, source, target, BatchProblemReactions.Fail,
					BatchProblemReactions.Skip | BatchProblemReactions.Overwrite | BatchProblemReactions.Rename, out newName);
				break;
		}

		if ((reaction & BatchProblemReactions.Rename) != 0)
		{
			int index = targetPath.LastIndexOfAny(PathSeparators);
			string directory = targetPath.Substring(0, index + 1);
			string name = newName ?? targetPath.Substring(index + 1);
			while (exists(directory + name))
				name = ArgumentFormatter.CreateUniqueName(name);
			targetPath = directory + name;
			return BatchProblemReactions.Rename;
		}
		if ((reaction & BatchProblemReactions.Skip) != 0)
			return BatchProblemReactions.Skip;
		return BatchProblemReactions.Overwrite;
	}
}
