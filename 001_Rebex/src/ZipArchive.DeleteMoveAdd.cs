/*
 * Removes, renames and adds entries in a ZIP archive that is being updated in place. Delete and
 * add calls first call a helper with the caller's arguments, then build an ItemList from the path
 * or set, and hand it to a shared runner. Most entry points bracket their work with EnsureNotBusy
 * and EndOperation and reset the shared operationResult, which collects counts and is returned to
 * the caller. After a delete, the archive is saved straight away only when it is new or the action
 * is ArchiveAction.Always; otherwise the changes stay pending in archiveContext. If a ZipException
 * interrupts a delete, pending item state is rolled back or marked dirty before the exception is
 * rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Rebex;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>, IEnumerable
{
    [Annotation(Enabled = true)]
    ArchiveOperationResult DeleteFromPath(string path, ArchiveMode mode, ArchiveAction action, bool legacy)
    {
        DeleteFile(path, mode, action);
        ItemList list = CreateEntryList(path, mode, ArchiveOperation.Delete, legacy);
        return FinishOperation(list, action);
    }

    [Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Delete(Rebex.IO.FileSet) method instead.", true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public ArchiveOperationResult DeleteFileSet(ArchiveFileList set)
    {
        // Passes ArchiveAction.Auto, so RunDelete saves at once only if the archive is new.
        return DeleteFileSetWithAction(set, ArchiveAction.Auto);
    }

    [Annotation(Enabled = true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Delete(Rebex.IO.FileSet, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true)]
    public ArchiveOperationResult DeleteFileSetWithAction(ArchiveFileList set, ArchiveAction action)
    {
        // Same sequence as DeleteFromPath, but the entry list comes from the legacy file list's
        // paths instead of one path and a mode.
        DeleteFiles(set, action);
        ItemList list = CreateEntriesFromPaths(set, ArchiveOperation.Delete);
        return FinishOperation(list, action);
    }

    public ArchiveOperationResult DeleteItemSet(FileSet set)
    {
        // Uses ArchiveAction.Auto, like the other overloads that take no action.
        return DeleteItemSetWithAction(set, ArchiveAction.Auto);
    }

    [Annotation(Enabled = true)]
    public ArchiveOperationResult DeleteItemSetWithAction(FileSet set, ArchiveAction action)
    {
        // The FileSet is wrapped as the ItemList directly, so no path expansion happens here.
        DeleteSet(set, action);
        ItemList list = WrapSet(set);
        return FinishOperation(list, action);
    }

    ArchiveOperationResult FinishOperation(ItemList list, ArchiveAction action)
    {
        EnsureNotBusy();
        try
        {
            // A null item means the whole list is reported, not one known entry.
            return RunDelete(null, list, action);
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// Does the delete itself: it marks the archive busy, resets operationResult and lets
    /// ZipArchiveTransfer go through the list. The busy marker is set back in the finally block
    /// whether or not the transfer fails. It does not call EnsureNotBusy or EndOperation itself;
    /// FinishOperation does that for the list overloads, while DeleteItem calls this method
    /// directly.
    /// </summary>
    internal ArchiveOperationResult RunDelete(ZipItem item, ItemList list, ArchiveAction action)
    {
        bool saved = false;
        try
        {
            pendingState = ArchiveState.Busy;
            operationResult = new ArchiveOperationResult();
            // The counts in operationResult are expected to be filled during this call, through
            // RemoveItem.
            new ZipArchiveTransfer(this).ReportItem(item, list);
        }
        catch (ZipException e)
        {
            // Marks every item dirty before the state check below, so this happens on every
            // ZipException path.
            archiveContext.Items.MarkAllDirty();
            // Pending changes are committed back to the existing state only when the archive is
            // idle and every inner exception in the chain is also a ZipException.
            if (CurrentState == ArchiveState.Idle)
            {
                // The bare throw rethrows the exception that was caught, not the inner one. For
                // example, a ZipException wrapping a ZipException with no inner exception reaches
                // the commit, but one that wraps an IOException is rethrown at once with no
                // commit.
                while (e.InnerException != null)
                {
                    if (e.InnerException is ZipException)
                        e = (ZipException)e.InnerException;
                    else
                        throw;
                }
                archiveContext.Items.CommitArchive(ZipUpdateKind.Existing);
            }
            throw;
        }
        finally
        {
            // Copies CurrentState back into pendingState even when the exception is rethrown, so a
            // failed delete does not leave the archive marked busy.
            pendingState = CurrentState;
        }
        // A new archive, or an action of Always, is saved right away; otherwise the removals stay
        // pending.
        if (IsNewArchive || action == ArchiveAction.Always)
        {
            saved = SaveInternal(ArchiveOperation.Delete, action, false);
            // If a new archive's save reports false, the in-memory items are committed as
            // existing, so later operations treat them as written.
            if (IsNewArchive && !saved)
                archiveContext.Items.CommitArchive(ZipUpdateKind.Existing);
        }
        return operationResult;
    }
    internal ArchiveOperationResult DeleteItem(ZipItem item, ArchiveMode mode, ArchiveAction action)
    {
        var s = CreateEntryList(item.Path, mode, ArchiveOperation.Delete, false);
        return RunDelete(item, s, action);
    }

    internal void RemoveItem(ZipItem item, bool countItem)
    {
        LogFormat(LogLevel.Debug, "Deleting item from ZIP archive '{0}'.", new object[] {
            item.Path});
        archiveContext.DeleteItem(item.FileHeader, IsNewArchive ? ZipUpdateKind.New : ZipUpdateKind.Existing);
        // Only files are counted, never directories. Removing a file with a compressed length of
        // 100 and a length of 250 adds 1, 100 and 250 to the three totals.
        if (item.IsFile && countItem)
        {
            operationResult.FilesAffected++;
            operationResult.FilesCompressedLength += item.CompressedLength;
            operationResult.FilesUncompressedLength += item.Length;
        }
    }

    void RemoveItemChecked(ZipItem item, string archivePath, ArchiveAction action)
    {
        RaiseProgress(ArchiveOperation.Delete, ArchiveOperationStep.FileProcessing, archivePath, null, item.Length, item.LastWriteTime, 0);
        // Starts as FileSkipped so that, if RemoveItem throws, the final progress event in the
        // finally block reports a skip instead of a delete.
        ArchiveOperationStep step = ArchiveOperationStep.FileSkipped;
        try
        {
            RemoveItem(item, true);
            step = ArchiveOperationStep.FileDeleted;
        }
        catch (ZipException e)
        {
            // Unlike RunDelete, the items are reset instead of marked dirty, and the commit below
            // depends on IsNewArchive rather than on the idle state.
            archiveContext.Items.Reset();
            if (IsNewArchive)
            {
                // The same unwinding as in RunDelete: any inner exception that is not a
                // ZipException rethrows the original without committing.
                while (e.InnerException != null)
                {
                    if (e.InnerException is ZipException)
                        e = (ZipException)e.InnerException;
                    else
                        throw;
                }
                archiveContext.Items.CommitArchive(ZipUpdateKind.Existing);
            }
            throw;
        }
        finally
        {
            // Reports bytesProcessed here, while the opening event reports 0.
            RaiseProgress(ArchiveOperation.Delete, step, archivePath, null, item.Length, item.LastWriteTime, bytesProcessed);
        }
        // Runs only after a successful removal, because every failure above rethrows.
        if (IsNewArchive || action == ArchiveAction.Always)
        {
            bool saved = SaveInternal(ArchiveOperation.Delete, action, false);
            if (IsNewArchive && !saved)
                archiveContext.Items.CommitArchive(ZipUpdateKind.Existing);
        }
    }

    [Annotation(Enabled = true)]
    public void MoveItem(string fromPath, string toPath)
    {
        ValidateMove(fromPath, toPath);
        RenameItem(fromPath, toPath);
    }

    void RenameItem(string fromPath, string toPath)
    {
        EnsureNotBusy();
        try
        {
            var item = archiveContext.Items.GetItemByPath(fromPath);
            // A missing source is reported as a ZipException with ItemNotFound, not as an argument
            // error.
            if (item is null)
            {
                throw new ZipException(StringFormatter.Format("Could not find a part of the archive path ('{0}').", new object[] {
                    fromPath}), ArchiveProblemType.ItemNotFound);
            }
            if (item.IsRootDirectory)
                throw new ArgumentException("Cannot move or rename root directory.", nameof(fromPath));
            // ValidateMove has already rejected a null or blank toPath, so the last character
            // always exists here. A target ending in a slash or backslash is treated as a
            // directory: moving 'docs/a.txt' to 'backup/' gives 'backup/a.txt'.
            if (toPath[toPath.Length - 1] == '/' || toPath[toPath.Length - 1] == '\\')
                toPath += Path.GetFileName(fromPath);
            // Separators are normalized only after the file name is appended, so the appended name
            // is normalized as well.
            toPath = PathNormalizer.NormalizeSeparators(options, toPath, false);
            archiveContext.MoveItem(item, toPath);
        }
        finally
        {
            EndOperation();
        }
    }

    void ValidateMove(string fromPath, string toPath)
    {
        if (isDisposed)
            throw new ObjectDisposedException(nameof(ZipArchive), "ZipArchive object was already disposed.");
        if (fromPath is null)
            throw new ArgumentNullException(nameof(fromPath), "Path cannot be null.");
        if (fromPath.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", nameof(fromPath));
        if (toPath is null)
            throw new ArgumentNullException(nameof(toPath), "Path cannot be null.");
        if (toPath.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", nameof(toPath));
        if (toPath.IndexOfAny(options.InvalidChars) >= 0)
            throw new ArgumentException("Illegal characters in path.", nameof(toPath));
        if (canWrite == false)
            throw new InvalidOperationException("Cannot move or rename items because the ZIP archive is not open for writing.");
    }
    public ArchiveOperationResult AddFile(string sourceFilePath)
    {
        return AddFileTo(sourceFilePath, Options.PrimarySeparator);
    }

    [Annotation(Enabled = true)]
    public ArchiveOperationResult AddFileTo(string sourceFilePath, string archivePath)
    {
        // An existing entry at the target makes the add throw unless the caller picks another
        // action.
        return AddFileWithOptions(sourceFilePath, archivePath, ActionOnExistingFiles.ThrowException);
    }

    [Annotation(Enabled = true)]
    public ArchiveOperationResult AddFileWithOptions(string sourceFilePath, string archivePath, ActionOnExistingFiles defaultActionOnExistingFiles)
    {
        // Validation runs before EnsureNotBusy, so invalid arguments never leave the archive in an
        // operation.
        ValidateAddFile(sourceFilePath, archivePath, defaultActionOnExistingFiles);
        return AddFileInternal(sourceFilePath, archivePath, defaultActionOnExistingFiles);
    }

    ArchiveOperationResult AddFileInternal(string sourceFilePath, string archivePath, ActionOnExistingFiles action)
    {
        EnsureNotBusy();
        try
        {
            sourceFilePath = ArgumentFormatter.GetFullPath(sourceFilePath);
            archivePath = NormalizeDirectoryPath(archivePath);
            // An archive path that ends with the first separator after normalization is taken as a
            // directory, and the source file's name is appended to it.
            if (archivePath[archivePath.Length - 1] == Options.Separators[0])
                archivePath += Path.GetFileName(sourceFilePath);
            operationResult = new ArchiveOperationResult();
            // The length is passed as -1 because the file has not been opened yet at this point.
            RaiseProgress(ArchiveOperation.Add, ArchiveOperationStep.FileChecking, archivePath, sourceFilePath, -1, null, 0);
            Stream stream;
            try
            {
                // Other processes can still read the file while it is added, but they cannot write
                // to it.
                stream = CreateFileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (UnauthorizedAccessException e)
            {
                // The read may fail because the path is really a directory. In that case the error
                // becomes a ZipException with InvalidPath that points to the Add method; any other
                // access error is rethrown as it is.
                if (ArgumentFormatter.DirectoryExists(sourceFilePath))
                    throw new ZipException(StringFormatter.Format("Specified path refers to a directory ('{0}'). Use the ZipArchive.Add method instead.", new object[] {
                        sourceFilePath}), e, ArchiveProblemType.InvalidPath, archivePath, sourceFilePath);
                throw;
            }
            try
            {
                // Timestamps are read from the source file, and the length is measured from the
                // open stream.
                CreateFile(stream, GetStreamLength(stream, false), sourceFilePath, archivePath, new ItemTimestamps(sourceFilePath, true), action);
            }
            finally
            {
                // The stream is closed even if CreateFile throws, because this method opened it.
                stream.Close();
            }
            return operationResult;
        }
        finally
        {
            EndOperation();
        }
    }

    void ValidateAddFile(string sourceFilePath, string archivePath, ActionOnExistingFiles defaultActionOnExistingFiles)
    {
        if (isDisposed)
            throw new ObjectDisposedException(nameof(ZipArchive), "ZipArchive object was already disposed.");
        if (sourceFilePath is null)
            throw new ArgumentNullException(nameof(sourceFilePath), "Path cannot be null.");
        if (sourceFilePath.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", nameof(sourceFilePath));
        ArgumentValidator2.ValidateItemKind(defaultActionOnExistingFiles, nameof(defaultActionOnExistingFiles));
        if (archivePath is object)
        {
            if (archivePath.Trim().Length == 0)
                throw new ArgumentException(StringFormatter.Format("Path cannot be empty (use '{0}' for the root directory).", new object[] {
                    Options.PrimarySeparator}), nameof(archivePath));
            if (archivePath.IndexOfAny(options.InvalidChars) >= 0)
                throw new ArgumentException("Illegal characters in path.", nameof(archivePath));
        }
        if (canWrite == false)
            throw new InvalidOperationException("Cannot add files because the ZIP archive is not open for writing.");
        // Compares absolute paths ignoring case, so a file cannot be added to the archive that is
        // itself.
        if (archiveFilePath is object && archiveFilePath.Equals(ArgumentFormatter.GetFullPath(sourceFilePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Cannot add the file that represents the ZIP archive itself.");
    }

    [Annotation(Enabled = true)]
    public ArchiveOperationResult AddStream(Stream inputStream, string archiveFilePath)
    {
        // Defaults to throwing if an entry already exists at the target path.
        return AddStreamWithOptions(inputStream, archiveFilePath, ActionOnExistingFiles.ThrowException);
    }

    [Annotation(Enabled = true)]
    public ArchiveOperationResult AddStreamWithOptions(Stream inputStream, string archiveFilePath, ActionOnExistingFiles defaultActionOnExistingFiles)
    {
        ValidateAddStream(inputStream, archiveFilePath, defaultActionOnExistingFiles);
        return AddStreamInternal(inputStream, archiveFilePath, defaultActionOnExistingFiles);
    }

    ArchiveOperationResult AddStreamInternal(Stream inputStream, string archivePath, ActionOnExistingFiles action)
    {
        EnsureNotBusy();
        try
        {
            archivePath = NormalizeDirectoryPath(archivePath);
            operationResult = new ArchiveOperationResult();
            RaiseProgress(ArchiveOperation.Add, ArchiveOperationStep.FileChecking, archivePath, null, -1, null, 0);
            long length = GetStreamLength(inputStream, false);
            ItemTimestamps timestamps = new ItemTimestamps();
            // Timestamps come from fileHeader when HasHeader is set; otherwise a default
            // ItemTimestamps is used.
            if (HasHeader)
            {
                timestamps.LastWriteTime = fileHeader.LastWriteTime;
                timestamps.LastAccessTime = fileHeader.LastAccessTime;
                timestamps.CreationTime = fileHeader.CreationTime;
            }
            // A null source path tells CreateFile that the data has no file on disk behind it.
            CreateFile(inputStream, length, null, archivePath, timestamps, action);
            return operationResult;
        }
        finally
        {
            EndOperation();
        }
    }

    void ValidateAddStream(Stream inputStream, string archiveFilePath, ActionOnExistingFiles defaultActionOnExistingFiles)
    {
        if (isDisposed)
            throw new ObjectDisposedException(nameof(ZipArchive), "ZipArchive object was already disposed.");
        if (inputStream is null)
            throw new ArgumentNullException(nameof(inputStream), "Stream cannot be null.");
        if (inputStream.CanRead == false)
            throw new InvalidOperationException("Input stream is not opened for reading.");
        if (archiveFilePath is null)
            throw new ArgumentNullException(nameof(archiveFilePath), "Path cannot be null.");
        if (archiveFilePath.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", nameof(archiveFilePath));
        if (archiveFilePath.IndexOfAny(options.InvalidChars) >= 0)
            throw new ArgumentException("Illegal characters in path.", nameof(archiveFilePath));
        if (archiveFilePath[archiveFilePath.Length - 1] == '/' || archiveFilePath[archiveFilePath.Length - 1] == '\\')
            throw new ArgumentException(StringFormatter.Format("Invalid path to a file ('{0}').", new object[] {
                    archiveFilePath}), nameof(archiveFilePath));
        if (canWrite == false)
            throw new InvalidOperationException("Cannot add files because the ZIP archive is not open for writing.");
        ArgumentValidator2.ValidateItemKind(defaultActionOnExistingFiles, nameof(defaultActionOnExistingFiles));
        // A stream that exposes a file path is compared with the archive's own path, ignoring
        // case, in the same way as AddFile.
        string streamPath = ArgumentFormatter.GetStreamPath(inputStream);
        if (streamPath is object)
        {
            if (this.archiveFilePath is object)
            {
                if (this.archiveFilePath.Equals(streamPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Cannot add the file that represents the ZIP archive itself.");
            }
        }
        // Streams backed by a file accept every existing-file action; the restrictions below apply
        // only to streams without a path.
        if (streamPath is object)
            return;
        // For streams without a path, OverwriteDifferentChecksum, OverwriteDifferentSize and
        // OverwriteOlder are rejected, and every other action passes.
        switch (defaultActionOnExistingFiles)
        {
            case ActionOnExistingFiles.OverwriteDifferentChecksum:
                {
                    throw new ArgumentException(StringFormatter.Format("ActionOnExistingFiles '{0}' is not allowed when using non-file streams.", new object[] {
                        defaultActionOnExistingFiles}), nameof(defaultActionOnExistingFiles));
                }

            case ActionOnExistingFiles.OverwriteDifferentSize:
                {
                    throw new ArgumentException(StringFormatter.Format("ActionOnExistingFiles '{0}' is not allowed when using non-file streams.", new object[] {
                        defaultActionOnExistingFiles}), nameof(defaultActionOnExistingFiles));
                }

            case ActionOnExistingFiles.OverwriteOlder:
                {
                    throw new ArgumentException(StringFormatter.Format("ActionOnExistingFiles '{0}' is not allowed when using non-file streams.", new object[] {
                        defaultActionOnExistingFiles}), nameof(defaultActionOnExistingFiles));
                }
        }
    }
    public ArchiveOperationResult AddPath(string sourcePath)
    {
        return AddPathWithTraversal(sourcePath, null, ArchiveMode.Recursive, TransferMethod.Copy, ActionOnExistingFiles.ThrowException);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Add(Rebex.IO.FileSet) method instead.", true)]
    [Browsable(false)]
    public ArchiveOperationResult AddFileSet(ArchiveFileList set)
    {
        // Uses the default legacy action and a null archive path.
        return AddFileSetLegacy(set, null, LegacyActionOnExisting.Default);
    }

    public ArchiveOperationResult AddItemSet(FileSet set)
    {
        // Copies the set to the default location and throws on existing entries.
        return AddItemSetWithOptions(set, null, TransferMethod.Copy, ActionOnExistingFiles.ThrowException);
    }

    public ArchiveOperationResult AddPathTo(string sourcePath, string archivePath)
    {
        // Same defaults as AddPath, but with an explicit target path.
        return AddPathWithTraversal(sourcePath, archivePath, ArchiveMode.Recursive, TransferMethod.Copy, ActionOnExistingFiles.ThrowException);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Add(Rebex.IO.FileSet, string) method instead.", true)]
    [Browsable(false)]
    public ArchiveOperationResult AddFileSetTo(ArchiveFileList set, string archivePath)
    {
        return AddFileSetLegacy(set, archivePath, LegacyActionOnExisting.Default);
    }

    public ArchiveOperationResult AddItemSetTo(FileSet set, string archivePath)
    {
        // Same defaults as AddItemSet, but with an explicit target path.
        return AddItemSetWithOptions(set, archivePath, TransferMethod.Copy, ActionOnExistingFiles.ThrowException);
    }

    public ArchiveOperationResult AddPathWithTransfer(string sourcePath, string archivePath, ArchiveMode mode)
    {
        // Lets the caller choose the traversal mode; the method and the existing-file action keep
        // their defaults.
        return AddPathWithTraversal(sourcePath, archivePath, mode, TransferMethod.Copy, ActionOnExistingFiles.ThrowException);
    }

    [Annotation(Enabled = true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Add(Rebex.IO.FileSet, string, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
    public ArchiveOperationResult AddFileSetLegacy(ArchiveFileList set, string archivePath, LegacyActionOnExisting copyMode)
    {
        // LegacyActionOnExisting values are cast straight to ActionOnExistingFiles, so this relies on the two
        // enums having matching numeric values.
        AddFiles(set, archivePath, TransferMethod.Copy, (ActionOnExistingFiles)copyMode);
        // The entry list is built from the legacy list's paths, then passed to the list-based
        // AddFile overload with the same target and action.
        ItemList list = CreateEntriesFromPaths(set, ArchiveOperation.Add);
        return AddFile(list, archivePath, TransferMethod.Copy, (ActionOnExistingFiles)copyMode);
    }

    [Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Add(string, string, Rebex.IO.TraversalMode, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Annotation(Enabled = true)]
    public ArchiveOperationResult AddPathLegacy(string sourcePath, string archivePath, LegacyTraversalMode fileMode, LegacyActionOnExisting copyMode)
    {
        // Converts the legacy traversal mode through ArgumentValidator2 and passes legacy true,
        // which only changes how CreateEntryList expands the source path.
        return AddPathInternal(sourcePath, archivePath, ArgumentValidator2.ConvertFileMode(fileMode), TransferMethod.Copy, (ActionOnExistingFiles)copyMode, true);
    }

    [Annotation(Enabled = true)]
    public ArchiveOperationResult AddPathWithTraversal(string sourcePath, string archivePath, ArchiveMode mode, TransferMethod method, ActionOnExistingFiles action)
    {
        // The non-legacy public entry point; the other path overloads fill in defaults and end up
        // here.
        return AddPathInternal(sourcePath, archivePath, mode, method, action, false);
    }

    [Annotation(Enabled = true)]
    ArchiveOperationResult AddPathInternal(string sourcePath, string archivePath, ArchiveMode mode, TransferMethod method, ActionOnExistingFiles action, bool legacy)
    {
        // Calls the five-argument AddFile first, then builds the entry list from the source path
        // and mode and passes it with the same target, method and action.
        AddFile(sourcePath, archivePath, mode, method, action);
        ItemList list = CreateEntryList(sourcePath, mode, ArchiveOperation.Add, legacy);
        return AddFile(list, archivePath, method, action);
    }

    [Annotation(Enabled = true)]
    public ArchiveOperationResult AddItemSetWithOptions(FileSet set, string archivePath, TransferMethod method, ActionOnExistingFiles action)
    {
        // Mirrors DeleteItemSetWithOptions: AddSet runs first, then the set is wrapped as the list
        // for the list-based AddFile.
        AddSet(set, archivePath, method, action);
        ItemList list = WrapSet(set);
        return AddFile(list, archivePath, method, action);
    }
}
