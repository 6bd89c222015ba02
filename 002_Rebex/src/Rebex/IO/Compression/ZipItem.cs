using System;
using System.IO;

namespace Rebex.IO.Compression
{
    /// <summary>
    /// Represents an item (a file, a directory or a virtual directory) stored in a ZIP archive.
    /// </summary>
    public class ZipItem : ArchiveItemBase
    {
        /// <summary>
        /// The entry this item wraps. It is replaced only through ReplaceHeader, so every property
        /// reads whichever header is current at the time of the call.
        /// </summary>
        private ZipEntry _fileHeader;

        internal ZipEntry Header
        {
            get { return _fileHeader; }
        }

        internal ZipItem(ZipEntry fileHeader)
        {
            _fileHeader = fileHeader;
        }

        /// <summary>
        /// Throws unless the entry's method is supported. targetPath is only carried into the
        /// exception, and callers pass null when there is no file-system target.
        /// </summary>
        internal void EnsureExtractable(string targetPath)
        {
            if (!_fileHeader.CanExtract(false))
            {
                string reason = _fileHeader.UsesDataDescriptor
                    ? "This file uses PKWARE's proprietary encryption algorithm."
                    : "Compression method or encryption method is not supported.";

                throw new ZipException(
                    "File cannot be extracted: " + reason,
                    ArchiveProblemType.UnsupportedFeature,
                    Path,
                    targetPath);
            }
        }

        /// <summary>
        /// Swaps the header only when the current one does not exist, the new one exists, and
        /// both share the same Settings object. Any other combination throws and leaves the item
        /// unchanged.
        /// </summary>
        internal void ReplaceHeader(ZipEntry expectedFileHeader)
        {
            if (_fileHeader.Exists)
                throw new ZipException("Cannot perform operation. Item already exist.", ArchiveProblemType.InternalError);

            if (!expectedFileHeader.Exists)
                throw new ZipException("Cannot perform operation. Item is virtual.", ArchiveProblemType.InternalError);

            // This compares Settings by reference, so two distinct but equal settings objects
            // still count as not equivalent.
            if (_fileHeader.Settings != expectedFileHeader.Settings)
                throw new ZipException("Cannot perform operation. Items are not equivalent.", ArchiveProblemType.InternalError);

            _fileHeader = expectedFileHeader;
        }

        /// <summary>
        /// Existing entries are skipped, so editing them never touches directory state or the
        /// compression level.
        /// </summary>
        private void MarkModified()
        {
            if (_fileHeader.Exists)
                return;

            _fileHeader.InitializeDirectory();

            if (_fileHeader.Archive.Engine.UsesStoreMethod)
                _fileHeader.Archive.CompressionSettings.SetLevel(ArchiveAccess.Default);
        }

        /// <summary>
        /// Callers run this after taking the engine lock, so the state checked here cannot change
        /// before the property is written. The checks run in this order, and the first failing one
        /// decides which exception is thrown.
        /// </summary>
        private void CheckCanSetProperty(string propertyName)
        {
            if (_fileHeader.Archive.Engine.IsDisposed)
                throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");

            if (_fileHeader.Archive.Engine.IsReadOnly)
                throw new InvalidOperationException(StringFormatter.Format("Cannot set the {0} property because the ZIP archive is not open for writing.", new object[] { propertyName }));

            if (_fileHeader.IsDeleted)
                throw new InvalidOperationException(StringFormatter.Format("Cannot set the {0} property because the item is deleted.", new object[] { propertyName }));

            if (_fileHeader.IsRoot)
                throw new InvalidOperationException(StringFormatter.Format("Cannot set the {0} property of the root directory.", new object[] { propertyName }));
        }

        /// <summary>
        /// Gets value indicating whether this item is a root directory.
        /// </summary>
        public override bool IsRootDirectory
        {
            get { return _fileHeader.IsRoot; }
        }

        /// <summary>
        /// Gets value indicating if this item has been deleted.
        /// </summary>
        public override bool IsDeleted
        {
            get { return _fileHeader.IsDeleted; }
        }

