/*
 * Wraps one ZIP entry header as a public archive item, exposing its metadata and carrying out
 * extraction, deletion, renaming and stream opening through the archive's shared context.
 * Read-only properties forward straight to the wrapped header. Setters and operations first check
 * disposal, writability, deletion and root status, then claim the context with an EnsureNotBusy
 * call and release it with EndOperation in a finally block. The header can be swapped through
 * ReplaceFileHeader, so every member reads the field each time rather than keeping its own copy of
 * header data. Open differs from the other operations: on success it skips EndOperation, so the
 * context is still claimed when the stream is returned.
 */
using System;
using System.IO;

namespace Rebex.IO.Compression
{
   public class ZipItem : ArchiveItem
   {
      /// <summary>
      /// Header behind every property and operation; it is reassigned only by ReplaceFileHeader.
      /// </summary>
      ZipEntry _fileHeader;

      internal ZipEntry FileHeader
      {
         get
         {
            return _fileHeader;
         }
      }

      /// <summary>
      /// Stores the header without any check, so a null here would surface as a
      /// NullReferenceException on first property access.
      /// </summary>
      internal ZipItem(ZipEntry wff)
      {
         _fileHeader = wff;
      }

      /// <summary>
      /// Throws a ZipException of type UnsupportedFeature when CanExtract(false) is false; wfg is
      /// passed through as the exception's last argument, next to the item Path. Callers pass null,
      /// or the absolute target path when there is one.
      /// </summary>
      internal void ThrowIfNotExtractable(string wfg)
      {
         // The ternary-and-compare form is just a negation, so the block runs only when the header
         // reports it cannot be extracted.
         if (((FileHeader.CanExtract(false) ? 1 : 0) == 0))
         {
            string a;
            // HasDataDescriptor on the header picks which of the two reasons goes into the
            // message.
            a = (((FileHeader.HasDataDescriptor ? 1 : 0) != 0) ? "This file uses PKWARE's proprietary encryption algorithm." : "Compression method or encryption method is not supported.");
            throw new ZipException("File cannot be extracted: " + a, ArchiveProblemType.UnsupportedFeature, Path, wfg);
         }
      }

      /// <summary>
      /// Swaps in a different header for the same tree node. The current header must not
      /// exist, the new one must exist, and both must share the same Handler. Any of these
      /// failing is treated as an internal error.
      /// </summary>
      internal void ReplaceFileHeader(ZipEntry wfh)
      {
         if (((_fileHeader.Exists ? 1 : 0) != 0))
         {
            throw new ZipException("Cannot perform operation. Item already exist.", ArchiveProblemType.InternalError);
         }

         if (((wfh.Exists ? 1 : 0) == 0))
         {
            throw new ZipException("Cannot perform operation. Item is virtual.", ArchiveProblemType.InternalError);
         }

         if ((_fileHeader.Handler != wfh.Handler))
         {
            throw new ZipException("Cannot perform operation. Items are not equivalent.", ArchiveProblemType.InternalError);
         }

         // Once swapped, every property immediately reflects the new header, because none of them
         // keeps its own copy.
         _fileHeader = wfh;
      }

      /// <summary>
      /// Runs after a metadata setter has changed the header. A header that already exists
      /// needs no further handling. Otherwise the header is converted, and an attribute change is
      /// recorded only when AutoSave is on.
      /// </summary>
      void MarkModified()
      {
         if (((_fileHeader.Exists ? 1 : 0) != 0))
         {
            return;
         }

         // Only a header that does not exist yet reaches this conversion.
         _fileHeader.MakeVirtualDirectory();
         // The commit is driven by Context.IsNewArchive; when it is false, the change stays on the
         // header and nothing is committed here.
         if (_fileHeader.Archive.Context.IsNewArchive)
         {
            _fileHeader.Archive.Items.CommitArchive(ZipUpdateKind.Attributes);
         }
      }

