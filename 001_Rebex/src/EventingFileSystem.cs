/*
 * Wraps an inner file system so that every client file operation is first authorized by the
 * server's event handlers and then logged at debug level. Each public operation attaches the
 * client session to the current thread and maps the path. It calls RaiseOperationEvent, which
 * throws AccessDenied on refusal, and only then delegates to the InnerFileSystem built in the
 * constructor. Opened files and directories come back wrapped. The file wrapper counts bytes read
 * and written and raises created and ended events on close. The directory wrapper hides hidden
 * entries and counts what it enumerated.
 */
using System;
using Rebex;
using Rebex.IO;
using Rebex.Net.Servers;

class EventingFileSystem : IFileSystem
{
    private readonly FileServer admin;
    private readonly ClientSession targetCi;
    private readonly InnerFileSystem targetFs;
    private readonly VirtualPathHost eventHandler;
    private readonly ILogger2 logger;
    private readonly bool showHiddenItems;
    /// <summary>
    /// Operation demanded when item info is queried: List when the RestrictList setting is on,
    /// otherwise Read, so info lookups are authorized like listings or like reads.
    /// </summary>
    private readonly FileSystemOperation listAuthorization;

    public EventingFileSystem(
        FileServer admin,
        ClientSession targetCi,
        IFileSystem targetFs,
        string homeDir,
        VirtualPathHost eventHandler,
        ILogger2 logger)
    {
        this.admin = admin;
        this.targetCi = targetCi;
        this.eventHandler = eventHandler;
        this.logger = logger;

        // Both settings are copied once here, so later changes to admin.Settings2 do not affect an
        // already constructed instance.
        this.showHiddenItems = admin.Settings2.ShowHiddenItems;
        this.listAuthorization = admin.Settings2.RestrictList
            ? FileSystemOperation.List
            : FileSystemOperation.Read;

        // The inner file system is created while the session is attached; the attachment is
        // disposed when the constructor returns.
        using var context = this.targetCi.AttachToThread();
        this.targetFs = new InnerFileSystem(homeDir, targetFs);
    }

    /// <summary>
    /// Formats the outcome flag used by every debug log line in this class and its nested wrappers.
    /// </summary>
    internal static string ResultText(bool result) => result ? "success" : "failure";

    /// <summary>
    /// Maps the client path and asks the server's authorizing handler whether the operation may
    /// proceed. Any exception from mapping or from the handler is logged and treated as a refusal,
    /// so callers see AccessDenied rather than the handler's own exception. Every operation calls
    /// this before touching targetFs, so a refusal stops the operation before anything changes.
    /// </summary>
    private void RaiseOperationEvent(
        string path, FileSystemOperation operation, FileSystemHandler operationEvent)
    {
        bool authorized;
        try
        {
            var pathInfo = targetFs.Map(path);
            authorized = admin.RaiseAuthorizing(
                targetCi, eventHandler, pathInfo, operation, operationEvent);
        }
        catch (Exception ex)
        {
            Log(LogLevel.Error, "Error inside custom event handler: {0}.", ex);
            authorized = false;
        }

        if (!authorized)
        {
            throw new FileSystemException2(FileSystemErrorCode.AccessDenied);
        }
    }

    /// <summary>
    /// Unlike authorization, failures here are only logged and swallowed; the method returns
    /// nothing, so it cannot cancel the close that triggered it.
    /// </summary>
    private void RaiseCreatedEvent(string path, long size, bool incomplete)
    {
        try
        {
            var pathInfo = targetFs.Map(path);
            admin.RaiseSessionStarted(targetCi, eventHandler, pathInfo, size, incomplete);
        }
        catch (Exception ex)
        {
            Log(LogLevel.Error, "Error inside custom event handler: {0}.", ex);
        }
    }

    /// <summary>
    /// Same swallowing behaviour as RaiseCreatedEvent, but reports through the session-ended event
    /// with the written byte count.
    /// </summary>
    private void RaiseUploadedEvent(string path, long size, bool incomplete)
    {
        try
        {
            var pathInfo = targetFs.Map(path);
            admin.RaiseSessionEnded(targetCi, eventHandler, pathInfo, size, incomplete);
        }
        catch (Exception ex)
        {
            Log(LogLevel.Error, "Error inside custom event handler: {0}.", ex);
        }
    }

    /// <summary>
    /// If authorization or opening throws, result stays false, the finally block logs a failure and
    /// the exception propagates to the caller.
    /// </summary>
    EntryEnumerator IFileSystem.EnumerateItems(string path, string searchPattern)
    {
        using var _ = this.targetCi.AttachToThread();

        EntryEnumerator handle = null;
        bool result = false;
        try
        {
            RaiseOperationEvent(path, FileSystemOperation.List, FileSystemHandler.OpenDirectory);
            handle = targetFs.Open(path, searchPattern);
            // Wrapping makes NextItem apply hidden-item filtering and makes Close log the
            // enumerated count.
            handle = new DirectoryWrapper(this, handle, path);
            result = true;
        }
        finally
        {
            Log(LogLevel.Debug, "Opening directory '{0}': {1}.", path, ResultText(result));
        }

        return handle;
    }