        /// <summary>
        /// Gets value indicating whether this item is encrypted with a password.
        /// </summary>
        public override bool IsEncrypted
        {
            get { return _fileHeader.IsEncrypted; }
        }

        /// <summary>
        /// Gets the encryption algorithm of this item.
        /// </summary>
        public override EncryptionAlgorithm EncryptionAlgorithm
        {
            get { return _fileHeader.EncryptionAlgorithm; }
        }

        /// <summary>
        /// Gets the item type.
        /// </summary>
        public override ArchiveItemType ItemType
        {
            get { return _fileHeader.ItemType; }
        }

        /// <summary>
        /// Gets a value indicating whether this item is a file.
        /// </summary>
        public override bool IsFile
        {
            get { return _fileHeader.ItemType == ArchiveItemType.File; }
        }

        /// <summary>
        /// Gets a value indicating whether this item is a directory.
        /// </summary>
        public override bool IsDirectory
        {
            get { return _fileHeader.ItemType == ArchiveItemType.Directory; }
        }

        /// <summary>
        /// Gets value indicating whether this item is a link.
        /// </summary>
        public override bool IsLink
        {
            get { return _fileHeader.ItemType == ArchiveItemType.Link; }
        }

        /// <summary>
        /// Gets the target of the link.
        /// </summary>
        public virtual string LinkTarget
        {
            get { return _fileHeader.LinkTarget; }
        }

        /// <summary>
        /// Gets the UNIX permissions.
        /// </summary>
        public virtual int? UnixPermissions
        {
            get { return _fileHeader.UnixMode; }
        }

        /// <summary>
        /// Gets the UNIX owner ID.
        /// </summary>
        public virtual long? UnixOwnerId
        {
            get { return _fileHeader.UnixModifiedTime; }
        }

        /// <summary>
        /// Gets the UNIX group ID.
        /// </summary>
        public virtual long? UnixGroupId
        {
            get { return _fileHeader.UnixChangeTime; }
        }

        /// <summary>
        /// Gets value indicating whether this item is an empty directory.
        /// </summary>
        public override bool IsEmptyDirectory
        {
            get
            {
                // Only headers whose Settings is a directory node can report empty. Files, links
                // and other nodes always give false here.
                var virtualDirectory = _fileHeader.Settings as ArchiveTree.DirectoryNode;
                return virtualDirectory != null && virtualDirectory.ChildCount == 0;
            }
        }

        /// <summary>
        /// Gets the name of this item.
        /// </summary>
        public override string Name
        {
            get { return _fileHeader.SafeName; }
        }

        /// <summary>
        /// Gets the full path of this item.
        /// </summary>
        public override string Path
        {
            get { return _fileHeader.NormalizedPath; }
        }

        internal override string InternalPath { get { return _fileHeader.FileName; } }

        /// <summary>
        /// Gets the length of the item.
        /// </summary>
        public override long Length
        {
            get { return _fileHeader.UncompressedSize; }
        }

        /// <summary>
        /// Gets the size of the item after compression.
        /// </summary>
        public override long CompressedLength
        {
            get { return _fileHeader.CompressedSize; }
        }

        /// <summary>
        /// Gets value indicating the compression method.
        /// </summary>
        public override CompressionMethod CompressionMethod
        {
            get { return _fileHeader.EffectiveCompressionMethod; }
        }

        /// <summary>
        /// Gets the CRC-32 check value.
        /// </summary>
        public override long Crc32
        {
            get { return _fileHeader.Crc32; }
        }

        /// <summary>
        /// Gets value indicating whether the item can be extracted, i.e. the library supports extraction of this item.
        /// </summary>
        public override bool CanExtract
        {
            get { return _fileHeader.CanExtract(false); }
        }