      /// <summary>
      /// Checks run in a fixed order, so a disposed archive reports ObjectDisposedException even if
      /// it is also read-only or the item is deleted. propertyName only fills in the messages.
      /// Setters call this inside their try block, so EndOperation still runs when a check throws.
      /// </summary>
      void EnsureSettable(string propertyName)
      {
         if (_fileHeader.Archive.Context.IsDisposed)
         {
            throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
         }

         if (!_fileHeader.Archive.Context.IsWritable)
         {
            throw new System.InvalidOperationException(StringFormatter.Format("Cannot set the {0} property because the ZIP archive is not open for writing.", propertyName));
         }

         if (((_fileHeader.IsDeleted ? 1 : 0) != 0))
         {
            throw new System.InvalidOperationException(StringFormatter.Format("Cannot set the {0} property because the item is deleted.", propertyName));
         }

         if (((_fileHeader.IsRoot ? 1 : 0) != 0))
         {
            throw new System.InvalidOperationException(StringFormatter.Format("Cannot set the {0} property of the root directory.", propertyName));
         }
      }

      internal override string EntryName
      {
         get
         {
            // Internal name comes from SafeFileName, which may differ from the public Name and
            // Path values.
            return _fileHeader.SafeFileName;
         }
      }

      #region Public properties

      public override bool IsRootDirectory
      {
         get
         {
            return _fileHeader.IsRoot;
         }
      }

      public override bool IsDeleted
      {
         get
         {
            return _fileHeader.IsDeleted;
         }
      }

      public override bool IsEncrypted
      {
         get
         {
            return _fileHeader.IsEncrypted;
         }
      }

      public override EncryptionAlgorithm EncryptionAlgorithm
      {
         get
         {
            return _fileHeader.EncryptionMethod;
         }
      }

      public override ArchiveItemType ItemType
      {
         get
         {
            return _fileHeader.ItemType;
         }
      }

      public override bool IsFile
      {
         get
         {
            return _fileHeader.ItemType == ArchiveItemType.File;
         }
      }

      public override bool IsDirectory
      {
         get
         {
            return _fileHeader.ItemType == ArchiveItemType.Directory;
         }
      }

      public override bool IsLink
      {
         get
         {
            return _fileHeader.ItemType == ArchiveItemType.Link;
         }
      }

      public virtual string LinkTarget
      {
         get
         {
            return _fileHeader.LinkTarget;
         }
      }

      public virtual int? UnixPermissions
      {
         get
         {
            return _fileHeader.UnixPermissions;
         }
      }

      public virtual long? UnixOwnerId
      {
         get
         {
            return _fileHeader.ExtendedAccessTicks;
         }
      }

      public virtual long? UnixGroupId
      {
         get
         {
            return _fileHeader.ExtendedWriteTicks;
         }
      }

      public override bool IsEmptyDirectory
      {
         get
         {
            // Only a handler that is a ZipFolderNode can be empty; files, links and any other
            // handler type yield false even when they have no content.
            var directory = _fileHeader.Handler as ZipItemTree.ZipFolderNode;
            if (directory != null)
            {
               return directory.ChildCount == 0;
            }
            return false;
         }
      }

      public override string Name
      {
         get
         {
            return _fileHeader.ArchiveDirectory;
         }
      }

      public override string Path
      {
         get
         {
            return _fileHeader.NativePath;
         }
      }

      public override long Length
      {
         get
         {
            return _fileHeader.UncompressedSize;
         }
      }

      public override long CompressedLength
      {
         get
         {
            return _fileHeader.CompressedSize;
         }
      }

      public override CompressionMethod CompressionMethod
      {
         get
         {
            return _fileHeader.EffectiveMethod;
         }
      }

      public override long Crc32
      {
         get
         {
            return _fileHeader.Crc32;
         }
      }

      public override bool CanExtract
      {
         get
         {
            return _fileHeader.CanExtract(false);
         }
      }

