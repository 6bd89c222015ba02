/*
 * Exposes the archive-wide settings (save mode, compression level and method, encryption,
 * password, comment) and the operations that look up, create, delete and move entries. Most public
 * operations validate their arguments, call WaitForIdle, work against archiveCore inside a try
 * block, and call MarkOperationEnded in the finally block. Deletions end in RunDelete or
 * DeleteFileEntry. These roll back the item list when a ZipException occurs, and then use IsBusy
 * and the save action to decide whether to call RunOperation. ProcessOperation then either sets
 * the pending operation on archiveCore or flushes changes, depending on the save action and on
 * whether the core reports an unmodified state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Rebex;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>
{
	///<summary>
	///Gets or sets a value indicating how the archive saves changes.
	///</summary>
	public ArchiveState Mode
	{
		get { return mainState; }
		set
		{
			// Assigning the current mode again returns early, so it skips validation and never
			// touches the pending-operation marker.
			if (mainState == value) return;

			EnumValidator.ValidateCopyMode(value, "value");
			// The formatted message names SaveMode and is only meant for the case where another
			// operation is already pending.
			MarkOperationStarted(StringFormatter.Format("Cannot set the {0} property because another operation is pending.", new object[] { "SaveMode" }));
			try
			{
				ArchiveState currentSaveMode = this.mainState;
				// Switching from any other mode to Immediate is refused while items are modified
				// but not yet saved, so callers must call Save first.
				if (currentSaveMode != ArchiveState.Immediate && value == ArchiveState.Immediate && this.archiveCore.Items.IsModified && !this.archiveCore.Items.IsSaved) throw new System.InvalidOperationException("There are some unsaved changes within the ZIP archive. Please call the Save method first.");
				// Both fields are updated together. RunDelete later sets currentState to Delayed
				// for the duration of a transfer and restores it from Mode.
				this.mainState = this.currentState = value;
			}
			finally
			{
				MarkOperationEnded();
			}
		}
	}

	///<summary>
	///Gets or sets compression level to be used for files within this archive.
	///</summary>
	public int CompressionLevel
	{
		get { return compressionLevel; }
		set
		{
			int minValue = 0;

			// The accepted range is 0 to 9 inclusive. For example, 9 is stored, while 10 or -1
			// throws an out-of-range exception.
			if (value < minValue || value > 9)
				throw ArgumentHelper.CreateOutOfRangeException("value", value, "Invalid compression level. Possible values are 0-9.");
			compressionLevel = value;
		}
	}

	///<summary>
	///Gets or sets compression method to be used for files within this archive.
	///</summary>
	public CompressionMethod CompressionMethod
	{
		get { return compressionMethod; }
		set
		{
			EnumValidator.ValidateCompressionMethod(value, "value");

			// Only Stored, Deflate and Deflate64 are kept. Any other value that passes enum
			// validation still throws a ZipException marked UnsupportedFeature.
			switch (value)
			{
				case CompressionMethod.Stored:
				case CompressionMethod.Deflate:
				case CompressionMethod.Deflate64:
					compressionMethod = value;
					break;
				default:
					throw new ZipException("Compression method is not supported.", ArchiveProblemType.UnsupportedFeature);
			}
		}
	}

	///<summary>
	///Gets or sets a value indicating which cipher is used to encrypt files added to the archive.
	///</summary>
	public EncryptionAlgorithm Encryption
	{
		get { return encryptionAlgorithm; }
		set
		{
			// Passing allowNone as true lets the property be set to None, which turns encryption
			// off for newly added files.
			ValidateEncryption(value, "value", true);
			encryptionAlgorithm = value;
		}
	}

	/// <summary>
	/// Runs its checks in a fixed order: enum validation, the FIPS restriction on Zip20, the
	/// supported range, and finally rejection of None unless allowNone is set.
	/// </summary>
	private static void ValidateEncryption(EncryptionAlgorithm algorithm, String argName, bool allowNone)
	{
		EnumValidator.ValidateEncryptionAlgorithm(algorithm, argName);

		// in FIPS mode, only strong crypto is available
		if (AlgorithmFeatures.IsFipsEnabled)
		{
			if (algorithm == EncryptionAlgorithm.Zip20) throw new CryptographicException("Traditional PKWARE encryption is not available in FIPS mode.");
		}

		// Relies on the numeric order of the enum. Any value other than None that lies outside the
		// span Zip20 through Aes256 is treated as unsupported.
		if (algorithm != EncryptionAlgorithm.None && (algorithm < EncryptionAlgorithm.Zip20 || algorithm > EncryptionAlgorithm.Aes256)) throw new ZipException("Encryption algorithm is not supported.", ArchiveProblemType.UnsupportedFeature);

		if (allowNone) return;
		if (algorithm == EncryptionAlgorithm.None) throw new ArgumentException("Encryption algorithm cannot be None.", argName);
	}

	///<summary>
	///Gets or sets the password that is used to encrypt files added to this archive.
	///</summary>
	public string Password
	{
		get { return defaultPassword; }
		set
		{
			if (value != null)
			{
				// The password is encoded with the configured PasswordEncoding and decoded back,
				// as a round-trip test of whether every character can be represented.
				Encoding dip = this.settings.PasswordEncoding;
				byte[] bytes = dip.GetBytes(value);
				// An ordinal mismatch means some character changed during the round trip. For
				// example, an encoding that substitutes a replacement character for a letter it
				// lacks returns a different string, and the setter throws.
				if (string.CompareOrdinal(dip.GetString(bytes, 0, bytes.Length), value) != 0) throw new ZipException("Specified password cannot be encoded using the current charset. Use only English letters, numbers and ASCII special characters like !@#$%. Alternatively, you can set Options.PasswordEncoding to handle encoding issue, but other programs would probably not be able to decrypt the file.", ArchiveProblemType.PasswordInconsistence);
			}

			// Null skips the encoding check and clears both the default and the per-operation
			// password at once.
			defaultPassword = operationPassword = value;
		}
	}

	///<summary>
	///Gets or sets the comment associated with the archive.
	///</summary>
	public string Comment
	{
		get
		{
			// The getter takes syncLock and returns null once the archive is disposed, instead of
			// throwing.
			lock (this.syncLock)
			{
				if (this.isDisposed) return null;

				return this.archiveCore.Header.Comment;
			}
		}
		set
		{
			// The writable check runs before the pending-operation marker is taken, so a read-only
			// archive fails without touching the operation state.
			if (!this.isWritable) throw new System.InvalidOperationException(
				StringFormatter.Format("Cannot set the {0} property because the ZIP archive is not open for writing.", new object[] { "Comment" }));
			MarkOperationStarted(StringFormatter.Format("Cannot set the {0} property because another operation is pending.", new object[] { "Comment" }));

			try
			{
				this.archiveCore.Header.Comment = value;
			}
			finally
			{
				MarkOperationEnded();
			}
		}
	}

	///<summary>
	///Gets the <see cref="ZipItem"/> object representing the file or directory with specified archive path.
	///</summary>
	public ZipItem this[string archivePath]
	{
		get { return GetItem(archivePath); }
	}

	/// <summary>
	/// Only sets cancelRequested when isBusy is true. Otherwise the call has no effect within this
	/// class.
	/// </summary>
	public void Close()
	{
		lock (this.syncLock)
		{
			if (this.isBusy) this.cancelRequested = true;
		}
	}

	///<summary>
	///Gets the <see cref="ZipItem"/> object representing the file or directory with specified archive path.
	///</summary>
	public ZipItem GetItem(string archivePath)
	{
		return FindItem(archivePath, true);
	}

	/// <summary>
	/// When checkItem is true, the lookup is bracketed by WaitForIdle and MarkOperationEnded. When
	/// it is false, both calls are skipped, so the pair stays balanced either way.
	/// </summary>
	internal ZipItem FindItem(string archivePath, bool checkItem)
	{
		if (archivePath == null)
			throw new ArgumentNullException("archivePath", "Path cannot be null.");
		// Whitespace-only paths are rejected the same way as empty ones, because the length is
		// checked after Trim.
		if (archivePath.Trim().Length == 0)
			throw new ArgumentException("Path cannot be empty.", "archivePath");
		if (checkItem)
		{
			WaitForIdle();
		}

		try
		{
			return this.archiveCore.Items.Find(archivePath);
		}
		finally
		{
			if (checkItem) MarkOperationEnded();
		}
	}

	///<summary>
	///Saves changes made to the archive.
	///</summary>
	public void Save()
	{
		// Passes None as the save action. ProcessOperation turns this into Sweep when the core
		// reports Unmodified.
		RunOperation(ArchiveOperation.Save, AccessMode3.None, true);
	}

	[InputFlag(Input = true)]
	public void SaveWithAction(AccessMode3 saveAction)
	{
		RunOperation(ArchiveOperation.Save, saveAction, true);
	}

	/// <summary>
	/// Checks run in this order: disposal, then validity of the save action enum, then writability.
	/// A disposed archive therefore always reports disposal first.
	/// </summary>
	private void EnsureWritable(AccessMode3 saveAction)
	{
		if (this.isDisposed) throw new System.ObjectDisposedException(ZipArchive.ArchiveName, "ZipArchive object was already disposed.");
		EnumValidator.ValidateAccessMode(saveAction, "action");
		if (!this.isWritable) throw new System.InvalidOperationException("Cannot save the ZIP archive because it is not open for writing.");
	}

	[InputFlag(Input = true)]
	private bool RunOperation(ArchiveOperation operation, AccessMode3 saveAction, bool cleanup)
	{
		// Validation always runs. The cleanup flag is forwarded so that internal callers already
		// inside an operation (cleanup false) do not wait for idle or end the operation a second
		// time.
		EnsureWritable(saveAction);
		return ProcessOperation(operation, saveAction, cleanup);
	}

	private bool ProcessOperation(ArchiveOperation operation, AccessMode3 saveAction, bool cleanup)
	{
		if (cleanup) WaitForIdle();

		try
		{
			// Worked example: Save() on an archive whose core state is Unmodified arrives with
			// None and continues as Sweep, taking the SetOperation path instead of FlushChanges.
			if (saveAction == AccessMode3.None && this.archiveCore.State == ArchiveCloseReason.Unmodified) saveAction = AccessMode3.Sweep;
			// While busy, only Sweep proceeds, setting the operation with Full access. Any other
			// action returns false, and the delete paths respond by reloading the item list.
			if (IsBusy)
			{
				if (saveAction != AccessMode3.Sweep) return false;
				this.archiveCore.SetOperation(operation, ArchiveAccess.Full);
				return true;
			}

			// When not busy, Sweep sets the operation with Direct access, and every other action
			// calls FlushChanges on the core.
			if (saveAction == AccessMode3.Sweep) this.archiveCore.SetOperation(operation, ArchiveAccess.Direct);
			else this.archiveCore.FlushChanges();
			return true;
		}
		finally
		{
			if (cleanup) MarkOperationEnded();
		}
	}

	///<summary>
	///Determines whether the specified path refers to an existing file in this ZIP archive.
	///</summary>
	public bool FileExists(string archiveFilePath)
	{
		if (archiveFilePath == null) throw new ArgumentNullException("archiveFilePath", "Path cannot be null.");
		if (archiveFilePath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", "archiveFilePath");

		WaitForIdle();

		try
		{
			// A path that exists but names a directory yields false, just as a missing path does.
			ZipItem zipItem = this.archiveCore.Items.Find(archiveFilePath);
			return zipItem != null && zipItem.IsFile;
		}
		finally
		{
			MarkOperationEnded();
		}
	}

	///<summary>
	///Determines whether the specified path refers to an existing directory in this ZIP archive.
	///</summary>
	public bool DirectoryExists(string archiveDirectoryPath)
	{
		if (archiveDirectoryPath == null) throw new ArgumentNullException("archiveDirectoryPath", "Path cannot be null.");
		if (archiveDirectoryPath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", "archiveDirectoryPath");

		WaitForIdle();

		try
		{
			// The mirror of FileExists: a path naming a file yields false here.
			ZipItem zipItem = this.archiveCore.Items.Find(archiveDirectoryPath);
			return zipItem != null && zipItem.IsDirectory;
		}
		finally
		{
			MarkOperationEnded();
		}
	}

	///<summary>
	///Creates the directory specified by <paramref name="archiveDirectoryPath"/>.
	///</summary>
	public ZipItem CreateDirectory(string archiveDirectoryPath)
	{
		if (archiveDirectoryPath == null) throw new ArgumentNullException("archiveDirectoryPath", "Path cannot be null.");
		if (archiveDirectoryPath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", "archiveDirectoryPath");
		// The set of forbidden characters comes from settings.InvalidPathChars, so it depends on
		// the archive's configuration.
		if (archiveDirectoryPath.IndexOfAny(this.settings.InvalidPathChars) >= 0) throw new ArgumentException("Illegal characters in path.", "archiveDirectoryPath");
		if (!this.isWritable)
		{
			throw new System.InvalidOperationException("Cannot create directory because the ZIP archive is not open for writing.");
		}

		WaitForIdle();

		try
		{
			// While busy, the entry is added with Direct access and the stream is left untouched.
			if (IsBusy) return CreateDirectoryEntry(archiveDirectoryPath, null, ArchiveAccess.Direct);
			ZipItem wmr = CreateDirectoryEntry(archiveDirectoryPath, null, ArchiveAccess.Pending);
			// Otherwise the entry is added as Pending, and the archive stream is then cut to the
			// CentralDirectoryOffset that the header reports after the add.
			this.archiveStream.SetLength(this.archiveCore.Header.CentralDirectoryOffset);
			return wmr;
		}
		finally
		{
			MarkOperationEnded();
		}
	}

	internal ZipItem CreateDirectoryEntry(string archivePath, string comment, ArchiveAccess access)
	{
		// Any existing item at the path blocks creation. The root, an existing directory and an
		// existing file each produce their own InvalidPath message.
		ZipItem item = this.archiveCore.Items.Find(archivePath);
		if (item != null)
		{
			if (item.IsRootDirectory)
				throw new ZipException("Cannot create directory because specified path refers to the root directory.", ArchiveProblemType.InvalidPath);
			if (item.IsDirectory)
				throw new ZipException(StringFormatter.Format("Directory with the same name already exists within the ZIP archive ('{0}').", new object[] { item.Path }), ArchiveProblemType.InvalidPath);
			else
				throw new ZipException(StringFormatter.Format("File with the same name already exists within the ZIP archive ('{0}').", new object[] { item.Path }), ArchiveProblemType.InvalidPath);
		}

		LogFormattedMessage(LogLevel.Debug, "Creating new directory in ZIP archive '{0}'.", new object[] { archivePath });
		// The entry is added through AddFile, with the given comment and false passed to
		// EntryLocation.
		return this.archiveCore.AddFile(archivePath, new EntryLocation(comment, false), access);
	}

	///<summary>
	///Permanently deletes specified file from the archive.
	///</summary>
	public ArchiveOperationResult Delete8(string archivePath)
	{
		// Uses None as the save action, so saving depends on IsBusy as evaluated in
		// DeleteFileEntry.
		return DeleteWithAction(archivePath, AccessMode3.None);
	}

	[InputFlag(Input = true)]
	public ArchiveOperationResult DeleteWithAction(string archivePath, AccessMode3 saveAction)
	{
		ValidateArchivePathAction(archivePath, TransferMode.Default, saveAction);
		return DeleteFile(archivePath, saveAction);
	}

	/// <summary>
	/// Deletes exactly one file. The path is normalized before the lookup, and missing items,
	/// directories and non-file items each throw a different exception.
	/// </summary>
	private ArchiveOperationResult DeleteFile(string archivePath, AccessMode3 saveAction)
	{
		ArchiveOperationResult result;
		WaitForIdle();
		try
		{
			archivePath = NormalizeDirectoryPath(archivePath);
			ZipItem zipItem = this.archiveCore.Items.Find(archivePath);
			if (zipItem == null) throw new ZipException(StringFormatter.Format("Could not find a part of the archive path ('{0}').", new object[] { archivePath }), ArchiveProblemType.ItemNotFound, archivePath, (string)null);
			if (zipItem.IsDirectory) throw new System.InvalidOperationException(StringFormatter.Format("Cannot delete file because it is a directory ('{0}').", new object[] { archivePath }));
			if (!(zipItem.IsFile)) throw new System.InvalidOperationException(StringFormatter.Format("Cannot delete file because it is not a file ('{0}').", new object[] { archivePath }));
			// A fresh result object is created so the returned statistics cover only this call.
			this.operationResult = new ArchiveOperationResult();
			// Progress is first reported as FileChecking, with -1 passed where DeleteFileEntry
			// later passes the item's length.
			ReportProgress(ArchiveOperation.Delete, ArchiveOperationStep.FileChecking, archivePath, null, -1, null, 0);
			DeleteFileEntry(zipItem, archivePath, saveAction);
			result = this.operationResult;
		}
		finally
		{
			MarkOperationEnded();
		}
		return result;
	}

	public ArchiveOperationResult DeleteDefault(string archivePath)
	{
		return DeleteFiltered(archivePath, TransferMode.Default, AccessMode3.None);
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(string, Rebex.IO.TraversalMode) method instead.", true)]
	public ArchiveOperationResult DeleteWithTraversal(string archivePath, LegacyTraversalMode recursion)
	{
		// Obsolete with error set to true, so code that calls this overload does not compile. The
		// legacy traversal value is mapped by MapOperationMode inside DeleteWithOptions.
		return DeleteWithOptions(archivePath, recursion, AccessMode3.None);
	}

	public ArchiveOperationResult DeleteWithMode(string archivePath, TransferMode mode)
	{
		return DeleteFiltered(archivePath, mode, AccessMode3.None);
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(string, Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true)]
	[Browsable(false)]
	public ArchiveOperationResult DeleteWithSaveAction(string archivePath, AccessMode3 saveAction)
	{
		return DeleteFiltered(archivePath, TransferMode.Default, saveAction);
	}

	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(string, Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true)]
	[InputFlag(Input = true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public ArchiveOperationResult DeleteWithOptions(string archivePath, LegacyTraversalMode recursion, AccessMode3 saveAction)
	{
		// The legacy flag is true here and false in DeleteFiltered, and CreateItemCollection
		// receives it when building the request.
		return DeleteCore(archivePath, EnumValidator.MapOperationMode(recursion), saveAction, true);
	}

	[InputFlag(Input = true)]
	public ArchiveOperationResult DeleteFiltered(string archivePath, TransferMode mode, AccessMode3 saveAction)
	{
		return DeleteCore(archivePath, mode, saveAction, false);
	}

	[InputFlag(Input = true)]
	private ArchiveOperationResult DeleteCore(string archivePath, TransferMode mode, AccessMode3 saveAction, bool legacy)
	{
		ValidateArchivePathAction(archivePath, mode, saveAction);
		// The request is built from the path and traversal mode before the idle wait that
		// FinishOperation performs.
		ArchiveRequest request = CreateItemCollection(archivePath, mode, ArchiveOperation.Delete, legacy);
		return FinishOperation(request, saveAction);
	}

	[Browsable(false)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(Rebex.IO.FileSet) method instead.", true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public ArchiveOperationResult DeleteFileSet(PathCollection paths)
	{
		return DeleteFileSetWithAction(paths, AccessMode3.None);
	}

	[InputFlag(Input = true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(Rebex.IO.FileSet, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true)]
	public ArchiveOperationResult DeleteFileSetWithAction(PathCollection paths, AccessMode3 saveAction)
	{
		ValidatePathCollectionAction(paths, saveAction);
		// The old PathCollection form builds its request through CollectItems, but completes
		// through the same FinishOperation as the other overloads.
		ArchiveRequest request = CollectItems(paths, ArchiveOperation.Delete);
		return FinishOperation(request, saveAction);
	}

	///<summary>
	///Permanently deletes items specified by the given <see cref="FileSet"/>.
	///</summary>
	public ArchiveOperationResult DeleteEntries(FileSet fileSet)
	{
		return DeleteEntriesWithAction(fileSet, AccessMode3.None);
	}

	[InputFlag(Input = true)]
	public ArchiveOperationResult DeleteEntriesWithAction(FileSet fileSet, AccessMode3 saveAction)
	{
		ValidateSetAction(fileSet, saveAction);
		// A FileSet is wrapped as the request directly, and no single path is validated.
		ArchiveRequest request = WrapItemSource(fileSet);
		return FinishOperation(request, saveAction);
	}

	private ArchiveOperationResult FinishOperation(ArchiveRequest request, AccessMode3 saveAction)
	{
		// Brackets RunDelete with the idle wait and the end marker. It passes a null item, so the
		// request alone decides which entries are deleted.
		WaitForIdle();
		try
		{
			return RunDelete(null, request, saveAction);
		}
		finally
		{
			MarkOperationEnded();
		}
	}

	internal ArchiveOperationResult RunDelete(ZipItem item, ArchiveRequest request, AccessMode3 saveAction)
	{
		bool savedChanges = false;

		try
		{
			// Mode stays unchanged while currentState reads Delayed during the transfer. The
			// finally block restores currentState from Mode even when the transfer throws.
			this.currentState = ArchiveState.Delayed;
			this.operationResult = new ArchiveOperationResult();
			new ZipArchiveTransfer(this).DeleteItem(item, request);
		}
		catch (ZipException ex)
		{
			// Pending item changes are rolled back before anything else, whatever the mode.
			this.archiveCore.Items.Rollback();
			if (Mode == ArchiveState.Immediate)
			{
				// In Immediate mode the inner-exception chain is walked. If any link is not a
				// ZipException, the bare throw rethrows the originally caught exception and the
				// reload is skipped. Reassigning ex only drives the loop.
				while (ex.InnerException != null)
				{
					if (ex.InnerException is ZipException)
						ex = (ZipException)ex.InnerException;
					else
						throw;
				}

				// Reached only when every inner exception is a ZipException. The items are
				// reloaded with Full access before the original exception is rethrown.
				this.archiveCore.Items.Reload(ArchiveAccess.Full);
			}
			throw;
		}
		finally
		{
			this.currentState = Mode;
		}

		// After a successful transfer, the save step runs only when busy or when Sweep was
		// requested. RunOperation is called with cleanup false because the caller already holds
		// the operation.
		if (IsBusy || saveAction == AccessMode3.Sweep)
		{
			savedChanges = RunOperation(ArchiveOperation.Delete, saveAction, false);
			// While busy, RunOperation returns false for any action other than Sweep, and the item
			// list is then reloaded with Full access.
			if (IsBusy && !savedChanges) this.archiveCore.Items.Reload(ArchiveAccess.Full);
		}

		return this.operationResult;
	}

	internal ArchiveOperationResult DeleteItem(ZipItem item, TransferMode mode, AccessMode3 saveAction)
	{
		// Builds the request from the item's own path, with legacy set to false, then deletes
		// through RunDelete.
		return RunDelete(item, CreateItemCollection(item.Path, mode, ArchiveOperation.Delete, false), saveAction);
	}

	///<summary>
	///Removes an entry from the archive and updates the operation statistics.
	///</summary>
	///<param name="item">Item to be deleted.</param>
	///<param name="deleteDataOnly">When true and the item is a file, the deleted file is counted in the operation result.</param>
	internal void DeleteItemEntry(ZipItem item, bool deleteDataOnly)
	{
		LogFormattedMessage(LogLevel.Debug, "Deleting item from ZIP archive '{0}'.", new object[] { item.Path });

		ZipArchiveEditor editor = this.archiveCore;
		ZipEntry entry = item.Header;
		// Access is Full while busy and Pending otherwise, matching the choice CreateDirectory
		// makes between Direct and Pending.
		editor.DeleteItem(entry, IsBusy ? ArchiveAccess.Full : ArchiveAccess.Pending);

		// The non-short-circuit & makes statistics count only files deleted with deleteDataOnly
		// set. Directories never add to the counts.
		if (!(item.IsFile & deleteDataOnly)) return;

		this.operationResult.FilesAffected++;
		this.operationResult.FilesCompressedLength += item.CompressedLength;
		this.operationResult.FilesUncompressedLength += item.Length;
	}

	private void DeleteFileEntry(ZipItem item, string archivePath, AccessMode3 saveAction)
	{
		bool savedChanges = false;

		ReportProgress(ArchiveOperation.Delete, ArchiveOperationStep.DeletingFile, archivePath, null, item.Length, item.LastWriteTime, 0);
		// Starts as FileSkipped, so if deletion throws, the progress report in the finally block
		// still fires and records a skipped file.
		ArchiveOperationStep logStep = ArchiveOperationStep.FileSkipped;

		try
		{
			DeleteItemEntry(item, true);
			logStep = ArchiveOperationStep.FileDeleted;
		}
		catch (ZipException ex)
		{
			this.archiveCore.Items.Rollback();
			// This path gates the reload on IsBusy, whereas RunDelete gates it on Mode being
			// Immediate. Otherwise the chain walk and rethrow work the same way.
			if (IsBusy)
			{
				while (ex.InnerException != null)
				{
					if (ex.InnerException is ZipException)
						ex = (ZipException)ex.InnerException;
					else
						throw;
				}

				this.archiveCore.Items.Reload(ArchiveAccess.Full);
			}
			throw;
		}
		finally
		{
			// The final report passes the current archiveLength, unlike the earlier DeletingFile
			// report, which passes 0.
			ReportProgress(ArchiveOperation.Delete, logStep, archivePath, null, item.Length, item.LastWriteTime, this.archiveLength);
		}

		// Same save decision as RunDelete: flush when busy or on Sweep, and reload the items when
		// a busy save returns false.
		if (IsBusy || saveAction == AccessMode3.Sweep)
		{
			savedChanges = RunOperation(ArchiveOperation.Delete, saveAction, false);
			if (IsBusy && !savedChanges) this.archiveCore.Items.Reload(ArchiveAccess.Full);
		}
	}

	///<summary>
	///Moves a file or a directory and its contents to a new location.
	///</summary>
	///<param name="fromPath">Archive path to the existing file or directory.</param>
	///<param name="toPath">Archive path where should be the file or directory moved to.</param>
	[InputFlag(Input = true)]
	public void MoveItem(string fromPath, string toPath)
	{
		// Validation happens before the idle wait, so invalid paths fail without waiting.
		ValidateMove(fromPath, toPath);
		RenameItem(fromPath, toPath);
	}

	private void RenameItem(string fromPath, string toPath)
	{
		WaitForIdle();

		try
		{
			ZipItem item = this.archiveCore.Items.Find(fromPath);
			if (item == null)
				throw new ZipException(StringFormatter.Format("Could not find a part of the archive path ('{0}').", new object[] { fromPath }), ArchiveProblemType.ItemNotFound);
			// Moving the root is rejected as an argument error, while a missing source throws
			// ItemNotFound.
			if (item.IsRootDirectory)
				throw new ArgumentException("Cannot move or rename root directory.", "fromPath");

			// A trailing slash or backslash marks the destination as a directory. For example,
			// fromPath "docs/a.txt" with toPath "backup/" becomes "backup/a.txt".
			if ((toPath[toPath.Length - 1] == '/') || (toPath[toPath.Length - 1] == '\\')) toPath += Path.GetFileName(fromPath);
			// The destination is converted to archive form only after the file name is appended,
			// so the appended name goes through the same conversion.
			toPath = PathHelper.ToArchiveName(this.settings, toPath, false);

			this.archiveCore.MoveItem(item, toPath);
		}
		finally
		{
			MarkOperationEnded();
		}
	}
}
