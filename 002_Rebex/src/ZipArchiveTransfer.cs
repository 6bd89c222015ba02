/*
 * Adapts a ZipArchive to the TransferProviderBase engine so that adding, extracting, deleting and
 * listing archive items all run through the base class's generic Execute call. The public entry
 * points turn an ArchiveOperation into a TransferAction, wrap ZipItem objects in FileEntry
 * instances and call Execute. The base class then calls back into the protected overrides to find
 * items, enumerate directories, write or extract data, delete entries and raise progress or
 * problem events. Per-transfer data, such as current paths, counters and the action, is read from
 * and written to the base State object. Links, appending data, attributes, timestamps and
 * streaming are unsupported here, and their overrides throw.
 */
using System;
using System.IO;
using Rebex.IO;
using Rebex.IO.Compression;

internal class ZipArchiveTransfer : TransferProviderBase
{
    /// <summary>
    /// The single archive every operation acts on; its Options supply the name mode, encryption
    /// level, path characters and unsupported-feature extract mode used below.
    /// </summary>
    ZipArchive archive;

    public ZipArchiveTransfer(ZipArchive archive)
    {
        this.archive = archive;
    }

    public void ExecuteArchiveOperation(ArchiveOperation op, ArchiveRequest request, string path, DataType dataType, ListingFormat listingFormat)
    {
        // Uses the archive's own NameMode and EncryptionLevel. The trailing null means no prepared
        // FileEntry is handed to Execute.
        Execute(ToTransferAction(op), request, path, dataType, this.archive.Options.NameMode, this.archive.Options.EncryptionLevel, listingFormat, null);
    }

    public ZipItemCollection GetFilteredItems(ArchiveRequest request, ItemTypeFilter filter)
    {
        // Runs a listing with a binary data type and default name and listing formats; the found
        // entries are then read back from the base class's ListedNodes.
        Execute(TransferAction.Listing, request, null, DataType.Binary, NameMode.Default, this.archive.Options.EncryptionLevel, ListingFormat.Default, null);

        var collection = ZipItemCollection.Create(this.archive.Options.Archive);
        // Walks ListedNodes from last to first, so the collection holds items in reverse order:
        // nodes A, B, C are added as C, B, A.
        for (var i = ListedNodes.Count - 1; i >= 0; i--)
        {
            var entry = ListedNodes[i].Entry;
            // For a link entry its LinkItem is taken instead of Item. Any entry that is not a
            // ZipItem aborts the whole listing with an internal error.
            var item = (entry.IsLink ? entry.LinkItem : entry.Item) as ZipItem;
            if (item == null)
                throw new ZipException("A ZipItem expected.", ArchiveProblemType.InternalError);

            // Items whose ItemType is not in the filter are dropped without error.
            if (EnumValidator.HasItemType(filter, item.ItemType))
                collection.AddItem(item);
        }

        return collection;
    }

    public void DeleteItem(ZipItem item, ArchiveRequest request)
    {
        // A null item is passed on as a null entry rather than rejected here. Default values are
        // given for data type, name mode and listing format.
        Execute(TransferAction.Deleting, request, null, default(DataType), default(NameMode), this.archive.Options.EncryptionLevel, default(ListingFormat), item != null ? CreateFileEntry(item) : null);
    }

    public void ExtractItem(ZipItem item, string targetPath, TransferMode mode, ListingFormat listingFormat)
    {
        // Directory items get "." appended through Path.Combine, so "docs" becomes "docs" + the
        // platform separator + "."; file items keep their path unchanged.
        var path = item.IsDirectory ? Path.Combine(item.Path, ".") : item.Path;
        Execute(TransferAction.Downloading, new ArchiveRequest(new ZipOperationTask(this.archive.Options, path, mode, ArchiveOperation.Extract, false)), targetPath,
            DataType.Binary, NameMode.Default, this.archive.Options.EncryptionLevel, listingFormat, CreateFileEntry(item));
    }

    FileEntry CreateFileEntry(ZipItem item)
    {
        // The entry path is the item's own Path. FindItem instead keeps the path it was asked for.
        return new FileEntry(item, item.Name, item.Path);
    }