    FileHandle IFileSystem.OpenFile(string path, FileOpenMode mode, FileAccessOptions access)
    {
        using var _ = this.targetCi.AttachToThread();

        // Starts empty so an unrecognized access value adds no read or write bits; the mode switch
        // below ORs in more bits, for example ReadWrite with Create gives Read | Write | Create.
        FileSystemOperation operation = 0;
        switch (access)
        {
            case FileAccessOptions.Read: operation = FileSystemOperation.Read; break;
            case FileAccessOptions.Write: operation = FileSystemOperation.Write; break;
            case FileAccessOptions.ReadWrite: operation = FileSystemOperation.Read | FileSystemOperation.Write; break;
        }

        // Three states: true where the mode always creates or truncates, false for Open, and null
        // for OpenOrCreate, where it depends on whether the file already exists.
        bool? incomplete = null;
        switch (mode)
        {
            case FileOpenMode.CreateNew:
                operation |= FileSystemOperation.Create;
                incomplete = true;
                break;
            case FileOpenMode.Create:
                operation |= FileSystemOperation.Write | FileSystemOperation.Create;
                incomplete = true;
                break;
            case FileOpenMode.Open:
                incomplete = false;
                break;
            case FileOpenMode.OpenOrCreate:
                operation |= FileSystemOperation.Create;
                break;
            case FileOpenMode.Truncate:
                operation |= FileSystemOperation.Write;
                incomplete = true;
                break;
        }

        FileHandle handle = null;
        bool result = false;
        try
        {
            RaiseOperationEvent(path, operation, FileSystemHandler.OpenFile);

            // determine if this is an upload to a new (or existing) file
            if (admin.HasSessionEnded && incomplete == null)
            {
                // The lookup happens only when a session-ended handler is registered, because
                // incomplete feeds only that event. Example: OpenOrCreate on a missing file gives
                // null info, so incomplete becomes true; without a handler, null collapses to
                // false below.
                var info = targetFs.GetItemInfo(path);
                incomplete = info == null;
            }

            // The inner open runs only after authorization; the wrapper carries the path and the
            // incomplete flag so Close can raise events.
            handle = targetFs.Open(path, mode, access);
            handle = new FileWrapper(this, handle, path, incomplete ?? false);
            result = true;
        }
        finally
        {
            Log(LogLevel.Debug, "Opening file '{0}' ({1}, {2}): {3}.", path, (System.IO.FileMode)mode, (System.IO.FileAccess)access, ResultText(result));
        }

        return handle;
    }

    void IFileSystem.CreateDirectory(string path)
    {
        using var _ = this.targetCi.AttachToThread();

        bool result = false;
        try
        {
            // Creating a directory needs the Create right and is reported through the
            // CreateDirectory handler.
            RaiseOperationEvent(path, FileSystemOperation.Create, FileSystemHandler.CreateDirectory);
            targetFs.CreateDirectory(path);
            result = true;
        }
        finally
        {
            Log(LogLevel.Debug, "Creating directory '{0}': {1}.", path, ResultText(result));
        }
    }

    void IFileSystem.DeleteDirectory(string path)
    {
        using var _ = this.targetCi.AttachToThread();

        bool result = false;
        try
        {
            // Directory and file deletion share the Delete right but use separate handlers, so a
            // handler can tell them apart.
            RaiseOperationEvent(path, FileSystemOperation.Delete, FileSystemHandler.DeleteDirectory);
            targetFs.DeleteDirectory(path);
            result = true;
        }
        finally
        {
            Log(LogLevel.Debug, "Removing directory '{0}': {1}.", path, ResultText(result));
        }
    }

    void IFileSystem.DeleteFile(string path)
    {
        using var _ = this.targetCi.AttachToThread();

        bool result = false;
        try
        {
            RaiseOperationEvent(path, FileSystemOperation.Delete, FileSystemHandler.DeleteFile);
            targetFs.DeleteFile(path);
            result = true;
        }
        finally
        {
            Log(LogLevel.Debug, "Deleting file '{0}': {1}.", path, ResultText(result));
        }
    }

