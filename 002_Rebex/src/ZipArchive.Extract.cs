/*
 * Adds single files to the archive and extracts archive items to local files or caller streams.
 * Adding picks the compression method, the Zip64 mode, the flags and the version, writes the data
 * through an entry stream, then fills in the header sizes and registers the item. Public extract
 * calls check their arguments, wait for the archive to be idle, run the work, and call
 * MarkOperationEnded in a finally block. Each operation starts a fresh operationResult, which the
 * copy and extract steps add to and which the caller gets back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Rebex;
using Rebex.IO;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>, IEnumerable
{
    /// <summary>
    /// Writes one entry from source, taking its settings either from the archive header (when
    /// HasReader is set) or from this archive's own settings. Any failure is logged and rethrown
    /// unchanged.
    /// </summary>
    private void AddFileToArchive(Stream source, long length, string localPath, string archivePath, EntryLocation location, ArchiveAccess access, ZipProgressChangedEventArgs progress)
    {
        ZipItem item = default(ZipItem);

        try
        {
            int level = this.compressionLevel;
            CompressionMethod defaultMethod = this.compressionMethod;
            EncryptionAlgorithm encryption = this.encryptionAlgorithm;
            EntryOptions zip64Mode = (EntryOptions)this.settings.Zip64Mode;
            CompressionMethod entryMethod = defaultMethod;

            // With a reader, the compression method comes from the header and the Zip64 choice
            // rests only on length. Without one, the method and the threshold for that method
            // decide.
            if (this.HasReader)
            {
                entryMethod = this.archiveHeader.EffectiveCompressionMethod;

                switch ((LevelKind)zip64Mode)
                {
                    case LevelKind.Auto:
                        // Here Auto resolves to Always when the length would not fit the 32-bit
                        // header fields, and to Never otherwise.
                        zip64Mode = (length >= 4294967263L) ? EntryOptions.Always : EntryOptions.Never;
                        break;
                    case LevelKind.Never:
                        if (length >= 4294967263L)
                        {
                            throw new ZipException("Unable to add file without the Zip64 extension (file is too long).", ArchiveProblemType.OperationFailure);
                        }
                        break;
                    case LevelKind.Always:
                        break;
                    default:
                        throw new ZipException("Invalid Zip64Mode.", ArchiveProblemType.InternalError);
                }
            }
            else
            {
                // A compression level of 0 forces stored data, whatever the default method is.
                if (level == 0) entryMethod = CompressionMethod.NoCompression;

                switch ((LevelKind)zip64Mode)
                {
                    case LevelKind.Auto:
                        // With no local path, Auto resolves to Never for any length.
                        if (localPath == null)
                        {
                            zip64Mode = EntryOptions.Never;
                            break;
                        }

                        // Deflate uses a lower length limit than stored data. Example: a length of
                        // 4,294,600,000 becomes Always under Deflate, but stays Auto under
                        // NoCompression. Below the limit, zip64Mode stays Auto and is passed on as
                        // it is.
                        switch (entryMethod)
                        {
                            case CompressionMethod.NoCompression:
                                if (length >= 4294967263L) zip64Mode = EntryOptions.Always;
                                break;

                            case CompressionMethod.Deflate:
                            case CompressionMethod.EnhancedDeflate:
                                if (length >= 4294508512L) zip64Mode = EntryOptions.Always;
                                break;

                            default:
                                throw new ZipException("Invalid compression method.", ArchiveProblemType.InternalError);
                        }
                        break;

                    case LevelKind.Never:
                        // Never mode uses the same limits per method as Auto, but throws instead
                        // of switching to Always.
                        switch (entryMethod)
                        {
                            case CompressionMethod.NoCompression:
                                if (length >= 4294967263L)
                                {
                                    throw new ZipException("Unable to add file without the Zip64 extension (file is too long).", ArchiveProblemType.OperationFailure);
                                }
                                break;

                            case CompressionMethod.Deflate:
                            case CompressionMethod.EnhancedDeflate:
                                if (length >= 4294508512L)
                                {
                                    throw new ZipException("Unable to add file without the Zip64 extension (file is too long).", ArchiveProblemType.OperationFailure);
                                }
                                break;

                            default:
                                throw new ZipException("Invalid compression method.", ArchiveProblemType.InternalError);
                        }
                        break;

                    case LevelKind.Always:
                        break;

                    default:
                        throw new ZipException("Invalid Zip64Mode.", ArchiveProblemType.InternalError);
                }
            }

            EntryFlags flags = 0;
            ZipVersion version;
            FileAttributes attributes;

            if (this.HasReader)
            {
                // The header's Encrypted bit is cleared because the new entry's encryption comes
                // from the encryption value given to CreateEntryStream.
                flags = this.archiveHeader.Flags & ~EntryFlags.Encrypted;
                version = this.archiveHeader.RequiredVersion;
                attributes = (FileAttributes)(int)this.archiveHeader.ExternalAttributes;
            }
            else
            {
                // A stream with no local path gets Normal attributes. Otherwise the attributes are
                // read from the local file.
                attributes = (localPath == null ? FileAttributes.Normal : new LocalItem(localPath).Attributes);

                // The required version rises with the method: 1.0 for stored data, 2.0 for
                // Deflate, 2.1 for EnhancedDeflate. Only the deflate methods carry level flags.
                switch (entryMethod)
                {
                    case CompressionMethod.NoCompression:
                        version = ZipVersion.Version10;
                        break;

                    case CompressionMethod.Deflate:
                        flags = GetCompressionFlags(level);
                        version = ZipVersion.Version20;
                        break;

                    case CompressionMethod.EnhancedDeflate:
                        flags = GetCompressionFlags(level);
                        version = ZipVersion.Version21;
                        break;

                    default:
                        throw new ZipException("Invalid compression method.", ArchiveProblemType.InternalError);
                }
            }

            this.LogFormattedMessage(LogLevel.Debug, "Adding new file to ZIP archive '{0}'.", new object[] { archivePath });
            // The entry is created with provisional values first. Its sizes and CRC are only known
            // after the data is written, and SetSizes sets them later.
            ZipEntry entry = this.archiveCore.AddEntry(archivePath, zip64Mode, location, entryMethod, flags, version, attributes);

            long headerOffset, checksum, uncompressedSize;
            // CreateEntryStream reports through headerOffset where this entry starts in
            // archiveStream. That offset is used later to work out the compressed size.
            using (EntryWriteStream entryStream = this.CreateEntryStream(entry, false, entryMethod, encryption, level, out headerOffset))
            { // read file and store it in new archive
                this.CopyStream(source, entryStream, progress);

                // The uncompressed size is read from the header when copying with a reader, and
                // from archiveLength otherwise.
                if (this.HasReader) uncompressedSize = this.archiveHeader.UncompressedSize;
                else uncompressedSize = this.archiveLength;

                // The checksum is read inside the using block, while the stream is still open.
                checksum = entryStream.Checksum;
            }

            // finalizes the header values
            entry.SetSizes(zip64Mode, (uint)checksum, this.archiveStream.Position - headerOffset, uncompressedSize);

            // The item is only registered once its header values are final, so a failure above
            // leaves no registered item.
            item = this.archiveCore.RegisterItem(entry, access);

            // In Verify mode, the new item is extracted again into Stream.Null with verification
            // turned on. This checks the CRC without writing any output.
            if (this.settings.CheckMode == ItemStatus.Verify)
            {
                this.LogMessage(LogLevel.Debug, "Checking CRC of newly added file.");
                this.WriteItem(item, Stream.Null, localPath, this.operationPassword, true, null);
            }

            // These totals add up across calls until operationResult is replaced by a new result.
            this.operationResult.FilesAffected++;
            this.operationResult.FilesCompressedLength += entry.CompressedSize;
            this.operationResult.FilesUncompressedLength += entry.UncompressedSize;
        }
        catch (Exception error)
        {
            this.LogException(error);
            throw;
        }
    }

    /// <summary>
    /// Maps a compression level to the deflate option flags. Levels 0 and 1 (and any negative
    /// level) get both flags, 2 and 3 get FastCompression, 4 to 7 get no flags, and 8 or more gets
    /// MaximumCompression. Example: level 6 returns 0.
    /// </summary>
    private static EntryFlags GetCompressionFlags(int level)
    {
        if (level <= 1) return EntryFlags.MaximumCompression | EntryFlags.FastCompression;
        if (level <= 3) return EntryFlags.FastCompression;
        if (level <= 7) return 0;
        return EntryFlags.MaximumCompression;
    }

    [InputFlag(Enabled = true)]
    public ArchiveOperationResult ExtractFile(string archiveFilePath, string targetPath)
    {
        // When no policy is given, an existing target file causes ThrowException.
        return this.ExtractFile(archiveFilePath, targetPath, ListingFormat.ThrowException);
    }

    [InputFlag(Enabled = true)]
    public ArchiveOperationResult ExtractFile(string archiveFilePath, string targetPath, ListingFormat actionOnExistingFiles)
    {
        // Arguments are checked before WaitForIdle, so bad input fails without waiting for a
        // running operation.
        this.ValidateExtractFileArguments(archiveFilePath, targetPath, actionOnExistingFiles);
        return ExtractItemToFile(archiveFilePath, targetPath, actionOnExistingFiles);
    }

    /// <summary>
    /// Looks up one file item and writes it to a local path. It holds the idle/busy state from
    /// WaitForIdle until MarkOperationEnded runs in the finally block, even when it throws.
    /// </summary>
    private ArchiveOperationResult ExtractItemToFile(string archiveFilePath, string targetPath, ListingFormat actionOnExistingFiles)
    {
        ZipItem item = default(ZipItem);

        this.WaitForIdle();
        try
        {
            targetPath = PathNormalizer.NormalizeLocalPath(targetPath);
            // The archive path is normalized before the lookup, so Find works on the same path
            // form that the item list uses.
            archiveFilePath = this.NormalizeDirectoryPath(archiveFilePath);
            item = this.archiveCore.Items.Find(archiveFilePath);

            // A missing item, a directory and any other non-file item each fail in their own way.
            // Only regular files can go on to be written.
            if (item == null) throw new ZipException(StringFormatter.Format("Could not find a part of the archive path ('{0}').", new object[] { archiveFilePath }), ArchiveProblemType.ItemNotFound, archiveFilePath, targetPath);
            if (item.IsDirectory) throw new InvalidOperationException(StringFormatter.Format("Cannot extract directory to a file ('{0}'). Use the ZipArchive.Extract method instead.", new object[] { archiveFilePath }));
            if (!item.IsFile) throw new InvalidOperationException(StringFormatter.Format("Cannot extract item other than file to a file ('{0}').", new object[] { archiveFilePath }));
            // A target that ends with the directory separator is treated as a folder, so the
            // item's name is added. Example: "out/" with item name "a.txt" becomes "out/a.txt".
            if (targetPath[targetPath.Length - 1] == this.Options.DirectorySeparator[0]) targetPath += item.Name;
            // targetPath is passed by reference, so a name changed by the Rename policy shows up
            // here.
            return this.WriteItemToFile(item, ref targetPath, actionOnExistingFiles);
        }
        finally
        {
            this.MarkOperationEnded();
        }
    }

    /// <summary>
    /// The while loop works as an if: its body always returns or throws, so it runs at most once. A
    /// disposed archive skips the body and gets ObjectDisposedException.
    /// </summary>
    private void ValidateExtractFileArguments(string archiveFilePath, string targetPath, ListingFormat actionOnExistingFiles)
    {
        while (!this.isDisposed)
        {
            if (archiveFilePath == null) throw new ArgumentNullException("archiveFilePath", "Path cannot be null.");
            // Paths made only of whitespace are rejected the same way as empty ones.
            if (archiveFilePath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", "archiveFilePath");
            if (targetPath == null) throw new ArgumentNullException("targetPath", "Path cannot be null.");
            if (targetPath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", "targetPath");

            EnumValidator.ValidateMethodKind(actionOnExistingFiles, "defaultActionOnExistingFiles");
            return;
        }
        throw new ObjectDisposedException(ArchiveName, "ZipArchive object was already disposed.");
    }

    [InputFlag(Enabled = true)]
    public ArchiveOperationResult ExtractFileToStream(string archiveFilePath, Stream outputStream)
    {
        this.ValidateExtractStreamArguments(archiveFilePath, outputStream);
        return ExtractItemToStream(archiveFilePath, outputStream);
    }

    /// <summary>
    /// Works like ExtractItemToFile but writes to the caller's stream. There is no existing-file
    /// policy and no target path.
    /// </summary>
    private ArchiveOperationResult ExtractItemToStream(string archiveFilePath, Stream outputStream)
    {
        this.WaitForIdle();
        try
        {
            archiveFilePath = this.NormalizeDirectoryPath(archiveFilePath);
            ZipItem item = this.archiveCore.Items.Find(archiveFilePath);

            if (item == null) throw new ZipException(StringFormatter.Format("Could not find a part of the archive path ('{0}').", new object[] { archiveFilePath }), ArchiveProblemType.ItemNotFound, archiveFilePath, null);
            if (item.IsDirectory) throw new InvalidOperationException(StringFormatter.Format("Cannot extract directory to a file ('{0}'). Use the ZipArchive.Extract method instead.", new object[] { archiveFilePath }));
            if (!item.IsFile) throw new InvalidOperationException(StringFormatter.Format("Cannot extract item other than file to a file ('{0}').", new object[] { archiveFilePath }));

            return this.WriteItemToStream(item, outputStream);
        }
        finally
        {
            this.MarkOperationEnded();
        }
    }

    /// <summary>
    /// Runs at most once, like ValidateExtractFileArguments. The stream must be writable, because
    /// the item's data is written straight into it.
    /// </summary>
    private void ValidateExtractStreamArguments(string archiveFilePath, Stream outputStream)
    {
        while (!this.isDisposed)
        {
            if (archiveFilePath == null) throw new ArgumentNullException("archiveFilePath", "Path cannot be null.");
            if (archiveFilePath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", "archiveFilePath");
            if (outputStream == null) throw new ArgumentNullException("outputStream", "Stream cannot be null.");
            if (!outputStream.CanWrite) throw new InvalidOperationException("Output stream is not opened for writing.");
            return;
        }
        throw new ObjectDisposedException(ArchiveName, "ZipArchive object was already disposed.");
    }

    /// <summary>
    /// Extracts everything from Options.RootPath, recursively, by copying, and throws if a target
    /// file already exists.
    /// </summary>
    public ArchiveOperationResult ExtractAll6(string targetDirectory)
    {
        return this.Extract8(this.Options.RootPath, targetDirectory, TransferMode.Recursive, DataType.Copy, ListingFormat.ThrowException);
    }

    [Obsolete("This method overload has been deprecated and will be removed. Use ExtractAll(string, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public ArchiveOperationResult ExtractAll5(string targetDirectory, LegacyActionOnExisting actionOnExistingFiles)
    {
        // The legacy overloads cast LegacyActionOnExisting straight to ListingFormat. They pass
        // legacy = true so that CreateItemCollection builds the item list in its legacy way.
        return this.ExtractCore(this.Options.RootPath, targetDirectory, TransferMode.Recursive, DataType.Copy, (ListingFormat)actionOnExistingFiles, true);
    }

    public ArchiveOperationResult ExtractAll4(string targetDirectory, ListingFormat actionOnExistingFiles)
    {
        return this.Extract8(this.Options.RootPath, targetDirectory, TransferMode.Recursive, DataType.Copy, actionOnExistingFiles);
    }

    public ArchiveOperationResult ExtractAll3(string targetDirectory, DataType transferMethod, ListingFormat actionOnExistingFiles)
    {
        return this.Extract8(this.Options.RootPath, targetDirectory, TransferMode.Recursive, transferMethod, actionOnExistingFiles);
    }

    public ArchiveOperationResult Extract14(string sourcePath, string targetDirectory)
    {
        return this.Extract8(sourcePath, targetDirectory, TransferMode.Recursive, DataType.Copy, ListingFormat.ThrowException);
    }

    [Obsolete("This method overload has been deprecated and will be removed. Use Extract(Rebex.IO.FileSet, string) method instead.", true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public ArchiveOperationResult Extract13(PathCollection set, string targetDirectory)
    {
        // Uses the default ThrowException policy through Extract10.
        return this.Extract10(set, targetDirectory, LegacyActionOnExisting.ThrowException);
    }

    public ArchiveOperationResult Extract12(FileSet set, string targetDirectory)
    {
        return this.ExtractFileSet(set, targetDirectory, DataType.Copy, ListingFormat.ThrowException);
    }

    public ArchiveOperationResult Extract11(string sourcePath, string targetDirectory, TransferMode mode)
    {
        return this.Extract8(sourcePath, targetDirectory, mode, DataType.Copy, ListingFormat.ThrowException);
    }

    [InputFlag(Enabled = true)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Extract(Rebex.IO.FileSet, string, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public ArchiveOperationResult Extract10(PathCollection set, string targetDirectory, LegacyActionOnExisting actionOnExistingFiles)
    {
        // The PathCollection set is validated and then collected into a request by CollectItems.
        // The FileSet overloads use WrapItemSource instead.
        this.ValidateExtractFileSet(set, targetDirectory, DataType.Copy, (ListingFormat)actionOnExistingFiles);
        ArchiveRequest request = this.CollectItems(set, ArchiveOperation.Extract);
        return this.RunOperation(request, targetDirectory, DataType.Copy, (ListingFormat)actionOnExistingFiles);
    }

    [InputFlag(Enabled = true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use Extract(string, string, Rebex.IO.TraversalMode, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
    public ArchiveOperationResult Extract9(string sourcePath, string targetDirectory, LegacyTraversalMode traversalMode, LegacyActionOnExisting actionOnExistingFiles)
    {
        // The legacy traversal mode is mapped to TransferMode before the shared extract path runs.
        return this.ExtractCore(sourcePath, targetDirectory, EnumValidator.MapOperationMode(traversalMode), DataType.Copy, (ListingFormat)actionOnExistingFiles, true);
    }

    [InputFlag(Enabled = true)]
    public ArchiveOperationResult Extract8(string sourcePath, string targetDirectory, TransferMode mode, DataType transferMethod, ListingFormat actionOnExistingFiles)
    {
        return this.ExtractCore(sourcePath, targetDirectory, mode, transferMethod, actionOnExistingFiles, false);
    }

    [InputFlag(Enabled = true)]
    private ArchiveOperationResult ExtractCore(string sourcePath, string targetDirectory, TransferMode mode, DataType transferMethod, ListingFormat actionOnExistingFiles, bool legacy)
    {
        this.ValidateExtractRequest(sourcePath, targetDirectory, mode, transferMethod, actionOnExistingFiles);
        ArchiveRequest request = this.CreateItemCollection(sourcePath, mode, ArchiveOperation.Extract, legacy);
        return this.RunOperation(request, targetDirectory, transferMethod, actionOnExistingFiles);
    }

    [InputFlag(Enabled = true)]
    public ArchiveOperationResult ExtractFileSet(FileSet set, string targetDirectory, DataType transferMethod, ListingFormat actionOnExistingFiles)
    {
        this.ValidateExtractSet(set, targetDirectory, transferMethod, actionOnExistingFiles);
        ArchiveRequest request = this.WrapItemSource(set);
        return this.RunOperation(request, targetDirectory, transferMethod, actionOnExistingFiles);
    }

    /// <summary>
    /// Resets operationResult, then lets a new ZipArchiveTransfer do the extraction, which adds to
    /// that result. The result is captured before MarkOperationEnded runs in the finally block.
    /// </summary>
    private ArchiveOperationResult RunOperation(ArchiveRequest request, string targetDirectory, DataType transferMethod, ListingFormat actionOnExistingFiles)
    {
        ArchiveOperationResult result = default(ArchiveOperationResult);

        this.WaitForIdle();
        try
        {
            this.operationResult = (new ArchiveOperationResult());
            new ZipArchiveTransfer(this).ExecuteArchiveOperation(ArchiveOperation.Extract, request, targetDirectory, transferMethod, actionOnExistingFiles);

            result = this.operationResult;
        }
        finally
        {
            this.MarkOperationEnded();
        }

        return result;
    }

    /// <summary>
    /// Writes one item to a file under the given existing-file policy. A skip, a missing password
    /// or a Rename retry all return the fresh (empty) result with no data written. After a
    /// successful write, the item's attributes are applied to the file.
    /// </summary>
    internal ArchiveOperationResult WriteItemToFile(ZipItem item, ref string targetPath, ListingFormat actionOnExistingFiles)
    {
        FileMode mode = default(FileMode);
        string password;

        this.operationResult = (new ArchiveOperationResult());

        this.ReportProgress(ArchiveOperation.Extract, ArchiveOperationStep.FileChecking, item.Path, targetPath, -1, null, 0);
        // FileChecking progress is reported, and EnsureExtractable is called, before any file is
        // opened.
        item.EnsureExtractable(targetPath);

        switch (actionOnExistingFiles)
        {
            case ListingFormat.ThrowException:
            case ListingFormat.SkipExisting:
            case ListingFormat.Rename:
                // These three policies open with CreateNew, so an existing file shows up as an
                // IOException when opening. The catch below then skips, renames or reports it.
                mode = FileMode.CreateNew;
                break;

            // These policies compare with the local file first and return early when it already
            // matches. Otherwise they overwrite with FileMode.Create.
            case ListingFormat.OverwriteOlder:
            case ListingFormat.OverwriteDifferentSize:
            case ListingFormat.OverwriteDifferentChecksum:
                LocalItem localItem = new LocalItem(targetPath);
                if (localItem.Exists)
                {
                    switch (actionOnExistingFiles)
                    {
                        case ListingFormat.OverwriteDifferentChecksum:
                            // An equal length and an equal CRC both count as a match. Comparing
                            // lengths first avoids working out the local CRC when the sizes
                            // already differ.
                            if (((item.Length == localItem.Length) && (item.Crc32 == localItem.GetCrc32())))
                                return this.operationResult;
                            break;
                        case ListingFormat.OverwriteDifferentSize:
                            if ((item.Length == localItem.Length))
                                return this.operationResult;
                            break;
                        case ListingFormat.OverwriteOlder:
                            // The local file is kept when the archive item is not newer (the
                            // comparison is 0 or less). If either time is missing, the comparison
                            // has no value and the file is overwritten.
                            int? compared = ArgumentValidator.CompareTimes(item.LastWriteTime, localItem.LastWriteTime, ProgressStage.Start);
                            if ((compared.GetValueOrDefault() <= 0 & compared.HasValue))
                                return this.operationResult;
                            break;
                    }
                }
                mode = FileMode.Create;
                break;

            case ListingFormat.OverwriteAll:
                mode = FileMode.Create;
                break;

            default:
                throw new ZipException("Invalid ActionOnExistingFiles value.", ArchiveProblemType.InternalError);
        }

        // The string returned by ResolveTempPath is used as the password. For an encrypted item
        // with no password, this returns without creating the target.
        password = this.ResolveTempPath(item, targetPath);
        if (item.IsEncrypted && password == null)
            return this.operationResult;

        Stream fs;
        // The loop only repeats for Rename, once for each name that turns out to be taken. Every
        // other path leaves through break, return or throw.
        do
        {
            try
            {
                fs = this.OpenFile(targetPath, mode, FileAccess.Write, FileShare.Read);
            }
            catch (UnauthorizedAccessException ex)
            {
                ZipException zex = CreateExistingFileError(ex, item.Path, targetPath);
                if (zex != null)
                    throw zex;

                throw;
            }
            catch (IOException ex)
            {
                if (actionOnExistingFiles == ListingFormat.SkipExisting)
                    if (PathNormalizer.FileExists(targetPath)) return this.operationResult;
                if (actionOnExistingFiles == ListingFormat.Rename)
                    if (PathNormalizer.FileExists(targetPath))
                    {
                        string fileName;
                        string directory;
                        fileName = System.IO.Path.GetFileName(targetPath);
                        // The directory part keeps its trailing separator, so adding the unique
                        // name makes a full path. Example: "C:\out\a.txt" gives "a.txt" and
                        // "C:\out\".
                        directory = targetPath.Substring(0, (targetPath.Length - fileName.Length));
                        targetPath = (directory + PathNormalizer.GetUniqueFileName(fileName));
                        continue;
                    }
                ZipException zex = CreateExistingFileError(ex, item.Path, targetPath);
                if (zex != null)
                    throw zex;

                throw;
            }
            break;
        } while (true);
        try
        {
            try
            {
                this.WriteItemData(item, fs, targetPath, password);
            }
            finally
            {
                // The file is closed before any deletion below, so the partial file is not held
                // open while it is being deleted.
                fs.Close();
            }
        }
        catch (ZipException ex)
        {
            // A bad password or corrupted data removes the output even when DeletePartialFiles is
            // off. Other errors remove it only when that setting is on.
            if ((ex.ProblemType == ArchiveProblemType.IncorrectPasswordOrCorruptedData) || this.settings.DeletePartialFiles)
                this.DeleteLocalFile(targetPath);
            throw;
        }
        catch
        {
            if (this.settings.DeletePartialFiles)
                this.DeleteLocalFile(targetPath);
            throw;
        }
        this.ApplyFileAttributes(targetPath, item);
        return this.operationResult;
    }

    /// <summary>
    /// Returns a ZipException describing why the target could not be opened, or null when the
    /// target is neither a directory nor an existing file. The while loops act as ifs, since each
    /// body returns at once.
    /// </summary>
    private static ZipException CreateExistingFileError(System.Exception error, string archivePath, string targetPath)
    {
        while (PathNormalizer.DirectoryExists(targetPath))
        {
            return new ZipException(StringFormatter.Format("Target path refers to a directory but file path was expected ('{0}').", new object[] { targetPath }), error, ArchiveProblemType.InvalidPath, archivePath, targetPath);
        }
        while (PathNormalizer.FileExists(targetPath))
        {
            return new ZipException(StringFormatter.Format("Target file already exists ('{0}').", new object[] { targetPath }), error, ArchiveProblemType.FileExists, archivePath, targetPath);
        }
        return (null);
    }

    /// <summary>
    /// Works like WriteItemToFile but with no existing-file handling. The caller's stream is
    /// written to but never closed here.
    /// </summary>
    internal ArchiveOperationResult WriteItemToStream(ZipItem item, Stream output)
    {
        string password;

        this.operationResult = (new ArchiveOperationResult());

        this.ReportProgress(ArchiveOperation.Extract, ArchiveOperationStep.FileChecking, item.Path, null, -1, null, 0);
        item.EnsureExtractable(null);

        password = this.ResolveTempPath(item, null);
        if (item.IsEncrypted && password == null)
            return this.operationResult;

        this.WriteItemData(item, output, null, password);

        return this.operationResult;
    }

    /// <summary>
    /// Wraps WriteItem with progress reports. It sends FileProcessing before the write, and
    /// FileProcessed or FileError afterwards in a finally block, so a finishing report is sent on
    /// every path. A ZipException is rethrown wrapped in a new ZipException only after that final
    /// report.
    /// </summary>
    private void WriteItemData(ZipItem item, Stream output, string targetPath, string password)
    {
        string path = item.Path;
        string target = targetPath;
        long length = item.Length;
        DateTime? lastWriteTime = item.LastWriteTime;
        long processed = 0;

        this.ReportProgress(ArchiveOperation.Extract, ArchiveOperationStep.FileProcessing, path, target, length, lastWriteTime, processed);

        ArchiveOperationStep step = ArchiveOperationStep.FileError;
        ZipException failure = null;

        try
        {
            this.WriteItem(item, output, targetPath, password, false, ZipProgressChangedEventArgs.CreateFileDataBlockProgress(ArchiveOperation.Extract, item.Path, targetPath, item.Length, item.LastWriteTime));
            step = ArchiveOperationStep.FileProcessed;
        }
        catch (ZipException ex)
        {
            failure = ex;
        }
        finally
        {
            // The final report gives archiveLength as the processed count, not the running
            // processed variable.
            this.ReportProgress(ArchiveOperation.Extract, step, path, target, length, lastWriteTime, this.archiveLength);
        }

        if (failure != null) throw new ZipException(failure);
    }

    /// <summary>
    /// Resets the result and extracts one item through ZipArchiveTransfer. Unlike the public entry
    /// points, it calls neither WaitForIdle nor MarkOperationEnded.
    /// </summary>
    internal ArchiveOperationResult ExtractSingleItem(ZipItem item, string targetPath, TransferMode mode, ListingFormat actionOnExistingFiles)
    {
        this.operationResult = (new ArchiveOperationResult());
        new ZipArchiveTransfer(this).ExtractItem(item, targetPath, mode, actionOnExistingFiles);
        return this.operationResult;
    }
}