        /// <summary>
        /// Gets or sets the time of last modification of the item (<c>null</c> if not available).
        /// </summary>
        public override DateTime? LastWriteTime
        {
            // DateTime.MinValue means that no time is stored, and it is reported as null. The
            // setter writes null back as MinValue, so the pair round-trips.
            get { return _fileHeader.LastModified == DateTime.MinValue ? new DateTime?() : new DateTime?(_fileHeader.LastModified); }
            set
            {
                // Locking comes before CheckCanSetProperty, so a concurrent operation makes this
                // call fail with the pending-operation message, and no other check runs first.
                _fileHeader.Archive.Engine.Lock(StringFormatter.Format("Cannot set the {0} property because another operation is pending.", new object[] { "LastWriteTime" }));
                try
                {
                    CheckCanSetProperty("LastWriteTime");

                    // GetValueOrDefault turns null into DateTime.MinValue, which the getter reads
                    // back as null.
                    _fileHeader.LastModified = value.GetValueOrDefault();
                    // This runs only after the value is stored, so the directory state is
                    // refreshed from the new value.
                    MarkModified();
                }
                finally
                {
                    // The lock is released even when a check or the assignment throws, so a failed
                    // set does not block later operations.
                    _fileHeader.Archive.Engine.Unlock();
                }
            }
        }

        /// <summary>
        /// Gets or sets the time of last access to the item.
        /// </summary>
        public override DateTime? LastAccessTime
        {
            get { return _fileHeader.LastAccessTime; }
            set
            {
                // This uses the same lock-then-check order as the LastWriteTime setter.
                _fileHeader.Archive.Engine.Lock(StringFormatter.Format("Cannot set the {0} property because another operation is pending.", new object[] { "LastAccessTime" }));
                try
                {
                    CheckCanSetProperty("LastAccessTime");

                    // Null is stored as is here, without the MinValue mapping used for
                    // LastWriteTime.
                    _fileHeader.LastAccessTime = value;
                    MarkModified();
                }
                finally
                {
                    _fileHeader.Archive.Engine.Unlock();
                }
            }
        }

        /// <summary>
        /// Gets or sets the time of item creation.
        /// </summary>
        public override DateTime? CreationTime
        {
            get { return _fileHeader.CreationTime; }
            set
            {
                // This uses the same lock-then-check order as the other setters.
                _fileHeader.Archive.Engine.Lock(StringFormatter.Format("Cannot set the {0} property because another operation is pending.", new object[] { "CreationTime" }));
                try
                {
                    CheckCanSetProperty("CreationTime");

                    _fileHeader.CreationTime = value;
                    MarkModified();
                }
                finally
                {
                    _fileHeader.Archive.Engine.Unlock();
                }
            }
        }

        /// <summary>
        /// Gets or sets the comment associated with the item.
        /// </summary>
        public override string Comment
        {
            get { return _fileHeader.Comment; }
            set
            {
                // This uses the same lock-then-check order as the other setters. Null and empty
                // comments are passed through unchanged.
                _fileHeader.Archive.Engine.Lock(StringFormatter.Format("Cannot set the {0} property because another operation is pending.", new object[] { "Comment" }));
                try
                {
                    CheckCanSetProperty("Comment");

                    _fileHeader.Comment = value;
                    MarkModified();
                }
                finally
                {
                    _fileHeader.Archive.Engine.Unlock();
                }
            }
        }