    /// <summary>
    /// Maps the public operation to the base action; ToArchiveOperation below is its exact inverse,
    /// so the two switches must stay in step. Unknown values throw an internal ZipException.
    /// </summary>
    static TransferAction ToTransferAction(ArchiveOperation op)
    {
        switch (op)
        {
            case ArchiveOperation.Add:
                return TransferAction.Uploading;
            case ArchiveOperation.Extract:
                return TransferAction.Downloading;
            case ArchiveOperation.Delete:
                return TransferAction.Deleting;
            case ArchiveOperation.GetItems:
                return TransferAction.Listing;
            default:
                throw new ZipException("Invalid operation ID.", ArchiveProblemType.InternalError);
        }
    }

    static ArchiveOperation ToArchiveOperation(TransferAction action)
    {
        switch (action)
        {
            case TransferAction.Uploading:
                return ArchiveOperation.Add;
            case TransferAction.Downloading:
                return ArchiveOperation.Extract;
            case TransferAction.Deleting:
                return ArchiveOperation.Delete;
            case TransferAction.Listing:
                return ArchiveOperation.GetItems;
            default:
                throw new ZipException("Invalid action.", ArchiveProblemType.InternalError);
        }
    }

    /// <summary>
    /// CRC-32 is the checksum kind, matching the Crc32 comparison in CompareChecksums.
    /// </summary>
    protected override ChecksumAlgorithm ChecksumAlgorithmKind => ChecksumAlgorithm.CRC32;
    protected override bool SupportsLinks => false;
    protected override bool SupportsDirectories => true;
    protected override bool SupportsEncryption => false;
    protected override string ArchivePath => this.archive.FileName;

    /// <summary>
    /// The path argument is not used; the message is always the same.
    /// </summary>
    protected override string DescribeSelfAddError(string path)
    {
        return "Cannot add the file that represents the ZIP archive itself.";
    }

    protected override string GetEntryName(string path)
    {
        // Trailing separators are trimmed, so "dir/" gives "dir". A path made only of separators
        // trims to empty and is returned as the single DirectorySeparator character.
        var name = this.archive.NormalizeDirectoryPath(path).TrimEnd(SeparatorChars);
        if (name.Length != 0)
            return name;
        return DirectorySeparator.ToString();
    }

    /// <summary>
    /// Nothing is written here; the only step is a cancellation check on the archive.
    /// </summary>
    protected override void SaveArchive()
    {
        this.archive.ThrowIfCancelled();
    }

    protected override Exception TranslateException(Exception exception)
    {
        // Only a ZipException sitting directly as the InnerException with OperationCanceled is
        // rewrapped. Every other case returns null, including a top-level ZipException.
        if (exception == null)
            return null;
        var inner = exception.InnerException as ZipException;
        if (inner != null && inner.ProblemType == ArchiveProblemType.OperationCanceled)
            return new ZipException(inner);
        return null;
    }

    protected override bool CompareChecksums(FileEntry local, FileEntry remote)
    {
        // Both sides must be files: a directory or wrong item type on either side is an internal
        // error. The stored Crc32 of the archive item is compared with a CRC-32 computed from the
        // local file.
        var localItem = local.Item as LocalItem;
        if (localItem == null || localItem.IsDirectory)
            throw new ZipException("Invalid local item to calculate a checksum.", ArchiveProblemType.InternalError);
        var zipItem = remote.Item as ZipItem;
        if (zipItem == null || zipItem.IsDirectory)
            throw new ZipException("Invalid zip item to calculate a checksum.", ArchiveProblemType.InternalError);
        return zipItem.Crc32 == localItem.ComputeCrc32();
    }

    protected override FileEntry ResolveLinkTarget(string linkPath, bool resolveAll, FileEntry currentLink)
    {
        throw new ZipException("ResolveLink method not supported.", ArchiveProblemType.InternalError);
    }