    ItemInfo IFileSystem.GetItemInfo(string path)
    {
        using var _ = this.targetCi.AttachToThread();

        ItemInfo info = null;
        bool result = false;
        try
        {
            // Uses the operation chosen in the constructor from RestrictList instead of a fixed
            // right.
            RaiseOperationEvent(path, this.listAuthorization, FileSystemHandler.GetItemInfo);
            info = targetFs.GetItemInfo(path);
            result = true;
        }
        finally
        {
            // A lookup that succeeds but returns null is logged as "not found" rather than
            // "success".
            string formatted = result && info == null ? "not found" : ResultText(result);
            Log(LogLevel.Debug, "Getting item info on '{0}': {1}.", path, formatted);
        }

        return info;
    }

    void IFileSystem.SetItemInfo(string path, ItemInfo info)
    {
        using var _ = this.targetCi.AttachToThread();

        // Authorization runs before the try block here, so a refusal propagates without a "Setting
        // item info" log line.
        RaiseOperationEvent(path, FileSystemOperation.Write, FileSystemHandler.SetItemInfo);
        bool result = false;
        try
        {
            this.targetFs.SetItemInfo(path, info);
            result = true;
        }
        finally
        {
            Log(LogLevel.Debug, "Setting item info on '{0}': {1}.", path, ResultText(result));
        }
    }

    void IFileSystem.CopyFile(string srcFileName, string destFileName)
    {
        using var _ = this.targetCi.AttachToThread();

        bool result = false;
        try
        {
            // The destination is checked first as a write-and-create open, then the source as a
            // read; if the destination is refused, the source handler is never called.
            RaiseOperationEvent(
                destFileName,
                FileSystemOperation.Write | FileSystemOperation.Create,
                FileSystemHandler.OpenFile);
            RaiseOperationEvent(srcFileName, FileSystemOperation.Read, FileSystemHandler.OpenFile);
            targetFs.CopyFile(srcFileName, destFileName);
            result = true;
        }
        finally
        {
            Log(LogLevel.Debug, "Copying '{0}' to '{1}': {2}.", srcFileName, destFileName, ResultText(result));
        }
    }

    /// <summary>
    /// Handles renames of any item. Checks run only when an authorizing handler is registered. The
    /// source type picks the handler pair: create plus delete directory for directories, otherwise
    /// open-for-write plus delete file. A missing source (null info) takes the file branch.
    /// </summary>
    void IFileSystem.MoveDirectory(string srcPath, string destPath)
    {
        using var _ = this.targetCi.AttachToThread();

        bool result = false;
        try
        {
            if (admin.HasAuthorizing)
            {
                var info = targetFs.GetItemInfo(srcPath);
                if (info != null && info.Type == ItemType.Directory)
                {
                    RaiseOperationEvent(destPath, FileSystemOperation.Create, FileSystemHandler.CreateDirectory);
                    RaiseOperationEvent(srcPath, FileSystemOperation.Delete, FileSystemHandler.DeleteDirectory);
                }
                else
                {
                    RaiseOperationEvent(
                        destPath,
                        FileSystemOperation.Write | FileSystemOperation.Create,
                        FileSystemHandler.OpenFile);
                    RaiseOperationEvent(srcPath, FileSystemOperation.Delete, FileSystemHandler.DeleteFile);
                }
            }

            // Runs even when no authorizing handler exists, in which case no RaiseOperationEvent
            // call is made.
            targetFs.RenameItem(srcPath, destPath);
            result = true;
        }
        finally
        {
            Log(LogLevel.Debug, "Renaming '{0}' to '{1}': {2}.", srcPath, destPath, ResultText(result));
        }
    }

    IItemEnumerator2 IFileSystem.GetPathSettings()
    {
        // Passes the inner roots straight through, with no authorization, thread attachment or
        // logging.
        return targetFs.EnumerateRoots();
    }

    /// <summary>
    /// Shared by both nested wrappers so their inner calls run with the session attached.
    /// </summary>
    private IDisposable AttachToThread() => targetCi.AttachToThread();

    private void Log(LogLevel level, string format, params object[] args) => logger.Log(level, format, args);

    /// <summary>
    /// Forwards calls to the inner handle and keeps running totals that Close turns into created
    /// and ended events.
    /// </summary>
    class FileWrapper : FileHandle, IItemEnumerator
    {
        private EventingFileSystem owner;
        private readonly FileHandle containedHandle;
        private readonly string path;
        /// <summary>
        /// Sum of the count argument of each Write call that returned normally.
        /// </summary>
        private long totalWritten;
        /// <summary>
        /// Null until Read is first called; after that it holds the total bytes returned by Read.
        /// Being non-null is what makes Close raise the created event.
        /// </summary>
        private long? highestWritePosition;
        private readonly bool incomplete;

        public FileHandle InnerFile
        {
            get { return containedHandle; }
        }

        public string Path
        {
            get { return path; }
        }

