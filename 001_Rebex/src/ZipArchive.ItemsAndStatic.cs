/*
 * Copies an archive's entries into a new archive with encryption added or removed, answers item
 * queries, saves or closes the archive, and provides static one-shot helpers that work on a ZIP
 * file path. Encrypted and decrypted copies open a second ZipArchive in Create mode, point its
 * fileHeader at each live source entry, add that entry's stream, and then save. Item queries build
 * an entry list and pass it to BuildItemCollection, which runs under the
 * EnsureNotBusy/EndOperation pair. Static helpers validate their strings, open a ZipArchive inside
 * a using block, call one instance method and let disposal release the file. Deprecated overloads
 * convert LegacyTraversalMode with ArgumentValidator2.ConvertFileMode and pass true as the
 * obsolete flag to the shared core.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

using Rebex.IO.Compression;

#endregion


internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>
{

    /// <summary>
    /// Writes a new archive at encryptedZipFile that holds every live entry of this one and takes
    /// this archive's Password and Encryption, so callers must set both before calling, as
    /// EncryptArchive does.
    /// </summary>
    private void WriteEncryptedCopy(string encryptedZipFile)
    {
        // The check covers every entry, deleted ones included, and runs before the target archive
        // is constructed, so an already encrypted item stops the call before any output file is
        // opened.
        for (int i = 0; i < archiveContext.Items.Count; i++)
        {
            if (archiveContext.Items[i].IsEncrypted)
                throw new InvalidOperationException("One or more items are encrypted already.");
        }

        using (ZipArchive archive = new ZipArchive(encryptedZipFile, ArchiveOpenMode.Create, AccessMode2.ReadWrite))
        {
            // The target takes its password, algorithm and comment rule from this archive rather
            // than from parameters.
            archive.Password = Password;
            archive.Encryption = Encryption;
            archive.Options.CommentRule = Options.CommentRule;
            // The target's content is written by the explicit Save call after the loop, not as
            // each stream is added.
            archive.CurrentState = ArchiveState.Delayed;

            for (int i = 0; i < archiveContext.Items.Count; i++)
            {
                ZipEntry header = archiveContext.Items[i];

                if (header.Exists && !header.IsDeleted)
                {
                    // The target's fileHeader is reassigned to the current source entry
                    // immediately before each AddStream call, so the header and its stream are
                    // handed over as a pair.
                    archive.fileHeader = header;
                    // Each entry is copied through its raw stream, so stored bytes are copied
                    // without decompressing; only live entries (existing and not deleted) are
                    // copied.
                    archive.AddStream(this.OpenRawStream(header), header.NativePath);
                }
            }

            archive.Save();
        }
    }

    /// <summary>
    /// Writes a new unencrypted archive at decryptedZipFile from this one, reading each live item
    /// through OpenDataStream with this archive's Password. Unlike the encrypted copy, it walks
    /// ZipItem objects from GetItems and names each target entry by item.Path instead of
    /// NativePath.
    /// </summary>
    private void WriteDecryptedCopy(string decryptedZipFile)
    {
        // Scans the items until the first encrypted one; an archive with no encrypted item is
        // rejected before the target file is created.
        bool isEncrypted = false;

        for (int i = 0; i < archiveContext.Items.Count; i++)
        {
            if (archiveContext.Items[i].IsEncrypted)
            {
                isEncrypted = true;
                break;
            }
        }

        if (!isEncrypted)
            throw new InvalidOperationException("No item is encrypted.");

        using (ZipArchive archive = new ZipArchive(decryptedZipFile, ArchiveOpenMode.Create, AccessMode2.ReadWrite))
        {
            // The target is forced to EncryptionAlgorithm.None, whatever this archive's Encryption
            // holds.
            archive.Encryption = EncryptionAlgorithm.None;
            archive.Options.CommentRule = Options.CommentRule;
            archive.CurrentState = ArchiveState.Delayed;

            foreach (ZipItem item in archiveContext.Items.GetItems())
            {
                if (item.FileHeader.Exists && !item.IsDeleted)
                {
                    archive.fileHeader = item.FileHeader;
                    archive.AddStream(this.OpenDataStream(item, null, Password), item.Path);
                }
            }

            archive.Save();
        }
    }

    /// <summary>
    /// Gets all items from archive.
    /// </summary>
    [Annotation(IsDocumented = true)]
    public ZipItemCollection GetItems2()
    {
        // The null path is replaced by options.PrimarySeparator inside GetItemsInFolderByType, so
        // this returns every item type, traversed recursively from that starting path.
        return this.GetItemsInFolderByType(null, ArchiveMode.Recursive, ItemTypeFilter.All);
    }

    [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use GetItems(string, Rebex.IO.TraversalMode) method instead.", true)]
    public ZipItemCollection GetItemsByMode(string path, LegacyTraversalMode traversalMode)
    {
        return this.GetItemsByModeAndType(path, traversalMode, ItemTypeFilter.All);
    }

    [Annotation(IsDocumented = true)]
    [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use GetItems(string, Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveItemTypes) method instead.", true)]
    public ZipItemCollection GetItemsByModeAndType(string path, LegacyTraversalMode traversalMode, ItemTypeFilter archiveItemTypes)
    {
        // RemoveFile gets the caller's path, which may still be null, because the null replacement
        // comes after this call.
        RemoveFile(path, ArgumentValidator2.ConvertFileMode(traversalMode), archiveItemTypes);

        if (path == null)
        {
            path = options.PrimarySeparator;
        }

        // The obsolete LegacyTraversalMode is converted to ArchiveMode, and the final true selects the
        // legacy traversal behaviour.
        return this.BuildItemCollection(this.CreateEntryList(path, ArgumentValidator2.ConvertFileMode(traversalMode), ArchiveOperation.GetItems, true), archiveItemTypes);
    }

    /// <summary>
    /// Gets all items from archive.
    /// </summary>
    public ZipItemCollection GetItemsInFolder(string path, ArchiveMode traversalMode)
    {
        return this.GetItemsInFolderByType(path, traversalMode, ItemTypeFilter.All);
    }

    /// <summary>
    /// Gets all items from archive.
    /// </summary>
    [Annotation(IsDocumented = true)]
    public ZipItemCollection GetItemsInFolderByType(string path, ArchiveMode traversalMode, ItemTypeFilter archiveItemTypes)
    {
        // RemoveFile gets the raw path and mode before the null path is replaced.
        RemoveFile(path, traversalMode, archiveItemTypes);

        if (path == null)
        {
            // A null path is replaced by options.PrimarySeparator before the entry list is built.
            path = options.PrimarySeparator;
        }

        // False selects the current, non-legacy traversal behaviour of CreateEntryList.
        return this.BuildItemCollection(this.CreateEntryList(path, traversalMode, ArchiveOperation.GetItems, false), archiveItemTypes);
    }

    /// <summary>
    /// Gets all items from the archive.
    /// </summary>
    public ZipItemCollection GetItemsMatching(FileSet mask)
    {
        return this.GetItemsMatchingByType(mask, ItemTypeFilter.All);
    }

    [Annotation(IsDocumented = true)]
    public ZipItemCollection GetItemsMatchingByType(FileSet mask, ItemTypeFilter archiveItemTypes)
    {
        // The mask goes first to RemoveSet, and WrapSet then turns it into the entry list that is
        // filtered by archiveItemTypes.
        RemoveSet(mask, archiveItemTypes);
        return this.BuildItemCollection(this.WrapSet(mask), archiveItemTypes);
    }

    /// <summary>
    /// Turns a prepared entry list into a ZipItemCollection filtered by item type. The list is
    /// built by the caller before this runs, so only GetItemsOfKind is inside the busy guard.
    /// EndOperation sits in a finally block, so the busy state is cleared even when filtering
    /// throws.
    /// </summary>
    private ZipItemCollection BuildItemCollection(ItemList items, ItemTypeFilter archiveItemTypes)
    {
        EnsureNotBusy();
        try
        {
            return new ZipArchiveTransfer(this).GetItemsOfKind(items, archiveItemTypes);
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// Normalizes the directory path and looks it up directly in the item store, without the busy
    /// guard that the public queries use.
    /// </summary>
    internal ZipItemCollection GetDirectoryItems(string path)
    {
        string normalizedPath = NormalizeDirectoryPath(path);
        return archiveContext.Items.GetItemsByPath(normalizedPath);
    }



    public void Save2()
    {
        // Auto saves only when the archive was created or its items changed, and then disposes it.
        this.SaveWithAction(ArchiveAction.Auto);
    }

    /// <summary>
    /// Saves and optionally closes the current ZIP archive.
    /// </summary>
    public void SaveWithAction(ArchiveAction archiveSaveAction)
    {
        // The action is validated before the switch; a value that passes validation but has no
        // case below ends in the ZipException of the default branch.
        ArgumentValidator2.ValidateSeekMode(archiveSaveAction, "action");

        switch (archiveSaveAction)
        {
            // Close saves nothing and skips the busy check; control falls through to the Dispose
            // call after the switch.
            case ArchiveAction.Close:
                break;

            // Shrink always saves and needs write access. Dispose and EndOperation run in finally,
            // so the archive is disposed and the busy state cleared even when the save throws.
            case ArchiveAction.Shrink:
            {
                if (!canWrite)
                {
                    throw new InvalidOperationException("Cannot save the ZIP archive because it is not open for writing.");
                }

                EnsureNotBusyWithMessage("Cannot close the archive with 'Shrink' action, because another operation is pending.");

                try
                {
                    archiveContext.ApplyOperation(ArchiveOperation.Close, ZipUpdateKind.Save);
                }
                finally
                {
                    Dispose(true);
                    EndOperation();
                }

                // Returning here skips the Dispose call after the switch, which the finally block
                // has already made.
                return;
            }

            case ArchiveAction.Auto:
            {
                // A read-only archive under Auto is only disposed, exactly as with Close.
                if (!canWrite)
                {
                    break;
                }

                EnsureNotBusyWithMessage("Cannot close the archive with 'Auto' action, because another operation is pending.");

                try
                {
                    // Example: an existing archive opened for writing with no item changed has a
                    // State other than Created and Modified false, so nothing is written and it is
                    // only disposed.
                    if (archiveContext.State == ItemState.Created || archiveContext.Items.Modified)
                        archiveContext.ApplyOperation(ArchiveOperation.Close, ZipUpdateKind.Save);
                }
                finally
                {
                    Dispose(true);
                    EndOperation();
                }

                return;
            }

            default:
            {
                throw new ZipException("Invalid ArchiveSaveAction.", ArchiveProblemType.InternalError);
            }
        }

        Dispose(true);
    }

    /// <summary>
    /// Releases the resources used by the <see cref="ZipArchive"/>.
    /// </summary>
    /// <param name="disposing">
    /// true to release both managed and unmanaged resources; false to releases only unmanaged resources.
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
        // Monitor.Enter with a lockTaken flag lets the finally block release syncRoot only when
        // the lock was actually acquired.
        object mutexLockObject = syncRoot;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(mutexLockObject, ref lockTaken);
            {
                // Repeated calls return here, so SaveWithAction disposing the archive and a
                // surrounding using block disposing it again do no harm.
                if (isDisposed)
                    return;

                // The flag is set before the stream is closed, so even if Close throws, a later
                // call returns at the check above.
                isDisposed = true;
                // With disposing false, only the flag is set; the stream stays open and nothing is
                // released.
                if (disposing)
                {
                    this.archiveStream.Close();
                    // ReleaseResources is skipped while hasPendingChanges is true; the archive
                    // stream is closed either way.
                    if (!hasPendingChanges)
                    {
                        ReleaseResources();
                    }
                }
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(mutexLockObject);
            }
        }
    }

    /// <summary>
    /// The using blocks in the static helpers end here, which disposes without saving; changes are
    /// written only through SaveWithAction or Save.
    /// </summary>
    void IDisposable.Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Encrypts a whole ZIP file into a second file. Both paths must be non-null and not blank
    /// after Trim; the password is checked only for null and empty, so a password of spaces is
    /// accepted. The source is opened read-only and must contain no encrypted item.
    /// </summary>
    public static void EncryptArchive(string zipFileToEncrypt, string encryptedZipFile, string password, EncryptionAlgorithm algorithm)
    {
        if (zipFileToEncrypt == null)
            throw new ArgumentNullException("zipFileToEncrypt", "Path cannot be null.");
        if (zipFileToEncrypt.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", "zipFileToEncrypt");
        if (encryptedZipFile == null)
            throw new ArgumentNullException("encryptedZipFile", "Path cannot be null.");
        if (encryptedZipFile.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", "encryptedZipFile");
        if (password == null)
            throw new ArgumentNullException("password", "Password cannot be null.");
        if (password.Length == 0)
            throw new ArgumentException("Password cannot be empty.", "password");

        // The algorithm is validated before any archive is opened.
        ValidateEncryption(algorithm, "algorithm", false);

        using (ZipArchive archive = new ZipArchive(zipFileToEncrypt, ArchiveOpenMode.Open, AccessMode2.Read))
        {
            // Password and Encryption are set on the source because WriteEncryptedCopy copies them
            // from there to the new archive.
            archive.Password = password;
            archive.Encryption = algorithm;
            archive.CurrentState = ArchiveState.Immediate;
            archive.WriteEncryptedCopy(encryptedZipFile);
        }
    }

    /// <summary>
    /// Decrypts every item of a ZIP file into a second file using one password. The source must
    /// contain at least one encrypted item, or WriteDecryptedCopy throws.
    /// </summary>
    public static void DecryptArchive(string zipFileToDecrypt, string decryptedZipFile, string password)
    {
        if (zipFileToDecrypt == null)
            throw new ArgumentNullException("zipFileToEncrypt", "Path cannot be null.");
        if (zipFileToDecrypt.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", "zipFileToEncrypt");
        if (decryptedZipFile == null)
            throw new ArgumentNullException("encryptedZipFile", "Path cannot be null.");
        if (decryptedZipFile.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", "encryptedZipFile");
        if (password == null)
            throw new ArgumentNullException("password", "Password cannot be null.");
        if (password.Length == 0)
            throw new ArgumentException("Password cannot be empty.", "password");

        using (ZipArchive archive = new ZipArchive(zipFileToDecrypt, ArchiveOpenMode.Open, AccessMode2.Read))
        {
            archive.Password = password;
            // The source archive is only read; the output is written by the new archive that
            // WriteDecryptedCopy creates.
            archive.CurrentState = ArchiveState.Immediate;
            archive.WriteDecryptedCopy(decryptedZipFile);
        }
    }

    /// <summary>
    /// Checks both paths for null and blank, and checks archiveDirectoryPath against the default
    /// options' InvalidChars, then opens the archive for read and write and calls CreateDirectory
    /// with that path.
    /// </summary>
    public static void ExtractAll2(string zipFilePath, string archiveDirectoryPath)
    {
        if (zipFilePath == null)
            throw new ArgumentNullException("zipFilePath", "Path cannot be null.");
        if (zipFilePath.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", "zipFilePath");
        if (archiveDirectoryPath == null)
            throw new ArgumentNullException("archiveDirectoryPath", "Path cannot be null.");
        if (archiveDirectoryPath.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", "archiveDirectoryPath");
        if (archiveDirectoryPath.IndexOfAny(ArchiveOptions.CreateDefault().InvalidChars) >= 0)
            throw new ArgumentException("Illegal characters in path.", "archiveDirectoryPath");

        using (ZipArchive archive = new ZipArchive(zipFilePath, ArchiveOpenMode.Open, AccessMode2.ReadWrite))
        {
            archive.CreateDirectory(archiveDirectoryPath);
        }
    }

    /// <summary>
    /// Uses MatchFilesShallow and Auto as defaults. Delete13, Delete11 and Delete10 reach
    /// DeleteCore through Delete8 with the obsolete flag false, while Delete12 goes through Delete9
    /// with it true.
    /// </summary>
    public static ArchiveOperationResult Delete13(string zipFilePath, string archivePathOrMask)
    {
        return Delete8(zipFilePath, archivePathOrMask, ArchiveMode.MatchFilesShallow, ArchiveAction.Auto);
    }

    [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Delete(string, string, Rebex.IO.TraversalMode) method instead.", true)]
    public static ArchiveOperationResult Delete12(string zipFilePath, string archivePathOrMask, LegacyTraversalMode traversalMode)
    {
        return Delete9(zipFilePath, archivePathOrMask, traversalMode, ArchiveAction.Auto);
    }

    public static ArchiveOperationResult Delete11(string zipFilePath, string archivePathOrMask, ArchiveMode traversalMode)
    {
        return Delete8(zipFilePath, archivePathOrMask, traversalMode, ArchiveAction.Auto);
    }

    public static ArchiveOperationResult Delete10(string zipFilePath, string archivePathOrMask, ArchiveAction action)
    {
        return Delete8(zipFilePath, archivePathOrMask, ArchiveMode.MatchFilesShallow, action);
    }

    [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Delete(string, string, Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true)]
    public static ArchiveOperationResult Delete9(string zipFilePath, string archivePathOrMask, LegacyTraversalMode traversalMode, ArchiveAction action)
    {
        // The legacy traversal mode is converted here, and true is passed as the obsolete flag.
        return DeleteCore(zipFilePath, archivePathOrMask, ArgumentValidator2.ConvertFileMode(traversalMode), action, true);
    }

    public static ArchiveOperationResult Delete8(string zipFilePath, string archivePathOrMask, ArchiveMode traversalMode, ArchiveAction action)
    {
        return DeleteCore(zipFilePath, archivePathOrMask, traversalMode, action, false);
    }

    /// <summary>
    /// Validates the path or mask with the default archive separators and the action, opens the
    /// archive for read and write, and returns DeleteFromPath's result. The archive is disposed
    /// after the result is taken, and the action chooses how the deletion is saved.
    /// </summary>
    private static ArchiveOperationResult DeleteCore(string zipFilePath, string archivePathOrMask, ArchiveMode traversalMode, ArchiveAction action, bool obsoleteMode)
    {
        ValidateArchivePath(zipFilePath, "archivePathOrMask", archivePathOrMask, traversalMode, ArchiveOptions.CreateDefault().Separators);
        ArgumentValidator2.ValidateSeekMode(action, "action");

        using (ZipArchive archive = new ZipArchive(zipFilePath, ArchiveOpenMode.Open, AccessMode2.ReadWrite))
        {
            return archive.DeleteFromPath(archivePathOrMask, traversalMode, action, obsoleteMode);
        }
    }

    /// <summary>
    /// Renames one item inside a ZIP file. Only toPath is checked against InvalidChars; fromPath
    /// has to be non-null and not blank.
    /// </summary>
    public static void RenameItem(string zipFilePath, string fromPath, string toPath)
    {
        if (zipFilePath == null)
            throw new ArgumentNullException("zipFilePath", "Path cannot be null.");
        if (zipFilePath.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", "zipFilePath");
        if (fromPath == null)
            throw new ArgumentNullException("fromPath", "Path cannot be null.");
        if (fromPath.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", "fromPath");
        if (toPath == null)
            throw new ArgumentNullException("toPath", "Path cannot be null.");
        if (toPath.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", "toPath");
        if (toPath.IndexOfAny(ArchiveOptions.CreateDefault().InvalidChars) >= 0)
            throw new ArgumentException("Illegal characters in path.", "toPath");

        using (ZipArchive archive = new ZipArchive(zipFilePath, ArchiveOpenMode.Open, AccessMode2.ReadWrite))
        {
            archive.MoveItem(fromPath, toPath);
        }
    }

    /// <summary>
    /// Uses Recursive, Copy and ThrowException as defaults.
    /// </summary>
    public static ArchiveOperationResult Add4(string zipFilePath, string sourcePathOrMask, string archiveDirectoryPath)
    {
        return Add2(zipFilePath, sourcePathOrMask, archiveDirectoryPath, ArchiveMode.Recursive, TransferMethod.Copy, ActionOnExistingFiles.ThrowException);
    }

    [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Add(string, string, string, Rebex.IO.TraversalMode, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
    public static ArchiveOperationResult Add3(string zipFilePath, string sourcePathOrMask, string archiveDirectoryPath, LegacyTraversalMode traversalMode, LegacyActionOnExisting actionOnExistingFiles)
    {
        // The legacy action enum is cast numerically to ActionOnExistingFiles, and the legacy
        // traversal mode is converted with ConvertFileMode.
        return AddCore(zipFilePath, sourcePathOrMask, archiveDirectoryPath, ArgumentValidator2.ConvertFileMode(traversalMode), TransferMethod.Copy, (ActionOnExistingFiles)actionOnExistingFiles, true);
    }

    public static ArchiveOperationResult Add2(string zipFilePath, string sourcePathOrMask, string archiveDirectoryPath, ArchiveMode traversalMode, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
    {
        return AddCore(zipFilePath, sourcePathOrMask, archiveDirectoryPath, traversalMode, transferMethod, defaultActionOnExistingFiles, false);
    }

    /// <summary>
    /// The source path or mask is validated with PathNormalizer.Separators rather than the archive
    /// separators, because it names files outside the archive. A null archiveDirectoryPath is
    /// allowed, but an empty or blank one is rejected. OpenOrCreate creates the ZIP file when it
    /// does not exist yet.
    /// </summary>
    private static ArchiveOperationResult AddCore(string zipFilePath, string sourcePathOrMask, string archiveDirectoryPath, ArchiveMode traversalMode, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles, bool obsoleteMode)
    {
        ValidateArchivePath(zipFilePath, "sourcePathOrMask", sourcePathOrMask, traversalMode, PathNormalizer.Separators);

        if (archiveDirectoryPath != null)
        {
            if (archiveDirectoryPath.Trim().Length == 0)
                throw new ArgumentException("Path cannot be empty.", "archiveDirectoryPath");
            if (archiveDirectoryPath.IndexOfAny(ArchiveOptions.CreateDefault().InvalidChars) >= 0)
                throw new ArgumentException("Illegal characters in path.", "archiveDirectoryPath");
        }

        ArgumentValidator2.ValidateItemKind(defaultActionOnExistingFiles, "defaultActionOnExistingFiles");

        using (ZipArchive archive = new ZipArchive(zipFilePath, ArchiveOpenMode.OpenOrCreate, AccessMode2.ReadWrite))
        {
            return archive.AddPathInternal(sourcePathOrMask, archiveDirectoryPath, traversalMode, transferMethod, defaultActionOnExistingFiles, obsoleteMode);
        }
    }

    /// <summary>
    /// Extracts the whole archive, starting from the default PrimarySeparator path and traversing
    /// recursively, with Copy and ThrowException as defaults.
    /// </summary>
    public static ArchiveOperationResult Extract7(string zipFilePath, string targetDirectoryPath)
    {
        return Extract5(zipFilePath, targetDirectoryPath, TransferMethod.Copy, ActionOnExistingFiles.ThrowException);
    }

    [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Add(string, string, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
    public static ArchiveOperationResult Extract6(string zipFilePath, string targetDirectoryPath, LegacyActionOnExisting actionOnExistingFiles)
    {
        // Extracts the whole archive using the legacy action value, cast numerically, with the
        // obsolete flag set.
        return ExtractCore(zipFilePath, ArchiveOptions.CreateDefault().PrimarySeparator, targetDirectoryPath, ArchiveMode.Recursive, TransferMethod.Copy, (ActionOnExistingFiles)actionOnExistingFiles, true);
    }

    public static ArchiveOperationResult Extract5(string zipFilePath, string targetDirectoryPath, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
    {
        return ExtractCore(zipFilePath, ArchiveOptions.CreateDefault().PrimarySeparator, targetDirectoryPath, ArchiveMode.Recursive, transferMethod, defaultActionOnExistingFiles, false);
    }

    /// <summary>
    /// Uses Recursive, Copy and ThrowException as defaults for the given path or mask.
    /// </summary>
    public static ArchiveOperationResult Extract4(string zipFilePath, string archivePathOrMask, string targetDirectoryPath)
    {
        return Extract2(zipFilePath, archivePathOrMask, targetDirectoryPath, ArchiveMode.Recursive, TransferMethod.Copy, ActionOnExistingFiles.ThrowException);
    }

    [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Extract(string, string, string, Rebex.IO.TraversalMode, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
    public static ArchiveOperationResult Extract3(string zipFilePath, string archivePathOrMask, string targetDirectoryPath, LegacyTraversalMode traversalMode, LegacyActionOnExisting actionOnExistingFiles)
    {
        return ExtractCore(zipFilePath, archivePathOrMask, targetDirectoryPath, ArgumentValidator2.ConvertFileMode(traversalMode), TransferMethod.Copy, (ActionOnExistingFiles)actionOnExistingFiles, true);
    }

    public static ArchiveOperationResult Extract2(string zipFilePath, string archivePathOrMask, string targetDirectoryPath, ArchiveMode traversalMode, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
    {
        return ExtractCore(zipFilePath, archivePathOrMask, targetDirectoryPath, traversalMode, transferMethod, defaultActionOnExistingFiles, false);
    }

    /// <summary>
    /// Validates the archive path or mask with the default separators and requires a non-blank
    /// target directory, which is not checked against InvalidChars. It opens the archive read-only
    /// and hands off to the instance ExtractCore overload, which takes no ZIP path.
    /// </summary>
    private static ArchiveOperationResult ExtractCore(string zipFilePath, string archivePathOrMask, string targetDirectoryPath, ArchiveMode traversalMode, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles, bool obsoleteMode)
    {
        ValidateArchivePath(zipFilePath, "archivePathOrMask", archivePathOrMask, traversalMode, ArchiveOptions.CreateDefault().Separators);

        if (targetDirectoryPath == null)
            throw new ArgumentNullException("targetDirectoryPath", "Path cannot be null.");
        if (targetDirectoryPath.Trim().Length == 0)
            throw new ArgumentException("Path cannot be empty.", "targetDirectoryPath");

        ArgumentValidator2.ValidateItemKind(defaultActionOnExistingFiles, "defaultActionOnExistingFiles");

        using (ZipArchive archive = new ZipArchive(zipFilePath, ArchiveOpenMode.Open, AccessMode2.Read))
        {
            return archive.ExtractCore(archivePathOrMask, targetDirectoryPath, traversalMode, transferMethod, defaultActionOnExistingFiles, obsoleteMode);
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        // Each enumeration calls GetItems again, so it reflects the item store at the time
        // GetEnumerator is called.
        return archiveContext.Items.GetItems().GetEnumerator();
    }

    public IEnumerator<ZipItem> GetEnumerator()
    {
        // This generic enumerator and the non-generic one above both draw from the same GetItems
        // call.
        return archiveContext.Items.GetItems().GetEnumerator();
    }
}