      public override System.DateTime? LastWriteTime
      {
         get
         {
            // DateTime.MinValue serves as the header's "no time" marker and is reported as null.
            // The setter maps null back to MinValue, so assigning null and reading it back gives
            // null.
            if (_fileHeader.LastWriteTime == System.DateTime.MinValue)
            {
               return null;
            }

            return _fileHeader.LastWriteTime;
         }
         set
         {
            // The busy check sits before the try, so EndOperation runs only after the claim has
            // succeeded and never releases a claim held by another pending operation.
            _fileHeader.Archive.Context.EnsureNotBusyWithMessage(StringFormatter.Format("Cannot set the {0} property because another operation is pending.", "LastWriteTime"));
            try
            {
               EnsureSettable("LastWriteTime");

               // Null is stored as DateTime.MinValue, matching the getter's sentinel.
               _fileHeader.LastWriteTime = value.GetValueOrDefault(System.DateTime.MinValue);

               // Called only after the value is stored, so the header already holds the new time
               // when it is converted or committed.
               MarkModified();
            }
            finally
            {
               _fileHeader.Archive.Context.EndOperation();
            }
         }
      }

      public override System.DateTime? LastAccessTime
      {
         get
         {
            // Unlike LastWriteTime, no sentinel mapping: the nullable value passes straight
            // through in both directions.
            return _fileHeader.LastAccessTime;
         }
         set
         {
            _fileHeader.Archive.Context.EnsureNotBusyWithMessage(StringFormatter.Format("Cannot set the {0} property because another operation is pending.", "LastAccessTime"));
            try
            {
               EnsureSettable("LastAccessTime");

               _fileHeader.LastAccessTime = value;

               MarkModified();
            }
            finally
            {
               _fileHeader.Archive.Context.EndOperation();
            }
         }
      }

      public override System.DateTime? CreationTime
      {
         get
         {
            return _fileHeader.CreationTime;
         }
         set
         {
            _fileHeader.Archive.Context.EnsureNotBusyWithMessage(StringFormatter.Format("Cannot set the {0} property because another operation is pending.", "CreationTime"));
            try
            {
               EnsureSettable("CreationTime");

               // Same pattern as the other setters: claim, validate, store, mark modified,
               // release.
               _fileHeader.CreationTime = value;

               MarkModified();
            }
            finally
            {
               _fileHeader.Archive.Context.EndOperation();
            }
         }
      }

      public override string Comment
      {
         get
         {
            return _fileHeader.Comment;
         }
         set
         {
            _fileHeader.Archive.Context.EnsureNotBusyWithMessage(StringFormatter.Format("Cannot set the {0} property because another operation is pending.", "Comment"));
            try
            {
               EnsureSettable("Comment");

               // A null comment is passed straight to the header; no check is made here.
               _fileHeader.Comment = value;

               MarkModified();
            }
            finally
            {
               _fileHeader.Archive.Context.EndOperation();
            }
         }
      }
      #endregion

      #region Public operations
      /// <summary>
      /// Argument checks come first, then archive state, then item kind and deletion, and only then
      /// the extractability check and the busy claim. Any failure before EnsureNotBusy leaves the
      /// context untouched.
      /// </summary>
      public override ArchiveOperationResult ExtractToStream(Stream outputStream)
      {
         if ((outputStream == null))
         {
            throw new ArgumentNullException("outputStream", "Stream cannot be null.");
         }

         if ((!outputStream.CanWrite))
         {
            throw new InvalidOperationException("Output stream is not opened for writing.");
         }

         if (_fileHeader.Archive.Context.IsDisposed)
         {
            throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
         }

         if (IsDirectory)
         {
            throw new InvalidOperationException(StringFormatter.Format("Cannot extract directory to a stream ('{0}'). Use the ZipArchive.Extract method instead.", Path));
         }

         // Equivalent to !IsFile; directories are rejected by the earlier check with their own
         // message, so this catches links and any other item type.
         if ((!IsFile ? 0 : 1) == 0)
         {
            throw new InvalidOperationException(StringFormatter.Format("Cannot extract item other than file to a stream ('{0}').", Path));
         }

         if (_fileHeader.IsDeleted)
         {
            throw new InvalidOperationException("Item is already deleted.");
         }

         // No target path exists for a stream, so null goes into the exception.
         ThrowIfNotExtractable(null);

         _fileHeader.Archive.Context.EnsureNotBusy();
         try
         {
            return _fileHeader.Archive.Context.ExtractToStream(this, outputStream);
         }
         finally
         {
            _fileHeader.Archive.Context.EndOperation();
         }
      }

