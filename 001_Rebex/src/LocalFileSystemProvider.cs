/*
 * Maps the library's abstract file-system operations onto System.IO calls against the local disk.
 * Each operation that takes a path first rejects a null path. It then calls File, Directory,
 * FileInfo or DirectoryInfo, and passes most thrown exceptions through convertException, so
 * callers see FileSystemException2 error codes instead of raw .NET exceptions. EnumerateItems
 * returns a DirectoryEnumerator that yields "." and "..", then each listed entry re-read through
 * ReadItemInfo. OpenFile wraps the opened FileStream in LocalFileStream, whose Dispose3 flushes
 * and closes the handle. The class keeps no fields of its own between calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Rebex.IO;

/// <summary>
/// Implements <see cref="FileSystemBase"/> for Microsoft Windows / .NET Core.
/// </summary>
internal class LocalFileSystemProvider : FileSystemBase
{
    public override EntryEnumerator EnumerateItems(string path, string pattern)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        // A null or empty pattern lists everything; for example, EnumerateItems(dir, "") behaves
        // like EnumerateItems(dir, "*").
        if (pattern == null || pattern.Length == 0) pattern = "*";

        DirectoryInfo info = GetDirectoryInfo(path);
        if (!info.Exists) throw GetWellknownException(FileSystemErrorCode.DirectoryNotFound);
        // Both the "." and ".." entries are built from the same DirectoryInfo, so each carries the
        // listed directory's own attributes and times and differs only in its name.
        ItemInfo cur = getLocalItem(info, ".");
        ItemInfo parent = getLocalItem(info, "..");

        DirectoryEnumerator result = null;
        try
        {
            // One branch gets a lazy sequence that reads the directory as it is walked; the other
            // gets a full array up front. Either way the DirectoryEnumerator constructor calls
            // MoveNext inside this try, so a failure on the first entry is converted too.
            if (!ArgumentValidator.EcdsaSupported)
                result = new DirectoryEnumerator(cur, parent, Directory.EnumerateFileSystemEntries(path, pattern));
            else
                result = new DirectoryEnumerator(cur, parent, Directory.GetFileSystemEntries(path, pattern));
        }
        catch (Exception x)
        {
            throw convertException(x);
        }
        return result;
    }

    public override FileHandle OpenFile(string path, FileOpenMode mode, FileAccessOptions access)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        validateArguments(mode, access);

        try
        {
            FileAccessOptions fa = access;
            // File.Open throws ArgumentException when Create, CreateNew or Truncate is combined
            // with FileAccess.Read. So a read-only request in those modes opens the handle
            // read-write, while LocalFileStream still receives the caller's original access value.
            if ((access & FileAccessOptions.ReadWrite) == FileAccessOptions.Read
                && (mode == FileOpenMode.CreateNew || mode == FileOpenMode.Create || mode == FileOpenMode.Truncate))
                fa = FileAccessOptions.ReadWrite;

            // The casts map FileOpenMode and FileAccessOptions to FileMode and FileAccess by
            // numeric value.
            return new LocalFileStream(File.Open(path, (FileMode)mode, (FileAccess)fa), access);
        }
        catch (Exception x) { throw convertException(x); }
    }

    public override void CreateDirectory(string path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        // These checks run outside the try, so their well-known exceptions are thrown as is.
        // Requiring the parent to exist means only one level is created, unlike
        // Directory.CreateDirectory, which would build every missing ancestor.
        if (Directory.Exists(path)) throw GetWellknownException(FileSystemErrorCode.FileExists);
        if (!Directory.Exists(Path.GetDirectoryName(path))) throw GetWellknownException(FileSystemErrorCode.DirectoryNotFound);

        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception x) { throw convertException(x); }
    }

    public override void DeleteDirectory(string path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));

        try
        {
            // Directory.Delete without the recursive flag fails on a non-empty directory; that
            // IOException reaches the default case of convertException and becomes a Failure.
            Directory.Delete(path);
        }
        catch (Exception x) { throw convertException(x); }
    }

    public override void DeleteFile(string path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        // File.Delete does not throw for a missing file, so without this check deleting a
        // nonexistent path would silently succeed instead of reporting FileNotFound.
        if (!GetFileInfo(path).Exists) throw GetWellknownException(FileSystemErrorCode.FileNotFound);

        try
        {
            File.Delete(path);
        }
        catch (Exception x) { throw convertException(x); }
    }

    public override ItemInfo GetItemInfo(string path)
        => ReadItemInfo(path);

    internal static ItemInfo ReadItemInfo(string path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        FileInfo info = GetFileInfo(path);
        FileSystemInfo info2 = info;
        // The path is tried as a file first and then as a directory; null means neither exists,
        // and callers such as DirectoryEnumerator.NextItem rely on that null.
        if (!info.Exists)
        {
            info2 = GetDirectoryInfo(path);
            if (!info2.Exists) return null;
        }
        return getLocalItem(info2, null);
    }

    private static ItemInfo getLocalItem(FileSystemInfo info, string alias)
    {
        ItemType? type = (info is FileInfo) ? ItemType.File : ItemType.Directory;
        // Only six attribute bits survive the mask and are cast to ItemFlags by value; for
        // example, a directory's Directory bit is dropped here and its kind is carried by ItemType
        // instead.
        ItemFlags? attributes = (ItemFlags)(info.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive | FileAttributes.SparseFile | FileAttributes.ReparsePoint));
        string name = (alias != null) ? alias : info.Name;
        // Only files report a length; directories get null. The three times are local times, not
        // UTC.
        long? length = (info is FileInfo fi) ? fi.Length : (long?)null;
        DateTime? creationTime = info.CreationTime;
        DateTime? lastWriteTime = info.LastWriteTime;
        DateTime? lastAccessTime = info.LastAccessTime;
        ItemInfo result = new ItemInfo(type, attributes, name, length, creationTime,
            lastWriteTime, lastAccessTime);
        return result;
    }

    public override void SetItemInfo(string path, ItemInfo item)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        FileInfo fi = GetFileInfo(path);
        if (!fi.Exists)
        {
            // A directory path returns without applying any field, while a path that is neither
            // file nor directory is reported as DirectoryNotFound.
            if (GetDirectoryInfo(path).Exists) return;
            throw GetWellknownException(FileSystemErrorCode.DirectoryNotFound);
        }

        // Only the time fields flagged in item.Fields are written, in the order access, write,
        // creation; unflagged times keep their current values.
        if ((item.Fields & (ItemFields.CreationTime | ItemFields.LastWriteTime | ItemFields.LastAccessTime)) != 0)
        {
            if ((item.Fields & ItemFields.LastAccessTime) != 0)
            {
                fi.LastAccessTime = item.LastAccessTime;
            }
            if ((item.Fields & ItemFields.LastWriteTime) != 0)
            {
                fi.LastWriteTime = item.LastWriteTime;
            }
            if ((item.Fields & ItemFields.CreationTime) != 0)
            {
                fi.CreationTime = item.CreationTime;
            }
        }

        if ((item.Fields & ItemFields.Length) != 0)
        {
            try
            {
                // set file size by truncating/padding

                using var stream = File.Open(path, FileMode.Open);
                // SetLength truncates the file when the new length is smaller and extends it when
                // larger.
                stream.SetLength(item.Length);
            }
            catch (Exception x)
            {
                throw convertException(x);
            }
        }
    }

    public override void CopyFile(string sourcePath, string targetPath)
    {
        if (sourcePath == null) throw new ArgumentNullException(nameof(sourcePath));
        if (targetPath == null) throw new ArgumentNullException(nameof(targetPath));

        try
        {
            // NOTE: Directory.Copy is not part of .NET
            if (Directory.Exists(sourcePath)) throw new NotSupportedException("COPY is not supported for directories.");

            // File.Copy is called without overwrite, so an existing target raises IOException,
            // which becomes a Failure.
            File.Copy(sourcePath, targetPath);
        }
        catch (Exception x) { throw convertException(x); }
    }

    public override void MoveDirectory(string sourcePath, string targetPath)
    {
        if (sourcePath == null) throw new ArgumentNullException(nameof(sourcePath));
        if (targetPath == null) throw new ArgumentNullException(nameof(targetPath));

        try
        {
            Directory.Move(sourcePath, targetPath);
        }
        catch (Exception x) { throw convertException(x); }
    }

    public override IItemEnumerator2 GetPathSettings()
    {
        // Path comparison is reported case-insensitive regardless of the platform, while the
        // separators come from the running platform's Path class.
        bool ignoreCase = true;
        return new IItemEnumerator2(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar,
            false,
            ignoreCase,
            ArgumentValidator.EnforcePathLimits());
    }

    /// <summary>
    /// Returns object representing file specified by <paramref name="path"/>. Object doesn't have to exist.
    /// </summary>
    private static FileInfo GetFileInfo(string path)
    {
        // The FileInfo constructor rejects a malformed path with ArgumentException or
        // NotSupportedException; both become InvalidPath before any disk access happens.
        try
        {
            return new FileInfo(path);
        }
        catch (NotSupportedException)
        {
            throw new FileSystemException2(FileSystemErrorCode.InvalidPath);
        }
        catch (ArgumentException)
        {
            throw new FileSystemException2(FileSystemErrorCode.InvalidPath);
        }
        catch (Exception x)
        {
            throw convertException(x);
        }
    }

    /// <summary>
    /// Returns object representing directory specified by <paramref name="path"/>. Object doesn't have to exist.
    /// </summary>
    private static DirectoryInfo GetDirectoryInfo(string path)
    {
        try
        {
            return new DirectoryInfo(path);
        }
        catch (NotSupportedException)
        {
            throw new FileSystemException2(FileSystemErrorCode.InvalidPath);
        }
        catch (ArgumentException)
        {
            throw new FileSystemException2(FileSystemErrorCode.InvalidPath);
        }
        catch (Exception x)
        {
            throw convertException(x);
        }
    }

    /// <summary>
    /// Converts <see cref="Exception"/> to <see cref="FileSystemException2"/>, as API can throw anything.
    /// </summary>
    private static Exception convertException(Exception x)
    {
        switch (x)
        {
            // This case throws rather than returns, which works because every caller writes "throw
            // convertException(x)". ArgumentNullException also lands here, so a null argument
            // named "path" is reported as InvalidPath.
            case ArgumentException a:
                if (a.ParamName == "path") throw GetWellknownException(FileSystemErrorCode.InvalidPath);
                throw new FileSystemException2(FileSystemErrorCode.Failure, 0, "Invalid argument.", x);

            // FileNotFoundException, DirectoryNotFoundException, DriveNotFoundException and
            // PathTooLongException all derive from IOException, so they must be matched before the
            // default case, which would otherwise turn them into a generic Failure.
            case FileNotFoundException _:
                return GetWellknownException(FileSystemErrorCode.FileNotFound);

            case DirectoryNotFoundException _:
                return GetWellknownException(FileSystemErrorCode.DirectoryNotFound);

            case DriveNotFoundException _:
                return GetWellknownException(FileSystemErrorCode.InvalidPath);

            case PathTooLongException _:
                return GetWellknownException(FileSystemErrorCode.InvalidPath);

            default:
                return new FileSystemException2(FileSystemErrorCode.Failure, 0, "I/O error.", x);
        }
    }

    /// <summary>
    /// Represents directory.
    /// </summary>
    private class DirectoryEnumerator : EntryEnumerator, IItemEnumerator
    {
        public DirectoryEnumerator(ItemInfo current, ItemInfo parent, IEnumerable<string> entries)
        {
            this.current = current;
            this.parent = parent;
            this.enumerator = entries.GetEnumerator();
            // The enumerator is kept one entry ahead: hasMore records whether Current holds an
            // entry not yet handed out, so GetPath can return that entry and advance in one step.
            this.hasMore = enumerator.MoveNext();
        }

        private string GetPath()
        {
            IEnumerator<string> currentEnumerator = this.enumerator;
            // After Close the enumerator is null, so this ObjectDisposedException reaches
            // NextItem, which converts it into a Failure.
            if (currentEnumerator == null) throw new ObjectDisposedException(GetType().FullName);

            if (this.hasMore)
            {
                string current = this.enumerator.Current;
                this.hasMore = this.enumerator.MoveNext();
                return current;
            }

            return null;
        }

        public ItemInfo NextItem()
        {
            ItemInfo item = this.current;
            if (item != null)
            {
                // Each of the "." and ".." slots is cleared once returned, so every NextItem call
                // moves one step further and each pseudo-entry appears exactly once.
                this.current = null;
                return item;
            }

            item = this.parent;
            if (item != null)
            {
                this.parent = null;
                return item;
            }

            while (true)
            {
                string path = null;
                try
                {
                    path = GetPath();
                }
                catch (Exception x)
                {
                    throw LocalFileSystemProvider.convertException(x);
                }

                // A null path means the listing is exhausted, and NextItem then returns null on
                // this and every later call.
                if (path == null) return null;
                // Each entry is looked up again by its path. An entry deleted since the listing was
                // taken returns null here and is skipped.
                item = LocalFileSystemProvider.ReadItemInfo(path);
                if (item != null) return item;
            }
        }

        public void SetItemInfo(ItemInfo item)
        {
        }

        public void Close(bool completed)
        {
            IEnumerator<string> currentEnumerator = this.enumerator;
            if (currentEnumerator != null)
            {
                // The field is cleared after disposal, so a second Close does nothing.
                this.enumerator.Dispose();
                this.enumerator = null;
            }
        }

        private IEnumerator<string> enumerator;
        private ItemInfo current;
        private ItemInfo parent;
        private bool hasMore;
    }

    /// <summary>
    /// Implements <see cref="StreamBase"/> over local <see cref="System.IO.FileStream"/>.
    /// </summary>
    private class LocalFileStream : StreamBase
    {
        private System.IO.FileStream stream;

        public LocalFileStream(System.IO.FileStream stream, FileAccessOptions access)
            : base(access)
        {
            this.stream = stream;
        }

        public override void Dispose3(bool disposing)
        {
            // A null stream marks the wrapper as disposed, which makes a repeated dispose a no-op
            // and makes the EnsureNotDisposed checks throw from then on.
            if (this.stream == null) return;

            // Flush(true) also flushes the operating-system buffers to disk before the handle is
            // closed.
            stream.Flush(true);
            stream.Close();
            stream = null;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            ArgumentValidator.ValidateBuffer(buffer, offset, count);
            EnsureNotDisposed();
            // The base-class hook runs after validation and before the stream is touched. Any
            // exception from the underlying Read is wrapped with ReadFailed.
            OnBeforeRead();

            try
            {
                return stream.Read(buffer, offset, count);
            }
            catch (Exception x) { throw FileSystemBase.WrapException(FileSystemErrorCode.ReadFailed, x); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            ArgumentValidator.ValidateBuffer(buffer, offset, count);
            EnsureNotDisposed();
            OnBeforeWrite();

            try
            {
                stream.Write(buffer, offset, count);
            }
            catch (Exception x) { throw FileSystemBase.WrapException(FileSystemErrorCode.WriteFailed, x); }
        }

        public override long Seek(SeekMode origin, long offset)
        {
            EnsureNotDisposed();

            try
            {
                // The parameter order is reversed relative to FileStream.Seek. An unknown SeekMode
                // throws from convert inside this try, so it too is wrapped as SeekFailed.
                return stream.Seek(offset, convert(origin));
            }
            catch (Exception x) { throw FileSystemBase.WrapException(FileSystemErrorCode.SeekFailed, x); }
        }

        public override void SetItemInfo(ItemInfo item)
        {
            EnsureNotDisposed();

            try
            {
                // Only the Length field is honoured on an open stream; the time fields in item are
                // ignored here.
                if ((item.Fields & ItemFields.Length) != 0)
                    // set file size by truncating/padding
                    stream.SetLength(item.Length);
            }
            catch (Exception x) { throw LocalFileSystemProvider.convertException(x); }
        }

        private SeekOrigin convert(SeekMode origin)
        {
            switch (origin)
            {
                case SeekMode.Begin:
                    return SeekOrigin.Begin;

                case SeekMode.Current:
                    return SeekOrigin.Current;

                case SeekMode.End:
                    return SeekOrigin.End;

                default:
                    throw new InvalidOperationException(StringFormatter.Format("Unknown FileSeekOrigin: {0}", origin));
            }
        }

        private void EnsureNotDisposed()
        {
            if (this.stream == null) throw new ObjectDisposedException(GetType().FullName);
        }

        public override void Flush() => stream.Flush(true);
    }
}
