/*
 * Extracts ZIP entries to files, streams and link targets, and rebuilds whole archives with
 * encryption added or removed; it also queries items and closes the archive. Reading an entry
 * seeks the shared archiveStream to that entry's data. It then stacks a length-limited SubStream
 * or a decryption stream, plus a decompression stream for Deflate or Deflate64, under a
 * ZipEntryStream. WriteItem copies that stream out, checks that the stored lengths were consumed
 * exactly, and retries with a newly resolved password when a password or corruption error occurs.
 * Encrypting or decrypting builds a new ZipArchive, feeding it each live entry through AddStream
 * and then calling Save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Rebex.IO;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>, IEnumerable
{
    /// <summary>
    /// Extracts one item to a file. If the item is encrypted and no password can be resolved, it
    /// returns 0 before the file is created. Attributes are applied only after the data has been
    /// written successfully, and the method returns the archiveLength field.
    /// </summary>
    internal long WriteItemToFile(ZipItem item, string filePath, ZipProgressChangedEventArgs e)
    {
        // For unencrypted items this is just operationPassword, which may be null. Only encrypted
        // items without an operation password trigger ResolvePassword.
        string password = ResolveTempPath(item, filePath);
        if (item.IsEncrypted && password == null)
            return 0;

        try
        {
            using (Stream output = OpenFile(filePath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                WriteItem(item, output, filePath, password, false, e);
            }
        }
        catch (ZipException ex)
        {
            // A wrong password or corrupted encrypted data always removes the partial output,
            // whatever the setting. Other ZIP errors remove it only when DeletePartialFiles is
            // set.
            if (ex.ProblemType == ArchiveProblemType.IncorrectPasswordOrCorruptedData || settings.DeletePartialFiles)
                DeleteLocalFile(filePath);
            throw;
        }
        catch
        {
            // Non-ZIP failures, such as IO errors while writing, keep the partial file unless
            // DeletePartialFiles is set.
            if (settings.DeletePartialFiles)
                DeleteLocalFile(filePath);
            throw;
        }

        ApplyFileAttributes(filePath, item);
        return archiveLength;
    }

    private string ResolveTempPath(ZipItem item, string filePath)
    {
        string password = operationPassword;
        if (!item.IsEncrypted || password != null)
            return password;

        password = ResolvePassword(null, item.Path, filePath, false);
        return password;
    }

    /// <summary>
    /// Best-effort removal: access and IO errors are swallowed, so cleanup never hides the
    /// exception being rethrown by the caller.
    /// </summary>
    private void DeleteLocalFile(string path)
    {
        try
        {
            LocalItem localItem = new LocalItem(path);
            // Deletes only when the path is a file. A directory at that path is left alone.
            if (localItem.IsFile)
                localItem.Delete();
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Returns the link target text, or null when the item is encrypted, cannot be extracted yet,
    /// or reading fails with a ZipException or IOException. Non-link items throw instead.
    /// </summary>
    internal string ReadLinkTarget(ZipItem item)
    {
        if (!item.IsLink)
            throw new ZipException("Cannot perform operation. Item is not a link.", ArchiveProblemType.InternalError);

        if (item.IsEncrypted || !item.Header.CanExtract(true))
            return null;

        // Marks a pending operation so that no other operation can use archiveStream concurrently.
        // The finally block always clears the mark, including on early return or swallowed errors.
        MarkOperationStarted("Cannot retrieve link target, because another operation is pending.");
        try
        {
            long compressedDataSkipLength;
            // Passes true for waitForItemReading, so CanExtract may wait for the item's header to
            // be read. No password is given, which is why encrypted items were rejected above.
            using (Stream input = OpenEntryStream(item, null, null, false, true, out compressedDataSkipLength))
            using (MemoryStream buffer = new MemoryStream(Math.Max(0, (int)item.Length)))
            {
                input.CopyTo(buffer);
                // GetBuffer can be longer than the written data, so decoding is bounded by
                // buffer.Length. The target is decoded with the entry's name encoding.
                return item.Header.NameEncoding.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
        }
        catch (ZipException)
        {
        }
        catch (IOException)
        {
        }
        finally
        {
            MarkOperationEnded();
        }
        return null;
    }

    /// <summary>
    /// Builds the read pipeline for one entry and reports the archive position where its compressed
    /// data starts. Callers compare that position with the position after reading, to verify that
    /// exactly CompressedLength bytes were consumed.
    /// </summary>
    internal ZipEntryStream OpenEntryStream(ZipItem item, string linkExtractionPath, string password, bool throwLinkException, bool waitForItemReading, out long compressedDataSkipLength)
    {
        if (!item.Header.CanExtract(waitForItemReading))
            throw new ZipException("Cannot perform operation. Cannot extract item.", ArchiveProblemType.InternalError);

        item.Header.SeekToData();
        // Example: if the data starts at offset 1000 and CompressedLength is 500, a correct read
        // leaves archiveStream at 1500.
        compressedDataSkipLength = archiveStream.Position;

        bool checkStreamEnd;
        Stream stream;
        if (item.IsEncrypted)
        {
            stream = CreateDecryptionStream(item, linkExtractionPath, password, out checkStreamEnd);
        }
        else
        {
            // Unencrypted data is bounded to CompressedLength bytes, and the stream-end check is
            // always requested.
            stream = new SubStream(archiveStream, item.CompressedLength, true);
            checkStreamEnd = true;
        }

        CompressionMethod method = item.CompressionMethod;
        // Stored data is returned as-is. Any method other than Stored, Deflate or Deflate64 is
        // rejected before reading begins.
        if (method != CompressionMethod.Stored)
        {
            if (method != CompressionMethod.Deflate && method != CompressionMethod.Deflate64)
                throw new ZipException("Cannot perform operation. Unsupported compression method.", ArchiveProblemType.InternalError);

            // Decompression sits on top of decryption, so the compressed bytes are decrypted first
            // and then inflated.
            stream = new DecompressionStream(stream, CompressionSettings.Default, BufferSettings.Default, item.CompressionMethod, false, logger);
        }

        return new ZipEntryStream(this, stream, throwLinkException, checkStreamEnd, item, linkExtractionPath);
    }

    /// <summary>
    /// Like OpenEntryStream but without decompression. Encrypted items yield their decrypted
    /// compressed bytes, and others yield the raw compressed bytes.
    /// </summary>
    private Stream OpenStoredStream(ZipItem item, string linkExtractionPath, string password)
    {
        item.Header.SeekToData();
        if (item.IsEncrypted)
        {
            bool checkIncorrectPassword;
            return CreateDecryptionStream(item, linkExtractionPath, password, out checkIncorrectPassword);
        }
        return new SubStream(archiveStream, item.CompressedLength, true);
    }

    /// <summary>
    /// Chooses the decryption stream from the item's algorithm. Any CryptographicException raised
    /// while building it is turned into an incorrect-password ZipException.
    /// </summary>
    private Stream CreateDecryptionStream(ZipItem item, string linkExtractionPath, string password, out bool checkIncorrectPassword)
    {
        try
        {
            checkIncorrectPassword = true;
            byte[] passwordBytes = settings.PasswordEncoding.GetBytes(password);
            EncryptionAlgorithm algorithm = item.EncryptionAlgorithm;

            switch (algorithm)
            {
                case EncryptionAlgorithm.Aes128:
                case EncryptionAlgorithm.Aes192:
                case EncryptionAlgorithm.Aes256:
                    if (item.Header.ExtraFields.AesExtraField == null)
                        throw new ZipException("Cannot perform operation. No encryption extra field.", ArchiveProblemType.InternalError);

                    // Only vendor version 1 AES entries (AE-1) request the end-of-stream check.
                    // Under the AES extra-field convention, AE-2 entries do not carry a usable
                    // CRC.
                    checkIncorrectPassword = item.Header.ExtraFields.AesExtraField.VendorVersion == 1;
                    return new AesStream(archiveStream, CompressionSettings.Default, item.EncryptionAlgorithm, passwordBytes, item.CompressedLength, true);

                case EncryptionAlgorithm.Zip20:
                    // In traditional ZIP encryption the password check value comes from the CRC.
                    // When a data descriptor follows the data, the CRC is not known up front, so
                    // the shifted DOS modification time is used instead.
                    uint checkValue = (item.Header.Flags & EntryFlags.HasDataDescriptor) != 0
                        ? item.Header.DosLastModified << 16
                        : item.Header.Crc32;
                    return new TraditionalStream(archiveStream, CompressionSettings.Default, passwordBytes, item.CompressedLength, checkValue, true);

                default:
                    throw new ZipException("Cannot perform operation. Unsupported encryption algorithm.", ArchiveProblemType.InternalError);
            }
        }
        catch (CryptographicException ex)
        {
            throw CreateZipException("Specified password is incorrect or encrypted data is corrupted.", ex, item, linkExtractionPath);
        }
    }

    /// <summary>
    /// Returns the entry's stored bytes exactly as they sit in the archive, with no decryption or
    /// decompression.
    /// </summary>
    private Stream OpenCompressedStream(ZipEntry entry)
    {
        entry.SeekToData();
        return new SubStream(archiveStream, entry.CompressedSize, true);
    }

    /// <summary>
    /// For encrypted items the given message is replaced by a fixed incorrect-password message
    /// typed IncorrectPasswordOrCorruptedData. Otherwise the message becomes an inner
    /// CorruptedArchive exception wrapped in a generic corrupted-archive ZipException.
    /// </summary>
    internal static ZipException CreateZipException(string message, Exception innerException, ZipItem item, string linkExtractionPath)
    {
        if (item.IsEncrypted)
            return new ZipException("Specified password is incorrect or encrypted data is corrupted.", innerException, ArchiveProblemType.IncorrectPasswordOrCorruptedData, item.Path, linkExtractionPath);

        return new ZipException("Invalid or corrupted ZIP archive.", new ZipException(message, innerException, ArchiveProblemType.CorruptedArchive, item.Path, linkExtractionPath));
    }

    private void WriteItem(ZipItem item, Stream dataStream, string filePath, string password, bool suppressResult, ZipProgressChangedEventArgs e)
    {
        try
        {
            // Retries are allowed only for encrypted items, and only when results are counted.
            // With suppressResult set, the first failure is rethrown.
            int attempts = !suppressResult && item.IsEncrypted ? Options.PasswordRetries : 0;
            // Remembers where output began so that a failed attempt can be rolled back. A value of
            // -1 marks a non-seekable destination.
            long startPosition = dataStream.CanSeek ? dataStream.Position : -1;

            while (true)
            {
                try
                {
                    long compressedDataSkipLength;
                    using (ZipEntryStream input = OpenEntryStream(item, filePath, password, false, false, out compressedDataSkipLength))
                    {
                        CopyStream(input, dataStream, e);
                    }

                    // Catches compressed data that ends before or after its stored
                    // CompressedLength.
                    if (archiveStream.Position - compressedDataSkipLength != item.CompressedLength)
                        throw CreateZipException("Compressed data doesn't end properly or stored compressed length is invalid.", null, item, filePath);
                    // The decompressed size must equal the item's stored uncompressed length.
                    if (archiveLength != item.Length)
                        throw CreateZipException("Compressed data doesn't end properly or stored uncompressed length is invalid.", null, item, filePath);
                    break;
                }
                catch (ZipException ex)
                {
                    // Retries only on password, corruption or CRC problems while attempts remain.
                    // All other ZIP errors are rethrown at once.
                    if (attempts > 0 &&
                        (ex.ProblemType == ArchiveProblemType.IncorrectPasswordOrCorruptedData ||
                         ex.ProblemType == ArchiveProblemType.CorruptedArchive ||
                         ex.ProblemType == ArchiveProblemType.CrcCheckFailed))
                    {
                        password = ResolvePassword(ex, item.Path, filePath, false);
                        // A null password means password resolution gave up. The method returns
                        // quietly, without throwing and without counting the item.
                        if (password == null)
                            return;
                        attempts--;
                        if (startPosition >= 0)
                        {
                            // Truncates output from the failed attempt so the retry starts from a
                            // clean point. Non-seekable streams keep the partial bytes and receive
                            // the next attempt after them.
                            dataStream.Position = startPosition;
                            dataStream.SetLength(startPosition);
                        }
                        continue;
                    }
                    throw;
                }
            }

            if (suppressResult)
                return;

            // Totals use the header's sizes and are updated once per successfully written item.
            operationResult.FilesAffected++;
            operationResult.FilesCompressedLength += item.Header.CompressedSize;
            operationResult.FilesUncompressedLength += item.Header.UncompressedSize;
        }
        catch (Exception ex)
        {
            // Every failure is logged before it propagates, including retries that were exhausted.
            LogException(ex);
            throw;
        }
    }

    /// <summary>
    /// Fails if any item is already encrypted. Otherwise it copies each existing, non-deleted
    /// entry's raw compressed bytes into a new archive that uses this archive's Password and
    /// Encryption.
    /// </summary>
    private void EncryptItems(string targetPath)
    {
        for (int i = 0; i < archiveCore.Items.Count; i++)
        {
            if (archiveCore.Items[i].IsEncrypted)
                throw new InvalidOperationException("One or more items are encrypted already.");
        }

        using (ZipArchive target = new ZipArchive(targetPath, ArchiveOpenMode.Create, AccessMode2.ReadWrite))
        {
            target.Password = Password;
            target.Encryption = Encryption;
            target.Options.SaveOptions = Options.SaveOptions;
            target.Mode = ArchiveState.Creating;

            for (int i = 0; i < archiveCore.Items.Count; i++)
            {
                ZipEntry entry = archiveCore.Items[i];
                if (entry.Exists && !entry.IsDeleted)
                {
                    // The source entry is assigned to target.archiveHeader before each AddStream.
                    // This pairs every added stream with its original header.
                    target.archiveHeader = entry;
                    target.AddStream(OpenCompressedStream(entry), entry.NormalizedPath);
                }
            }

            target.Save();
        }
    }

    /// <summary>
    /// Requires at least one encrypted item. It writes a new unencrypted archive from each live
    /// item's decrypted but still compressed bytes, using this archive's Password for the encrypted
    /// ones.
    /// </summary>
    private void DecryptItems(string targetPath)
    {
        bool anyEncrypted = false;
        for (int i = 0; i < archiveCore.Items.Count; i++)
        {
            if (archiveCore.Items[i].IsEncrypted)
            {
                anyEncrypted = true;
                break;
            }
        }

        if (!anyEncrypted)
            throw new InvalidOperationException("No item is encrypted.");

        using (ZipArchive target = new ZipArchive(targetPath, ArchiveOpenMode.Create, AccessMode2.ReadWrite))
        {
            target.Encryption = EncryptionAlgorithm.None;
            target.Options.SaveOptions = Options.SaveOptions;
            target.Mode = ArchiveState.Creating;

            foreach (ZipItem item in archiveCore.Items.GetZipItems())
            {
                if (item.Header.Exists && !item.IsDeleted)
                {
                    target.archiveHeader = item.Header;
                    target.AddStream(OpenStoredStream(item, null, Password), item.Path);
                }
            }

            target.Save();
        }
    }

    /// <summary>
    /// Lists every item recursively from the default path.
    /// </summary>
    [InputFlag(Enabled = true)]
    public ZipItemCollection GetAllItems() => GetItemsFiltered(null, TransferMode.Recursive, ItemTypeFilter.All);

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    [Obsolete("This method overload has been deprecated and will be removed. Use GetItems(string, Rebex.IO.TraversalMode) method instead.", true)]
    public ZipItemCollection GetTraversedItems(string path, LegacyTraversalMode traversalMode) => GetFilteredItemsByType(path, traversalMode, ItemTypeFilter.All);

    [InputFlag(Enabled = true)]
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("This method overload has been deprecated and will be removed. Use GetItems(string, Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveItemTypes) method instead.", true)]
    public ZipItemCollection GetFilteredItemsByType(string path, LegacyTraversalMode traversalMode, ItemTypeFilter itemTypes)
    {
        ValidateTypedPathRequest(path, EnumValidator.MapOperationMode(traversalMode), itemTypes);
        if (path == null)
            path = settings.DefaultPath;

        // Unlike GetItemsFiltered, this passes true as the last argument to CreateItemCollection.
        // The legacy traversal mode is first mapped through EnumValidator.
        return QueryItems(CreateItemCollection(path, EnumValidator.MapOperationMode(traversalMode), ArchiveOperation.GetItems, true), itemTypes);
    }

    public ZipItemCollection GetItemsInFolder(string path, TransferMode mode) => GetItemsFiltered(path, mode, ItemTypeFilter.All);

    [InputFlag(Enabled = true)]
    public ZipItemCollection GetItemsFiltered(string path, TransferMode mode, ItemTypeFilter itemTypes)
    {
        ValidateTypedPathRequest(path, mode, itemTypes);
        // Validation runs on the original argument, so a null path is checked before it is
        // replaced by the default path.
        if (path == null)
            path = settings.DefaultPath;

        return QueryItems(CreateItemCollection(path, mode, ArchiveOperation.GetItems, false), itemTypes);
    }

    public ZipItemCollection GetMatchingItems(FileSet set) => GetMatchingItemsFiltered(set, ItemTypeFilter.All);

    [InputFlag(Enabled = true)]
    public ZipItemCollection GetMatchingItemsFiltered(FileSet set, ItemTypeFilter itemTypes)
    {
        ValidateTypedSet(set, itemTypes);
        return QueryItems(WrapItemSource(set), itemTypes);
    }

    private ZipItemCollection QueryItems(ArchiveRequest request, ItemTypeFilter itemTypes)
    {
        // MarkOperationEnded in the finally block runs even when the query throws.
        WaitForIdle();
        try
        {
            return new ZipArchiveTransfer(this).GetFilteredItems(request, itemTypes);
        }
        finally
        {
            MarkOperationEnded();
        }
    }

    /// <summary>
    /// Normalizes the path before looking it up, so differently written forms of one directory find
    /// the same items. No operation marking is done here.
    /// </summary>
    internal ZipItemCollection GetItemsByDirectory(string path)
    {
        string directory = NormalizeDirectoryPath(path);
        return archiveCore.Items.GetItemsInDirectory(directory);
    }

    public void CloseArchive() => CloseWithAction(AccessMode3.Auto);

    /// <summary>
    /// None closes without saving. Shrink always rewrites the archive. Auto rewrites only when the
    /// archive state or its items have changed, and on a read-only archive simply closes.
    /// </summary>
    public void CloseWithAction(AccessMode3 action)
    {
        EnumValidator.ValidateAccessMode(action, "action");

        switch (action)
        {
            case AccessMode3.None:
                Dispose(true);
                return;

            case AccessMode3.Shrink:
                // Shrink is allowed only when isWritable is true; otherwise it throws before any
                // operation is marked.
                if (!isWritable)
                    throw new InvalidOperationException("Cannot save the ZIP archive because it is not open for writing.");

                MarkOperationStarted("Cannot close the archive with 'Shrink' action, because another operation is pending.");
                try
                {
                    // In the finally block, Dispose runs before MarkOperationEnded, so the archive
                    // closes even if the rewrite throws.
                    archiveCore.SetOperation(ArchiveOperation.Close, ArchiveAccess.Rewrite);
                }
                finally
                {
                    Dispose(true);
                    MarkOperationEnded();
                }
                return;

            case AccessMode3.Auto:
                if (!isWritable)
                {
                    Dispose(true);
                    return;
                }

                MarkOperationStarted("Cannot close the archive with 'Auto' action, because another operation is pending.");
                try
                {
                    // An unmodified archive with no item changes is closed without a rewrite.
                    if (archiveCore.State != ArchiveCloseReason.Unmodified || archiveCore.Items.HasChanges)
                        archiveCore.SetOperation(ArchiveOperation.Close, ArchiveAccess.Rewrite);
                }
                finally
                {
                    Dispose(true);
                    MarkOperationEnded();
                }
                return;

            default:
                throw new ZipException("Invalid ArchiveSaveAction.", ArchiveProblemType.InternalError);
        }
    }

    /// <summary>
    /// Safe to call repeatedly because the isDisposed flag is set under syncLock. The finalizer
    /// path (disposing false) only sets that flag.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        lock (syncLock)
        {
            if (isDisposed)
                return;

            isDisposed = true;
            if (!disposing)
                return;

            archiveStream.CloseStream();
            // Resources are released here only when no operation is busy.
            if (!isBusy)
                ReleaseResources();
        }
    }

    void IDisposable.Dispose() => Dispose(true);

    /// <summary>
    /// Validates the paths and password, opens the source read-only, and writes an encrypted copy
    /// to encryptedZipFile. It throws if any source item is already encrypted.
    /// </summary>
    public static void CreateEncryptedArchive(string zipFileToEncrypt, string encryptedZipFile, string password, EncryptionAlgorithm algorithm)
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
        // The algorithm is validated before any file is opened.
        ValidateEncryption(algorithm, "algorithm", false);

        using (ZipArchive archive = new ZipArchive(zipFileToEncrypt, ArchiveOpenMode.Open, AccessMode2.Read))
        {
            archive.Password = password;
            archive.Encryption = algorithm;
            archive.Mode = ArchiveState.Opened;
            archive.EncryptItems(encryptedZipFile);
        }
    }

    /// <summary>
    /// Opens the archive named by zipFileToEncrypt and writes an unencrypted copy to
    /// encryptedZipFile, decrypting with the given password. It throws when no item is encrypted.
    /// </summary>
    public static void RemoveArchiveEncryption(string zipFileToEncrypt, string encryptedZipFile, string password)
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

        using (ZipArchive archive = new ZipArchive(zipFileToEncrypt, ArchiveOpenMode.Open, AccessMode2.Read))
        {
            archive.Password = password;
            archive.Mode = ArchiveState.Opened;
            archive.DecryptItems(encryptedZipFile);
        }
    }
}