      public override byte[] GetBytes()
      {
         byte[] b = null;

         if (_fileHeader.Archive.Context.IsDisposed)
         {
            throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
         }

         if ((IsDirectory))
         {
            throw new InvalidOperationException(StringFormatter.Format("Cannot extract directory to a byte array ('{0}'). Use the ZipArchive.Extract method instead.", Path));
         }

         if ((!IsFile ? 0 : 1) == 0)
         {
            throw new InvalidOperationException(StringFormatter.Format("Cannot extract item other than file to a byte array ('{0}').", Path));
         }

         if (_fileHeader.IsDeleted)
         {
            throw new InvalidOperationException("Item is already deleted.");
         }

         // MemoryStream capacity is an int, so an entry whose declared size exceeds Int32.MaxValue
         // (for example 3 GB) is rejected before any data is read.
         if (_fileHeader.UncompressedSize > System.Int32.MaxValue)
         {
            throw new InvalidOperationException("File is too large.");
         }

         ThrowIfNotExtractable(null);

         // Capacity is preallocated from the declared uncompressed size; Math.Max keeps a negative
         // size from reaching the constructor.
         using (MemoryStream m = new MemoryStream((System.Int32)(System.Math.Max(0, _fileHeader.UncompressedSize))))
         {
            _fileHeader.Archive.Context.EnsureNotBusy();
            try
            {
               // The ArchiveOperationResult from the context is not used here; only the bytes
               // written to the stream matter.
               _fileHeader.Archive.Context.ExtractToStream(this, m);

               // If the stream filled its buffer exactly, the buffer is returned without a copy.
               // Example: declared size 1000 and 1000 bytes written gives buffer length 1000 equal
               // to stream length 1000. If only 900 bytes arrive, the lengths differ and ToArray
               // trims to 900. The array stays valid after the MemoryStream is disposed.
               if ((m.GetBuffer().Length == m.Length))
               {
                  b = m.GetBuffer();
               }
               else
               {
                  b = m.ToArray();
               }
            }
            finally
            {
               _fileHeader.Archive.Context.EndOperation();
            }
         }
         return b;
      }

      public override ArchiveOperationResult ExtractToFile(string targetFilePath)
      {
         // Plain extraction refuses to overwrite: an existing target file is handled with
         // ActionOnExistingFiles.ThrowException.
         return ExtractToFileWithAction(targetFilePath, ActionOnExistingFiles.ThrowException);
      }

      public ArchiveOperationResult ExtractToFileWithAction(string targetFilePath, ActionOnExistingFiles defaultActionOnExistingFiles)
      {
         if ((targetFilePath == null))
         {
            throw new ArgumentNullException("targetFilePath", "Path cannot be null.");
         }

         // Whitespace-only paths are rejected just like empty ones.
         if (targetFilePath.Trim().Length == 0)
         {
            throw new ArgumentException("Path cannot be empty.", "targetFilePath");
         }

         ArgumentValidator2.ValidateItemKind(defaultActionOnExistingFiles, "defaultActionOnExistingFiles");

         if (_fileHeader.Archive.Context.IsDisposed)
         {
            throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
         }
         if ((IsDirectory))
         {
            throw new InvalidOperationException(StringFormatter.Format("Cannot extract directory to a file ('{0}'). Use the ZipArchive.Extract method instead.", Path));
         }
         if ((!IsFile ? 0 : 1) == 0)
         {
            throw new InvalidOperationException(StringFormatter.Format("Cannot extract item other than file to a file ('{0}').", Path));
         }
         if (_fileHeader.IsDeleted)
         {
            throw new InvalidOperationException("Item is already deleted.");
         }

         // The path is made absolute before the extractability check, so a ZipException carries
         // the full target path rather than the caller's relative one.
         targetFilePath = ArgumentFormatter.GetFullPath(targetFilePath);

         ThrowIfNotExtractable(targetFilePath);

         _fileHeader.Archive.Context.EnsureNotBusy();
         try
         {
            // ExtractFile receives the path by ref and may change it; the local is not read
            // afterwards.
            return _fileHeader.Archive.Context.ExtractFile(this, ref targetFilePath, defaultActionOnExistingFiles);
         }
         finally
         {
            _fileHeader.Archive.Context.EndOperation();
         }
      }

