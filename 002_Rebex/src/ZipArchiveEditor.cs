/*
 * Keeps the in-memory model of an open ZIP archive in step with its stream by owning the
 * end-of-central-directory header and the item list. The constructor reads the header, walks the
 * central directory to fill the items, checks the entry count and leading bytes, then synchronizes
 * the items. Mutating methods change entries and the path index, set state and pass the caller's
 * access mode to Items.FlushChanges. After ReleaseResources the editor must not be used.
 */
using System.IO;
using Rebex;
using Rebex.IO.Compression;

internal class ZipArchiveEditor
{
	private const uint CentralHeaderSignature = 0x02014b50;
	private const uint LocalHeaderSignature = 0x04034b50;

	public readonly ZipArchive Context;
	public EndOfCentralDirectory Header;
	public ZipArchiveEditor2 Items;
	private ArchiveCloseReason state;

	public LittleEndianReader Stream
	{
		get { return Context.Stream; }
	}

	public ArchiveCloseReason State
	{
		get { return state; }
	}

	public ZipArchiveEditor(ZipArchive archive, bool createNew)
	{
		Context = archive;
		Items = new ZipArchiveEditor2(this);
		Header = new EndOfCentralDirectory(this, createNew);

		// Bytes after the end record put the archive into writing mode.
		if (Header.HasTrailingData)
			Context.EnableWriting();

		if (!createNew)
		{
			int count = 0;
			long end = Header.CentralDirectoryEnd;
			Stream.Seek(Header.ArchiveCentralDirectoryOffset, SeekOrigin.Begin);
			// Reading stops once 46 or fewer bytes remain before the central directory end, or at
			// the first non-matching signature, so count can fall short of TotalEntries.
			while (Stream.Position + 46L < Header.CentralDirectoryEnd)
			{
				if (Stream.ReadUInt32() != CentralHeaderSignature)
					break;

				ZipEntry entry = new ZipEntry(this, end);
				Items.ResolveItem(entry);
				count++;

				Context.LogFormattedMessage(LogLevel.Debug, " - item read: [{0}] {1}", new object[] { entry.ItemType, entry.Path });
				Context.LogFormattedMessage(LogLevel.Verbose, " * {0}", new object[] { new DeferredLogText(entry.ToDebugString) });

				if (entry.ExtraFields != null && entry.ExtraFields.Length > 0)
					Context.LogBytes(LogLevel.Verbose, " * extra fields:", entry.ExtraFields.ToArray(), 0, entry.ExtraFields.Length);
				else
					Context.LogMessage(LogLevel.Verbose, " * no extra fields.");
			}

			Context.LogFormattedMessage(LogLevel.Info, "{0} items read in total.", new object[] { count });
			if (count != Header.TotalEntries)
			{
				Header.ValidateVersion();
				throw new ZipException("Invalid or corrupted ZIP archive.", new ZipException("Number of files within the ZIP archive doesn't correspond to the value specified in the ZIP archive header.", ArchiveProblemType.CorruptedArchive));
			}
		}

		if (!Context.IsDisposed && !createNew)
		{
			// Leading data is checked for when an empty archive's central directory, or the first
			// item's header, is not at offset 0.
			if (Header.TotalEntries == 0L)
			{
				if (Header.ArchiveCentralDirectoryOffset != 0L)
					CheckLeadingData();
			}
			else if (Items[0].HeaderOffset != 0L)
			{
				CheckLeadingData();
			}
		}

		Items.Synchronize();
	}

	private void CheckLeadingData()
	{
		long length = Stream.Length;
		if (length == 0L)
			return;

		Stream.Seek(0L, SeekOrigin.Begin);
		// A non-empty stream that does not start with a local header signature is put into writing
		// mode.
		if (Stream.ReadUInt32() != LocalHeaderSignature)
			Context.EnableWriting();
	}

	public ZipEntry CreateEntry(string path, EntryLocation location)
	{
		return ZipEntry.CreateVirtual(this, path, location);
	}

	public ZipItem AddFile(string path, EntryLocation location, ArchiveAccess access)
	{
		// The entry comes from CreateVirtualDirectory and is added to the item list, then flushed
		// with the given access.
		ZipEntry entry = ZipEntry.CreateVirtualDirectory(this, path, location);
		ZipItem item = Items.ResolveItem(entry);
		Items.FlushChanges(access);
		return item;
	}

	public ZipEntry AddEntry(string path, EntryOptions options, EntryLocation location, CompressionMethod method, EntryFlags flags, ZipVersion version, FileAttributes attributes)
	{
		// While the archive is busy, adding marks it modified with deferred flushing.
		if (Context.IsBusy)
			SetOperation(ArchiveOperation.Add, ArchiveAccess.Deferred);

		return ZipEntry.CreateItem(this, path, options, method, location, flags, version, attributes);
	}

	public ZipItem RegisterItem(ZipEntry entry, ArchiveAccess access)
	{
		LocalHeader header = entry.DataHandler;
		// The data descriptor is written before the local header, and the entry's offset is set to
		// the central directory offset only after the item list is flushed.
		header.WriteDataDescriptor();
		entry.DataHandler.WriteHeaderAtOffset();

		ZipItem item = Items.ResolveItem(entry);
		Items.FlushChanges(access);
		entry.UpdateOffset(Header.ArchiveCentralDirectoryOffset);
		return item;
	}