    protected override FileEntry FindItem(string path, FileEntry steppingStone)
    {
        // With no stepping stone, or a virtual one, any found item is returned under the requested
        // path.
        var item = this.archive.FindItem(path, false);
        if (item == null)
            return null;
        if (steppingStone == null || steppingStone.IsVirtual)
            return new FileEntry(item, item.Name, path);
        // Otherwise the stepping stone's own item is reused only if it has the same InternalPath
        // as the found item. A mismatch returns null, as if nothing was found.
        var stone = steppingStone.Item as ZipItem;
        if (stone == null)
            throw new ZipException("Invalid item.", ArchiveProblemType.InternalError);
        if (stone.InternalPath == item.InternalPath)
            return new FileEntry(stone, stone.Name, path);
        return null;
    }

    protected override int ExtractItems(EntryNode node, bool process)
    {
        // With process false this only counts the directory's items and adds nothing.
        var items = this.archive.GetItemsByDirectory(node.EntryPath);
        if (!process)
            return items.Count;

        // State is cloned because SetCurrent below overwrites it to describe each unsupported item
        // for problem reporting. The finally block restores it even if HandleProblem throws.
        var savedState = State.Clone();
        try
        {
            for (var j = 0; j < items.Count; j++)
            {
                // Support is checked only when CheckSupport is on; otherwise every item goes on to
                // the name match.
                if (CheckSupport && !items[j].Header.IsSupported(true))
                {
                    var sourcePath = CombinePath(node.EntryPath, items[j].Name, true);
                    var targetPath = CombinePath(node.DisplayName, items[j].Name, false);
                    State.SetCurrent(items[j], sourcePath, targetPath);

                    // Proprietary encryption gets its own message; every other unsupported header
                    // gets the generic one.
                    var msg = items[j].Header.UsesProprietaryEncryption
                        ? "This file uses PKWARE's proprietary encryption algorithm."
                        : "Item type or compression method or encryption method is not supported.";
                    var exception = CreateProblemException(StringFormatter.Format("Item cannot be extracted ('{0}'): {1}", new object[] { sourcePath, msg }), null, TransferProblemType.UnsupportedFeature);

                    BatchProblemReactions reaction;
                    // Only Fail and Skip are accepted as the configured reaction. Skip is also
                    // passed to HandleProblem as the second reaction value.
                    switch (this.archive.Options.UnsupportedFeatureExtractMode)
                    {
                        case ExtractMode.Fail:
                            reaction = BatchProblemReactions.Fail;
                            break;
                        case ExtractMode.Skip:
                            reaction = BatchProblemReactions.Skip;
                            break;
                        default:
                            throw new ZipException("Invalid ArchiveUnsupportedFeatureExtractMode.", ArchiveProblemType.InternalError);
                    }
                    BatchProblemReactions actualReaction;
                    HandleProblem(exception, TransferProblemType.UnsupportedFeature, node.Entry, null, reaction, BatchProblemReactions.Skip, out actualReaction);
                    // Whatever the reaction, an unsupported item is not added as an entry in this
                    // loop.
                    continue;
                }

                // Items that need matching and fail the node's source matcher are skipped.
                if (NeedsMatch(items[j], true) && !node.Matcher.IsMatch(items[j].Path, MatchContext, ChannelType.Source))
                    continue;

                AddEntry(node, CreateFileEntry(items[j]));
            }
        }
        finally
        {
            State = savedState;
        }
        // The count includes skipped and filtered items, so it equals the value returned in
        // counting mode.
        return items.Count;
    }

    protected override char DirectorySeparator => ArgumentValidator.DirectorySeparator;
    protected override char AltDirectorySeparator => ArgumentValidator.AltDirectorySeparator;
    protected override char[] PathChars => this.archive.Options.PathChars;

    protected override bool CanCreateDirectories()
    {
        return true;
    }

    protected override Exception CreateException(string message)
    {
        return new ZipException(message);
    }

    protected override Exception CreateItemNotFoundException(string message)
    {
        return new ZipException(message, ArchiveProblemType.ItemNotFound);
    }