      /// <summary>
      /// Unlike the single-file methods, this one has no directory or file-kind check, so
      /// directories can be extracted here, with mode and the existing-file action passed on to the
      /// context.
      /// </summary>
      public override ArchiveOperationResult ExtractToDirectory3(string targetDirectoryPath, ArchiveMode mode, ActionOnExistingFiles defaultActionOnExistingFiles)
      {
         if ((targetDirectoryPath == null))
         {
            throw new ArgumentNullException("targetDirectoryPath", "Path cannot be null.");
         }

         if (targetDirectoryPath.Trim().Length == 0)
         {
            throw new ArgumentException("Path cannot be empty.", "targetDirectoryPath");
         }

         // Enum-style arguments are validated before archive state, so a bad mode throws an
         // argument exception even on a disposed archive.
         ArgumentGuard.ValidateArchiveMode(mode, "mode");
         ArgumentValidator2.ValidateItemKind(defaultActionOnExistingFiles, "defaultActionOnExistingFiles");

         if (_fileHeader.Archive.Context.IsDisposed)
         {
            throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
         }

         if (_fileHeader.IsDeleted)
         {
            throw new InvalidOperationException("Item is already deleted.");
         }

         targetDirectoryPath = ArgumentFormatter.GetFullPath(targetDirectoryPath);

         ThrowIfNotExtractable(targetDirectoryPath);

         _fileHeader.Archive.Context.EnsureNotBusy();
         try
         {
            return _fileHeader.Archive.Context.ExtractTo(this, targetDirectoryPath, mode, defaultActionOnExistingFiles);
         }
         finally
         {
            _fileHeader.Archive.Context.EndOperation();
         }
      }

      /// <summary>
      /// Deletion needs a writable, undisposed archive and an item not yet deleted; mode and action
      /// are validated first and then handed unchanged to Context.DeleteItem.
      /// </summary>
      public override ArchiveOperationResult Delete6(ArchiveMode mode, ArchiveAction action)
      {
         ArgumentGuard.ValidateArchiveMode(mode, "mode");
         ArgumentValidator2.ValidateSeekMode(action, "action");

         if (_fileHeader.Archive.Context.IsDisposed)
         {
            throw new System.ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
         }
         if (!_fileHeader.Archive.Context.IsWritable)
         {
            throw new System.InvalidOperationException("Cannot delete items because the ZIP archive is not open for writing.");
         }
         if (_fileHeader.IsDeleted)
         {
            throw new System.InvalidOperationException("Item is already deleted.");
         }

         _fileHeader.Archive.Context.EnsureNotBusy();
         try
         {
            return _fileHeader.Archive.Context.DeleteItem(this, mode, action);
         }
         finally
         {
            _fileHeader.Archive.Context.EndOperation();
         }
      }

      /// <summary>
      /// Despite the name, this renames the item: the new path is built by combining the header's
      /// SafeName with newName and handed to the archive's MoveItem. Name checks run before any
      /// archive-state check, so an invalid name throws ArgumentException even when the archive is
      /// disposed or read-only.
      /// </summary>
      public override void SetPassword(string newName)
      {
         if (newName == null)
         {
            throw new System.ArgumentNullException("newName", "Name cannot be null.");
         }

         // A single-space name passes, since only a zero length is rejected here.
         int lenNewName = newName.Length;
         if (lenNewName == 0)
         {
            throw new System.ArgumentException("Name cannot be empty.", "newName");
         }

         //cannot contain invalid chars
         int iPos = newName.IndexOfAny(_fileHeader.Archive.Context.Options.InvalidChars);
         if ((iPos >= 0))
         {
            throw new System.ArgumentException("Name contains invalid character.", "newName");
         }

         if (_fileHeader.Archive.Context.IsDisposed)
         {
            throw new System.ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
         }
         if (!_fileHeader.Archive.Context.IsWritable)
         {
            throw new System.InvalidOperationException("Cannot move or rename items because the ZIP archive is not open for writing.");
         }
         if (_fileHeader.IsDeleted)
         {
            throw new System.InvalidOperationException("Item is already deleted.");
         }
         // The root has no parent path to combine with, so it cannot be renamed.
         if (_fileHeader.IsRoot)
         {
            throw new System.InvalidOperationException("Cannot rename root directory.");
         }

         _fileHeader.Archive.Context.EnsureNotBusy();
         try
         {
            _fileHeader.Archive.MoveItem(this, PathNormalizer.CombinePath(_fileHeader.SafeName, newName));
         }
         finally
         {
            _fileHeader.Archive.Context.EndOperation();
         }
      }