	public void DeleteItem(ZipEntry entry, ArchiveAccess access)
	{
		if (entry.IsDeleted)
			throw new ZipException("Cannot perform operation. Item is already deleted.", ArchiveProblemType.InternalError);

		// Directories can be deleted only when they are empty.
		if (entry.ItemType == ArchiveItemType.Directory && ((ArchiveTree.DirectoryNode)entry.Settings).ChildCount > 0)
			throw new ZipException(StringFormatter.Format("Directory ('{0}') is not empty.", new object[] { entry.NormalizedPath }),
				ArchiveProblemType.CannotDeleteNotEmptyDirectory, entry.NormalizedPath, (string)null);

		// The root passes the checks above but is never removed.
		if (entry.IsRoot)
			return;

		ArchiveTree.DirectoryNode parent = entry.Settings.Parent;

		// A true result from DeleteEntry marks the archive for a full rewrite.
		if (Items.DeleteEntry(entry))
			state = ArchiveCloseReason.RewriteRequired;

		// A parent emptied by this delete gets a real directory header so the folder stays in the
		// archive; the root and existing parents are skipped.
		if (parent.ChildCount == 0 && !parent.Item.IsRootDirectory && !parent.Item.Header.Exists)
			parent.Item.Header.InitializeDirectory();

		Items.FlushChanges(access);
	}

	public void MoveItem(ZipItem item, string newPath)
	{
		if (item.IsDeleted)
			throw new ZipException(
				"Cannot perform move or rename operation. Item is already deleted.",
				ArchiveProblemType.InternalError);

		if (item.IsRootDirectory)
			throw new ZipException(
				"Cannot perform move or rename operation. Item is a root directory.",
				ArchiveProblemType.InternalError);

		// Moving an item onto its own path is allowed; only a different item at newPath counts as
		// a conflict.
		if (Items.GetItemByPath(newPath) != null && !object.ReferenceEquals(Items.GetItemByPath(newPath), item))
			throw new ZipException(
				"Cannot move or rename an item because another item with the same new name already exists.",
				ArchiveProblemType.FileExists);

		// Lengths are checked for the whole subtree before anything changes, so a child path that
		// is too long leaves the item untouched.
		ValidatePathLength(item.Header, item.Header.Name, newPath);

		ZipEntry entry = item.Header;
		ArchiveTree.DirectoryNode parent = entry.Settings.Parent;

		// The entry leaves the path index under its old path and returns under the new one after
		// UpdatePaths renames it and its descendants.
		Items.RemoveFromIndex(entry);

		if (UpdatePaths(entry, entry.Name, newPath))
			state = ArchiveCloseReason.RewriteRequired;

		Items.AddToIndex(entry);

		if (parent.ChildCount == 0 && !parent.Item.Header.Exists)
			parent.Item.Header.InitializeDirectory();

		if (Context.IsBusy)
			Items.FlushChanges(ArchiveAccess.Immediate);
	}

	/// <summary>
	/// Applies the same prefix swap as UpdatePaths to every name in the subtree. For example,
	/// moving 'a/' to 'b/c/' checks the child 'a/x.txt' as 'b/c/x.txt'. Each result must encode to
	/// at most 65535 bytes in the entry's NameEncoding.
	/// </summary>
	private void ValidatePathLength(ZipEntry entry, string oldPath, string newPath)
	{
		string path = newPath;
		if (entry.Name.Length > oldPath.Length)
			path += entry.Name.Substring(oldPath.Length);

		if (entry.NameEncoding.GetByteCount(path) > ushort.MaxValue)
			throw PathNormalizer.CreateArgumentException("New path is too long ('{0}').", new object[] { path });

		ArchiveTree.DirectoryNode directory = entry.Settings as ArchiveTree.DirectoryNode;
		if (directory == null)
			return;

		for (int i = 0; i < directory.ChildCount; i++)
			ValidatePathLength(directory[i].Item.Header, oldPath, newPath);
	}

	/// <summary>
	/// Swaps the first oldPath.Length characters of every name in the subtree for newPath. Returns
	/// true if any existing entry's PathLength now differs from the NameLength it had before the
	/// change.
	/// </summary>
	private bool UpdatePaths(ZipEntry entry, string oldPath, string newPath)
	{
		bool ret = false;
		// For an existing entry the stored name length is saved, so a length change can mark the
		// archive for rewrite.
		ushort oldLength = entry.Exists ? entry.DataHandler.NameLength : (ushort)0;

		if (entry.Name.Length != oldPath.Length)
			entry.Path = newPath + entry.Name.Substring(oldPath.Length);
		else
			entry.Path = newPath;

		if (entry.Exists && oldLength != entry.PathLength)
			ret = true;

		ArchiveTree.DirectoryNode directory = entry.Settings as ArchiveTree.DirectoryNode;
		if (directory == null)
			return ret;

		for (int i = 0; i < directory.ChildCount; i++)
		{
			if (UpdatePaths(directory[i].Item.Header, oldPath, newPath))
				ret = true;
		}

		return ret;
	}

	public void SetOperation(ArchiveOperation operation, ArchiveAccess access)
	{
		// Progress is reported only when the state changes to Modified; calls made while already
		// Modified only flush.
		if (state != ArchiveCloseReason.Modified)
		{
			state = ArchiveCloseReason.Modified;
			Items.ReportProgress(operation);
		}

		Items.FlushChanges(access);
	}

	public void FlushChanges()
	{
		if (Context.IsBusy)
			throw new ZipException(
				"Cannot perform operation. ZIP archive should already be saved.",
				ArchiveProblemType.InternalError);

		// Pending item changes come first; when they are flushed, this call does not write the
		// header comment.
		if (Items.HasChanges)
		{
			Items.FlushChanges(ArchiveAccess.Immediate);
			return;
		}

		if (Header.IsModified)
			Header.WriteComment(true);
	}

	public void ReleaseResources()
	{
		// Any later use of Items or Header on this editor fails with a null reference.
		Items = null;
		Header = null;
	}
}