    protected override Exception CreateProblemException(string message, Exception innerException, TransferProblemType problemType)
    {
        // Walks the whole inner-exception chain, passing over ZipExceptions of other types. The
        // first one marking corruption, a CRC failure or a bad password keeps its own problem
        // type.
        for (var inner = innerException; inner != null; inner = inner.InnerException)
        {
            var zipException = inner as ZipException;
            if (zipException == null)
                continue;
            var type = zipException.ProblemType;
            if (type == ArchiveProblemType.CorruptedArchive || type == ArchiveProblemType.CrcCheckFailed || type == ArchiveProblemType.IncorrectPasswordOrCorruptedData)
                return new ZipException(message, innerException, zipException.ProblemType, State.ItemPath, State.TargetPath);
        }
        // Otherwise the TransferProblemType is converted by a numeric cast, so the two enums are
        // matched by value, not by name.
        return new ZipException(message, innerException, (ArchiveProblemType)problemType, State.ItemPath, State.TargetPath);
    }

    protected override void CreateDirectory(string path)
    {
        // Unless AlwaysAddDirectories is set, no directory entry is created while the current
        // node's entry is a file.
        if (!this.archive.Options.AlwaysAddDirectories)
        {
            var node = GetCurrentNode();
            if (node != null && node.Entry.IsFile)
                return;
        }
        this.archive.CreateDirectoryEntry(path, State.TargetPath, ArchiveAccess.Default);
    }

    protected override long AddFile(FileEntry source, FileEntry target, string sourcePath, string targetPath, bool overwrite)
    {
        try
        {
            // When overwriting, the existing target must be a non-directory ZipItem. Its entry is
            // deleted first, with false as the flag, and then the new data is written.
            if (overwrite)
            {
                var item = target.Item as ZipItem;
                if (item == null || item.IsDirectory)
                    throw new ZipException("Invalid item to compress.", ArchiveProblemType.InternalError);
                this.archive.DeleteItemEntry(item, false);
            }
            return this.archive.WriteFileEntry(sourcePath, targetPath, new ZipProgressChangedEventArgs(ArchiveOperation.Add, ArchiveOperationStep.FileDataBlockProcessed, targetPath, sourcePath, source.Length, source.LastWriteTime, 0L, State.TotalFiles, State.ProcessedFiles, State.TotalBytes, State.ProcessedBytes, State.CurrentBytes));
        }
        catch (UnauthorizedAccessException e)
        {
            throw new ScanException(StringFormatter.Format("Cannot add file ('{0}'). " + e.Message, new object[] { targetPath }), e);
        }
        catch (IOException e)
        {
            throw new ScanException(StringFormatter.Format("Cannot add file ('{0}'). " + e.Message, new object[] { targetPath }), e);
        }
    }

    protected override long AppendFileData(FileEntry source, FileEntry target, string sourcePath, string targetPath, long offset, long length)
    {
        throw new ZipException("Appending data to archive items is not supported.", ArchiveProblemType.InternalError);
    }

    protected override long ExtractFile(FileEntry source, FileEntry target, string sourcePath, string targetPath, bool overwrite)
    {
        try
        {
            var item = source.Item as ZipItem;
            if (item == null || item.IsDirectory)
                throw new ZipException("Invalid item to extract.", ArchiveProblemType.InternalError);
            // A missing LastWriteTime is reported as DateTime.MinValue in the progress template.
            return this.archive.WriteItemToFile(item, targetPath, new ZipProgressChangedEventArgs(ArchiveOperation.Extract, ArchiveOperationStep.FileDataBlockProcessed, sourcePath, targetPath, item.Length, item.LastWriteTime ?? DateTime.MinValue, 0L, State.TotalFiles, State.ProcessedFiles, State.TotalBytes, State.ProcessedBytes, State.CurrentBytes));
        }
        catch (UnauthorizedAccessException e)
        {
            throw new ScanException(StringFormatter.Format("Cannot extract file ('{0}'). " + e.Message, new object[] { sourcePath }), e);
        }
        catch (IOException e)
        {
            throw new ScanException(StringFormatter.Format("Cannot extract file ('{0}'). " + e.Message, new object[] { sourcePath }), e);
        }
        catch (ZipException e)
        {
            if (e.ProblemType == ArchiveProblemType.CorruptedArchive
                || e.ProblemType == ArchiveProblemType.IncorrectPasswordOrCorruptedData
                || e.ProblemType == ArchiveProblemType.CrcCheckFailed)
                throw new ScanException(StringFormatter.Format("Cannot extract file ('{0}'). " + e.Message, new object[] { sourcePath }), e);
            throw;
        }
    }