      /// <summary>
      /// Opens a readable stream over the entry's data. Encrypted items get a password resolved and
      /// retried; unencrypted items get one attempt.
      /// </summary>
      public override System.IO.Stream Open(string password)
      {
         if (_fileHeader.Archive.Context.IsDisposed)
         {
            throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
         }
         if (IsDirectory)
         {
            throw new System.InvalidOperationException("Cannot open stream from a directory item.");
         }
         if (IsFile == false)
         {
            throw new System.InvalidOperationException("Cannot open stream from an item other than file.");
         }
         if (_fileHeader.IsDeleted)
         {
            throw new System.InvalidOperationException("Item is already deleted.");
         }

         ThrowIfNotExtractable(null);

         // Tracks whether the finally block must release the context; cleared only once a stream
         // has been obtained.
         bool disposeLockOnError = true;
         // Claims the context using the EnsureNotBusyOrFail variant with true, rather than the
         // EnsureNotBusy call the other operations use.
         _fileHeader.Archive.Context.EnsureNotBusyOrFail(true);
         try
         {
            Stream s;

            s = null;
            if (IsEncrypted)
            {
               // Password sources in order: the argument, then the archive-wide Context.Password,
               // then ResolvePassword with no exception, which marks this as the first request
               // rather than a retry.
               if (ReferenceEquals(password, null)) password = _fileHeader.Archive.Context.Password;
               if (ReferenceEquals(password, null)) password = _fileHeader.Archive.Context.ResolvePassword(null, Path, null, true);

               // Each matching failure uses one retry. Example: with a count of 2, failures one
               // and two each ask ResolvePassword for a new password and loop; the third failure
               // finds the count at 0 and is rethrown. With a count of 0, the first failure is
               // rethrown.
               int retryCount = _fileHeader.Archive.Context.Options.PasswordRetryCount;
               while (s == null)
               {
                  try
                  {
                     s = _fileHeader.Archive.Context.OpenItemStream(this, null, password, true, false, out var l);
                  }
                  catch (ZipException ex)
                  {
                     if (retryCount > 0)
                     {
                        // Only wrong-password, corrupted-archive and CRC failures trigger a retry,
                        // since a wrong key can show up as any of them; every other problem type
                        // is rethrown at once.
                        if ((ex.ProblemType == ArchiveProblemType.IncorrectPasswordOrCorruptedData || ex.ProblemType == ArchiveProblemType.CorruptedArchive || ex.ProblemType == ArchiveProblemType.CrcCheckFailed))
                        {
                           retryCount--;
                           // The failing exception is passed in so the resolver can tell a retry
                           // apart from the initial request made with null.
                           password = _fileHeader.Archive.Context.ResolvePassword(ex, Path, null, true);

                           continue;
                        }
                     }

                     // Bare throw keeps the original stack trace of the ZipException.
                     throw;
                  }
               }
            }
            else
            {
               // Unencrypted entries skip resolution; the password argument is passed as given,
               // possibly null.
               s = _fileHeader.Archive.Context.OpenItemStream(this, null, password, true, false, out var l);
            }

            // From here on the context stays claimed: the finally block no longer calls
            // EndOperation.
            disposeLockOnError = false;
            return s;
         }
         finally
         {
            // Reached with the flag still set only when an exception escaped, including a rethrown
            // password failure, so the claim taken at the start is released.
            if ((disposeLockOnError))
            {
               _fileHeader.Archive.Context.EndOperation();
            }
         }
      }
      #endregion
   }
}