        /// <summary>
        /// Extracts the item to a stream.
        /// </summary>
        /// <param name="outputStream">The output stream.</param>
        /// <returns>The type of operation performed (successfully extracted, skipped or failed).</returns>
        /// <exception cref="ArgumentNullException"><i>outputStream</i> is <c>null</c>.</exception>
        /// <exception cref="InvalidOperationException">Output stream is not opened for writing.</exception>
        /// <exception cref="InvalidOperationException">The instance is a directory.</exception>
        /// <exception cref="InvalidOperationException">The instance is not a file.</exception>
        /// <exception cref="InvalidOperationException">Item is already deleted.</exception>
        /// <exception cref="ZipException">The item cannot be extracted.</exception>
        /// <exception cref="ObjectDisposedException">ZIP archive was closed before this method was called.</exception>
        public override ArchiveOperationResult ExtractToStream(Stream outputStream)
        {
            if (outputStream == null)
                throw new ArgumentNullException("outputStream", "Stream cannot be null.");

            // The stream is checked before the archive state, so a bad stream is reported even
            // when the archive is disposed.
            if (!outputStream.CanWrite)
                throw new InvalidOperationException("Output stream is not opened for writing.");

            if (_fileHeader.Archive.Engine.IsDisposed)
                throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");

            // The directory check comes first so that directories get the message pointing to
            // ZipArchive.Extract. Links and other kinds fall through to the next check.
            if (IsDirectory)
                throw new InvalidOperationException(StringFormatter.Format("Cannot extract directory to a stream ('{0}'). Use the ZipArchive.Extract method instead.", new object[] { Path }));

            if (!IsFile)
                throw new InvalidOperationException(StringFormatter.Format("Cannot extract item other than file to a stream ('{0}').", new object[] { Path }));

            if (_fileHeader.IsDeleted)
                throw new InvalidOperationException("Item is already deleted.");

            // The extractability check runs before the lock is taken, so an unsupported entry
            // fails without waiting on or holding the engine.
            EnsureExtractable(null);

            _fileHeader.Archive.Engine.Lock();
            try
            {
                return _fileHeader.Archive.Engine.Extract(this, outputStream);
            }
            finally
            {
                _fileHeader.Archive.Engine.Unlock();
            }
        }

        /// <summary>
        /// Extracts the item to a byte array.
        /// </summary>
        /// <returns>The extracted data.</returns>
        /// <exception cref="InvalidOperationException">The instance is a directory.</exception>
        /// <exception cref="InvalidOperationException">The instance is not a file.</exception>
        /// <exception cref="InvalidOperationException">The size of the item is larger than 2GB.</exception>
        /// <exception cref="InvalidOperationException">Item is already deleted.</exception>
        /// <exception cref="ZipException">The item cannot be extracted.</exception>
        /// <exception cref="ObjectDisposedException">ZIP archive was closed before this method was called.</exception>
        public override byte[] ExtractToByteArray()
        {
            if (_fileHeader.Archive.Engine.IsDisposed)
                throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");

            if (IsDirectory)
                throw new InvalidOperationException(StringFormatter.Format("Cannot extract directory to a byte array ('{0}'). Use the ZipArchive.Extract method instead.", new object[] { Path }));

            if (!IsFile)
                throw new InvalidOperationException(StringFormatter.Format("Cannot extract item other than file to a byte array ('{0}').", new object[] { Path }));

            if (_fileHeader.IsDeleted)
                throw new InvalidOperationException("Item is already deleted.");

            // The size must fit in an int before the cast below. Without this check, a size over
            // int.MaxValue would wrap to a negative or wrong capacity.
            if (_fileHeader.UncompressedSize > int.MaxValue)
                throw new InvalidOperationException("File is too large.");

            EnsureExtractable(null);

            // The capacity is pre-sized to the expected length. Math.Max keeps it non-negative,
            // and MemoryStream would reject a negative capacity.
            using (var ms = new MemoryStream(Math.Max(0, (int)_fileHeader.UncompressedSize)))
            {
                _fileHeader.Archive.Engine.Lock();
                try
                {
                    _fileHeader.Archive.Engine.Extract(this, ms);

                    // When the extracted data exactly fills the pre-sized buffer, the internal
                    // buffer is returned without a copy. For example, with a 10-byte entry,
                    // capacity 10 and Length 10, GetBuffer is returned directly. If the buffer
                    // grew or was left partly empty, ToArray trims the result to Length.
                    return (ms.GetBuffer().Length == ms.Length) ? ms.GetBuffer() : ms.ToArray();
                }
                finally
                {
                    _fileHeader.Archive.Engine.Unlock();
                }
            }
        }

        /// <summary>
        /// Extracts the item to a file, overwrites the file if it already exists.
        /// </summary>
        /// <param name="targetFilePath">The path of the file to extract to.</param>
        /// <returns>The type of operation performed (successfully extracted, skipped or failed).</returns>
        public override ArchiveOperationResult ExtractToFile(string targetFilePath)
            => ExtractToFileWithAction(targetFilePath, ListingFormat.Overwrite);