    protected override long AppendItemData(FileEntry source, FileEntry target, string sourcePath, string targetPath, long offset, long length)
    {
        throw new ZipException("Appending data from archive items is not supported.", ArchiveProblemType.InternalError);
    }

    protected override void RemoveItem(FileEntry entry, string path)
    {
        var item = entry.Item as ZipItem;
        if (item == null)
            throw new ZipException("Invalid item to extract.", ArchiveProblemType.InternalError);
        // The deletion flag is true only when the whole transfer is a Deleting action. Removals
        // during other actions pass false.
        this.archive.DeleteItemEntry(item, State.Action == TransferAction.Deleting);
    }

    protected override void ReactToProblem(ProblemReport report, FileEntry source, FileEntry target)
    {
        // With no handler attached, the report is left exactly as received.
        if (!this.archive.HasProblemDetectedHandler)
            return;

        // Exceptions that are not ZipExceptions reach the event as null.
        var exception = report.Exception as ZipException;
        long sourceLength, targetLength;
        DateTime sourceTime, targetTime;
        // A missing source or target is reported with a length of -1 and a time of
        // DateTime.MinValue.
        if (source == null)
        {
            sourceLength = -1L;
            sourceTime = DateTime.MinValue;
        }
        else
        {
            sourceLength = source.Length;
            sourceTime = source.LastWriteTime ?? DateTime.MinValue;
        }
        if (target == null)
        {
            targetLength = -1L;
            targetTime = DateTime.MinValue;
        }
        else
        {
            targetLength = target.Length;
            targetTime = target.LastWriteTime ?? DateTime.MinValue;
        }

        // Custom path characters are reported only when set; otherwise the base defaults are used.
        var args = new ZipProblemDetectedEventArgs(exception, report, ToArchiveOperation(State.Action), sourceLength, sourceTime, targetLength, targetTime, HasCustomPathChars ? PathChars : TransferProviderBase.DefaultPathChars);
        // The handler's choices are read back right after this call. Progress, by contrast, uses
        // the async invoke and reads nothing back.
        this.archive.InvokeMarshaled<ZipProblemDetectedEventArgs>(this.archive.RaiseProblemDetected, args);
        // The handler's Action is cast by value to a batch reaction, and its NewName is copied
        // into the report.
        report.Reaction = (BatchProblemReactions)args.Action;
        report.NewName = args.NewName;
    }

    protected override void ReportProgress(OpCode opCode)
    {
        // The base method always runs first, even when no handler is attached or the opcode is
        // None.
        base.ReportProgress(opCode);
        if (!this.archive.HasProgressChangedHandler || opCode == OpCode.None)
            return;

        // The OpCode is cast by value to an ArchiveOperationStep. The archive size is filled in
        // only for file processed, deleted or failed steps, and stays 0 for all other steps.
        var step = (ArchiveOperationStep)opCode;
        long size = 0L;
        if (step == ArchiveOperationStep.FileProcessed || step == ArchiveOperationStep.FileDeleted || step == ArchiveOperationStep.FileProcessingFailed)
            size = this.archive.ArchiveSize;

        var args = new ZipProgressChangedEventArgs(ToArchiveOperation(State.Action), step, State.ItemPath, State.TargetPath, State.SourceEntry.Length, State.SourceEntry.LastWriteTime ?? DateTime.MinValue, size, State.TotalFiles, State.ProcessedFiles, State.TotalBytes, State.ProcessedBytes, State.CurrentBytes);
        this.archive.InvokeMarshaledAsync<ZipProgressChangedEventArgs>(this.archive.RaiseProgressChanged, args);
    }

    protected override object UserState => null;
    protected override bool SupportsAttributes => false;
    protected override bool SupportsTimestamps => false;
    protected override bool SupportsStreaming => false;

    /// <summary>
    /// These three setters throw unconditionally. The flags above report false for attributes,
    /// timestamps and streaming.
    /// </summary>
    protected override void SetItemAttributes(object value)
    {
        throw new NotSupportedException();
    }

    protected override void SetItemTimes(object value)
    {
        throw new NotSupportedException();
    }

    protected override void SetItemData(object value)
    {
        throw new NotSupportedException();
    }
}