        public FileWrapper(EventingFileSystem owner, FileHandle containedHandle, string path, bool incomplete)
        {
            this.owner = owner;
            this.containedHandle = containedHandle;
            this.path = path;
            this.incomplete = incomplete;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            using var _ = this.owner.AttachToThread();

            int readNow = this.containedHandle.Read(buffer, offset, count);
            // Example: reads returning 4096, 1000 and then 0 leave the value at 5096; a single
            // read returning 0 still sets it to 0, so the event still fires.
            highestWritePosition = (highestWritePosition ?? 0) + readNow;

            return readNow;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            using var _ = this.owner.AttachToThread();

            this.containedHandle.Write(buffer, offset, count);
            // Added only after the inner write returns, so a throwing write does not count.
            this.totalWritten += count;
        }

        public long Seek(SeekMode origin, long offset)
        {
            using var _ = this.owner.AttachToThread();

            return containedHandle.Seek(origin, offset);
        }

        public void SetItemInfo(ItemInfo info)
        {
            using var _ = this.owner.AttachToThread();

            bool result = false;
            try
            {
                this.containedHandle.SetItemInfo(info);
                result = true;
            }
            finally
            {
                owner.Log(LogLevel.Debug, "Setting item info on '{0}': {1}.", path, ResultText(result));
            }
        }

        /// <summary>
        /// If the inner close throws, the failure is logged and the exception skips both events.
        /// Otherwise both events receive !completed as their incomplete flag. Example: a CreateNew
        /// open with nothing written still raises the ended event with size 0 because incomplete is
        /// true. An Open with 100 bytes written raises it with size 100.
        /// </summary>
        public void Close(bool completed)
        {
            bool result = false;
            try
            {
                using (var _ = this.owner.AttachToThread())
                {
                    this.containedHandle.Close(completed);
                }

                result = true;
            }
            finally
            {
                this.owner.Log(LogLevel.Debug, "Closing file '{0}': {1}.", path, ResultText(result));
            }

            // generate event
            if (highestWritePosition != null)
            {
                this.owner.RaiseCreatedEvent(path, highestWritePosition.GetValueOrDefault(), !completed);
            }

            if (this.incomplete || this.totalWritten > 0)
            {
                this.owner.RaiseUploadedEvent(path, this.totalWritten, !completed);
            }
        }

        public void Flush() => this.containedHandle.Flush();
    }

    /// <summary>
    /// Forwards to the inner enumerator, filters hidden entries and counts entries for the close
    /// log.
    /// </summary>
    class DirectoryWrapper : EntryEnumerator, IItemEnumerator
    {
        private readonly EventingFileSystem owner;
        private readonly EntryEnumerator enclosingHandle;
        private readonly string path;
        /// <summary>
        /// Counts every entry taken from the inner enumerator, including hidden ones that were
        /// skipped.
        /// </summary>
        private int enumerated;

        public string Path
        {
            get { return this.path; }
        }

        public DirectoryWrapper(EventingFileSystem owner, EntryEnumerator enclosingHandle, string path)
        {
            this.owner = owner;
            this.enclosingHandle = enclosingHandle;
            this.path = path;
        }

        public void SetItemInfo(ItemInfo info)
        {
            using var _ = this.owner.AttachToThread();

            bool result = false;
            try
            {
                this.enclosingHandle.SetItemInfo(info);
                result = true;
            }
            finally
            {
                owner.Log(LogLevel.Debug, "Setting item info on '{0}': {1}.", path, ResultText(result));
            }
        }

        /// <summary>
        /// Loops until it finds a visible entry or the inner enumerator is exhausted. Example: if
        /// the inner enumerator yields a hidden entry and then a visible one, a single call
        /// consumes both, raises enumerated by 2 and returns the visible entry.
        /// </summary>
        public ItemInfo NextItem()
        {
            // Reads the value captured from settings when the owning file system was built.
            bool showHidden = this.owner.showHiddenItems;
            using var _ = this.owner.AttachToThread();

            ItemInfo info;
            while (true)
            {
                info = enclosingHandle.NextItem();
                if (info == null)
                {
                    return null;
                }

                this.enumerated += 1;

                if (showHidden || (info.Flags & ItemFlags.Hidden) == 0)
                {
                    break;
                }
            }

            return info;
        }

        public void Close(bool completed)
        {
            bool result = false;
            try
            {
                using (var _ = this.owner.AttachToThread())
                {
                    this.enclosingHandle.Close(completed);
                }

                result = true;
            }
            finally
            {
                // Pluralizes the count, giving "1 item" but "0 items" or "3 items".
                owner.Log(
                    LogLevel.Debug,
                    "Closing directory '{0}': {1} ({2} item{3} enumerated).",
                    path, ResultText(result), enumerated, enumerated == 1 ? "" : "s");
            }
        }
    }
}