        /// <summary>
        /// Extracts the item to a file.
        /// </summary>
        /// <param name="targetFilePath">The path of the file to extract to.</param>
        /// <param name="defaultActionOnExistingFiles">The default action to take when an output file already exists.</param>
        /// <returns>The type of operation performed (successfully extracted, skipped or failed).</returns>
        /// <exception cref="ArgumentNullException">Path is <c>null</c>.</exception>
        /// <exception cref="ArgumentException">Path is empty.</exception>
        /// <exception cref="InvalidOperationException">The instance is a directory.</exception>
        /// <exception cref="InvalidOperationException">The instance is not a file.</exception>
        /// <exception cref="InvalidOperationException">Item is already deleted.</exception>
        /// <exception cref="ZipException">The item cannot be extracted.</exception>
        /// <exception cref="ObjectDisposedException">ZIP archive was closed before this method was called.</exception>
        public ArchiveOperationResult ExtractToFileWithAction(string targetFilePath, ListingFormat defaultActionOnExistingFiles)
        {
            if (targetFilePath == null)
                throw new ArgumentNullException("targetFilePath", "Path cannot be null.");

            // Paths made only of whitespace are rejected the same way as empty ones.
            if (targetFilePath.Trim().Length == 0)
                throw new ArgumentException("Path cannot be empty.", "targetFilePath");

            EnumValidator.ValidateMethodKind(defaultActionOnExistingFiles, "defaultActionOnExistingFiles");

            if (_fileHeader.Archive.Engine.IsDisposed)
                throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");

            if (IsDirectory)
                throw new InvalidOperationException(StringFormatter.Format("Cannot extract directory to a file ('{0}'). Use the ZipArchive.Extract method instead.", new object[] { Path }));

            if (!IsFile)
                throw new InvalidOperationException(StringFormatter.Format("Cannot extract item other than file to a file ('{0}').", new object[] { Path }));

            if (_fileHeader.IsDeleted)
                throw new InvalidOperationException("Item is already deleted.");

            // The path is made absolute before EnsureExtractable, so any exception reports the
            // full target path rather than the relative one.
            targetFilePath = PathNormalizer.GetFullPath(targetFilePath);

            EnsureExtractable(targetFilePath);

            _fileHeader.Archive.Engine.Lock();
            try
            {
                // The path is passed by ref, so the engine may change targetFilePath. The local
                // copy is not used after this call.
                return _fileHeader.Archive.Engine.ExtractToFile(this, ref targetFilePath, defaultActionOnExistingFiles);
            }
            finally
            {
                _fileHeader.Archive.Engine.Unlock();
            }
        }

        /// <summary>
        /// Extracts the item to a directory.
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory.</param>
        /// <param name="mode">The extraction mode.</param>
        /// <param name="defaultActionOnExistingFiles">The default action to take when an output file already exists.</param>
        /// <returns>The type of operation performed (successfully extracted, skipped or failed).</returns>
        /// <exception cref="ArgumentNullException">Path is <c>null</c>.</exception>
        /// <exception cref="ArgumentException">Path is empty.</exception>
        /// <exception cref="InvalidOperationException">Item is already deleted.</exception>
        /// <exception cref="ZipException">The item cannot be extracted.</exception>
        /// <exception cref="ObjectDisposedException">ZIP archive was closed before this method was called.</exception>
        public override ArchiveOperationResult ExtractToDirectory(string targetDirectoryPath, TransferMode mode, ListingFormat defaultActionOnExistingFiles)
        {
            // Unlike the file and stream variants, this method has no file-only check, so
            // directories can be extracted this way.
            if (targetDirectoryPath == null)
                throw new ArgumentNullException("targetDirectoryPath", "Path cannot be null.");

            if (targetDirectoryPath.Trim().Length == 0)
                throw new ArgumentException("Path cannot be empty.", "targetDirectoryPath");

            ArgumentGuard.EnsureValid(mode, "mode");

            EnumValidator.ValidateMethodKind(defaultActionOnExistingFiles, "defaultActionOnExistingFiles");

            if (_fileHeader.Archive.Engine.IsDisposed)
                throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");

            if (_fileHeader.IsDeleted)
                throw new InvalidOperationException("Item is already deleted.");

            // The path is made absolute before EnsureExtractable, so the exception carries the
            // full directory path.
            targetDirectoryPath = PathNormalizer.GetFullPath(targetDirectoryPath);

            EnsureExtractable(targetDirectoryPath);

            _fileHeader.Archive.Engine.Lock();
            try
            {
                return _fileHeader.Archive.Engine.ExtractToDirectory(this, targetDirectoryPath, mode, defaultActionOnExistingFiles);
            }
            finally
            {
                _fileHeader.Archive.Engine.Unlock();
            }
        }

        /// <summary>
        /// Deletes the item from the archive.
        /// </summary>
        /// <param name="mode">The deletion mode.</param>
        /// <param name="action">Action to take when an already deleted file is reached.</param>
        /// <returns>The type of operation performed (successfully deleted, skipped or failed).</returns>
        /// <exception cref="InvalidOperationException">Item is already deleted.</exception>
        /// <exception cref="InvalidOperationException">File cannot be deleted, because the ZIP archive is not open for writing.</exception>
        /// <exception cref="ObjectDisposedException">ZIP archive was closed before this method was called.</exception>
        public override ArchiveOperationResult Delete(TransferMode mode, AccessMode3 action)
        {
            // The arguments are validated before any archive state is checked, so bad arguments
            // throw even on a disposed archive.
            ArgumentGuard.EnsureValid(mode, "mode");
            EnumValidator.ValidateAccessMode(action, "action");

            if (_fileHeader.Archive.Engine.IsDisposed)
                throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");

            // Read-only is checked before IsDeleted, so a read-only archive reports the read-only
            // error even for deleted items.
            if (_fileHeader.Archive.Engine.IsReadOnly)
                throw new InvalidOperationException("Cannot delete items because the ZIP archive is not open for writing.");

            if (_fileHeader.IsDeleted)
                throw new InvalidOperationException("Item is already deleted.");

            _fileHeader.Archive.Engine.Lock();
            try
            {
                return _fileHeader.Archive.Engine.Delete(this, mode, action);
            }
            finally
            {
                _fileHeader.Archive.Engine.Unlock();
            }
        }

        /// <summary>
        /// Renames this item.
        /// </summary>
        /// <param name="newName">New name for this item.</param>
        /// <exception cref="ArgumentNullException">Name is <c>null</c>.</exception>
        /// <exception cref="ArgumentException">Name is empty.</exception>
        /// <exception cref="ArgumentException">Name contains invalid character for directory separator.</exception>
        /// <exception cref="InvalidOperationException">File cannot be renamed, because the ZIP archive is not open for writing.</exception>
        /// <exception cref="InvalidOperationException">Item is already deleted.</exception>
        /// <exception cref="InvalidOperationException">Item is the root directory.</exception>
        /// <exception cref="ObjectDisposedException">ZIP archive was closed before this method was called.</exception>
        public override void Rename(string newName)
        {
            if (newName == null)
                throw new ArgumentNullException("newName", "Name cannot be null.");

            // Unlike the extract paths, the name is not trimmed, so a whitespace-only name passes
            // this check.
            if (newName.Length == 0)
                throw new ArgumentException("Name cannot be empty.", "newName");

            // A separator would turn the rename into a move to another directory, so names
            // containing any separator configured for the engine are rejected.
            if (newName.IndexOfAny(_fileHeader.Archive.Engine.Settings.DirectorySeparators) >= 0)
                throw new ArgumentException("Name contains invalid character.", "newName");

            if (_fileHeader.Archive.Engine.IsDisposed)
                throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");

            if (_fileHeader.Archive.Engine.IsReadOnly)
                throw new InvalidOperationException("Cannot move or rename items because the ZIP archive is not open for writing.");

            if (_fileHeader.IsDeleted)
                throw new InvalidOperationException("Item is already deleted.");

            if (_fileHeader.IsRoot)
                throw new InvalidOperationException("Cannot rename root directory.");

            _fileHeader.Archive.Engine.Lock();

            try
            {
                // Rename is done as a move to the same parent with only the last path segment
                // replaced.
                _fileHeader.Archive.Move(this, PathHelper.ReplaceFileName(_fileHeader.Name, newName));
            }
            finally
            {
                _fileHeader.Archive.Engine.Unlock();
            }
        }

        /// <summary>
        /// Opens the item's data stream for reading.
        /// </summary>
        /// <param name="credentials">Items archive credentials (leave empty to use credentials stored in the archive).</param>
        /// <returns>Stream with uncompressed, decrypted data corresponding to this item.</returns>
        /// <exception cref="InvalidOperationException">This instance is a directory.</exception>
        /// <exception cref="InvalidOperationException">This instance is not a file.</exception>
        /// <exception cref="InvalidOperationException">Item is already deleted.</exception>
        /// <exception cref="ZipException">The item cannot be extracted or read.</exception>
        /// <exception cref="ObjectDisposedException">ZIP archive was closed before this method was called.</exception>
        public override Stream OpenStream(string credentials)
        {
            if (_fileHeader.Archive.Engine.IsDisposed)
                throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");

            if (IsDirectory)
                throw new InvalidOperationException("Cannot open stream from a directory item.");

            if (!IsFile)
                throw new InvalidOperationException("Cannot open stream from an item other than file.");

            if (_fileHeader.IsDeleted)
                throw new InvalidOperationException("Item is already deleted.");

            EnsureExtractable(null);

            bool success = false;
            // This lock is kept on success. The stream is returned while the engine stays locked,
            // and the finally block releases the lock only when opening fails.
            _fileHeader.Archive.Engine.Lock(true);
            try
            {
                Stream result = null;

                if (IsEncrypted)
                {
                    // Credentials are tried in this order: the argument, then the credentials
                    // stored on the engine, then a prompt. The prompt is reached only when both
                    // earlier sources are null.
                    if (credentials == null)
                        credentials = _fileHeader.Archive.Engine.Credentials;

                    if (credentials == null)
                        credentials = _fileHeader.Archive.Engine.RequestCredentials(null, Path, null, true);

                    // The number of retries after the first attempt. For example, a setting of 3
                    // allows at most 4 open attempts, and 3 re-prompts, before the last exception
                    // is rethrown.
                    int retryCounter = _fileHeader.Archive.Engine.Settings.MaxCredentialInputRetries;
                    do
                    {
                        try
                        {
                            result = _fileHeader.Archive.Engine.OpenReadStream(this, null, credentials, true, false, out var _);
                        }
                        catch (ZipException ex)
                        {
                            // Only password, corruption and CRC failures trigger a re-prompt,
                            // since these can come from a wrong password. Any other problem type,
                            // or running out of retries, rethrows at once.
                            if (retryCounter > 0)
                            {
                                switch (ex.ProblemType)
                                {
                                    case ArchiveProblemType.IncorrectPasswordOrCorruptedData:
                                    case ArchiveProblemType.CorruptedArchive:
                                    case ArchiveProblemType.CrcCheckFailed:
                                        // The failing exception is passed to the prompt, so the
                                        // prompt can show why the previous attempt failed.
                                        credentials = _fileHeader.Archive.Engine.RequestCredentials(ex, Path, null, true);
                                        retryCounter--;
                                        break;
                                    default:
                                        throw;
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                    while (result == null);
                }
                else
                {
                    // Unencrypted items are opened once with whatever credentials were given,
                    // without fallback or retry.
                    result = _fileHeader.Archive.Engine.OpenReadStream(this, null, credentials, true, false, out var _);
                }

                // This is set only after the stream exists, so any exception above leaves it false
                // and the finally block unlocks.
                success = true;
                return result;
            }
            finally
            {
                if (!success)
                    _fileHeader.Archive.Engine.Unlock();
            }
        }
    }
}
