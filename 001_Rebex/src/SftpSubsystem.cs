/*
 * Serves SFTP requests from one channel against an IFileSystem rooted at the application path.
 * TryProcess accepts only Init until a version is negotiated. After that it reads each request id
 * and dispatches by packet type to a Process method, which resolves client paths through ReadPath
 * and ResolvePath before calling the filesystem. Open files and directories live in the handles
 * list, whose slot index is the four-byte handle sent to the client, and they are closed together
 * when the channel closes. Replies are built in pooled buffers and go back to their pool only
 * after SendRaw's asynchronous send completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

// Filesystem-based SFTP server intended for hosting one filesystem.
internal class SftpSubsystem : PacketChannelBase
{
    // protocol constants
    const string fsync = "fsync@openssh.com";
    /// <summary>
    /// Extension names accepted in Extended requests. Both check-file names lead to the same hash
    /// routine and differ only in whether the file is named by path or by an open handle.
    /// </summary>
    const string check_file_name = "check-file-name";
    const string check_file_handle = "check-file-handle";

    // large packets being sent
    readonly BufferPool bufferPool;

    // small packets being sent
    readonly BufferPool controlBufferPool;

    // login directory
    readonly string basePath;

    /// <summary>
    /// Passed to PathFormatter.NormalizePath with every client path that ReadPath reads.
    /// </summary>
    readonly bool chroot;

    readonly IFileSystem filesystem;
    /// <summary>
    /// Supplies Combine for ResolvePath, the rules for path normalization, and the SupportsFlush
    /// test that decides whether fsync is advertised at Init.
    /// </summary>
    readonly IItemEnumerator2 restrictions;
    private readonly ILogger2 _info;
    /// <summary>
    /// The channel saved in OnFinishing, which OnError reports errors against; it stays null for
    /// errors raised before that call.
    /// </summary>
    IChannel info;
    /// <summary>
    /// Set when the channel name starts with WinSCP, and passed to FormatListEntry when long names
    /// are built for versions below 4.
    /// </summary>
    bool winscp;

    /// <summary>
    /// Zero until the Init packet arrives. ProcessInit clamps the client's value to 1..4, so zero
    /// only ever means not yet negotiated.
    /// </summary>
    int protocolVersion;

    /// <summary>
    /// Starts as the configured encoding and is switched to UTF-8 for version 4. After Init both
    /// SendPacket and the request reader use it.
    /// </summary>
    System.Text.Encoding encoding;

    // Each successfully opened file or directory is automatically assigned
    // the smallest available handle.
    // Each file and directory also keeps its handle during its lifetime.
    readonly List<OpenHandle> handles;

    /// <summary>
    /// Large buffers are 65549 bytes, so a 65536-byte read reply and its 13-byte header fit in one.
    /// The 256-byte control buffers hold the fixed-size Handle and OK replies.
    /// </summary>
    public SftpSubsystem(ILogger2 args, IFileSystem fs) : base("sftp")
    {
        bufferPool = new BufferPool(65549, 16);
        basePath = args.GetApplicationPath();
        controlBufferPool = new BufferPool(256, 16);
        filesystem = fs;
        chroot = args.GetSetting(ConfigKeys.Chroot, false);
        encoding = args.GetEncoding();
        handles = new List<OpenHandle>();
        restrictions = filesystem.GetPathSettings();
        _info = args;
    }

    /// <summary>
    /// Records the channel for error reports and detects WinSCP clients by the channel name.
    /// </summary>
    protected override void OnFinishing(IChannel channel)
    {
        info = channel;
        winscp = channel.ChannelName.StartsWith("WinSCP");
    }

    protected override void OnError(Exception error)
    {
        _info.ReportError(info, error);
    }

    /// <summary>
    /// Closes every item that is still open, using Close(false) rather than the Close(true) of an
    /// explicit Close request. It then empties the table, so later lookups find no handle.
    /// </summary>
    protected override void OnClosed()
    {
        foreach (OpenHandle handle in handles)
        {
            if (handle != null)
            {
                IItemEnumerator fileHandle = handle.Handle;
                if (fileHandle != null)
                {
                    fileHandle.Close(false);
                }
            }
        }
        handles.Clear();
    }


    /// <summary>
    /// Joins a normalized client path onto the login directory, and an empty path yields the login
    /// directory itself. An ArgumentException from Combine becomes a ProtocolException, which
    /// TryProcess answers with a Failure status saying Invalid path.
    /// </summary>
    private string ResolvePath(string path)
    {
        if (path.Length == 0) return basePath;

        try
        {
            return restrictions.Combine(basePath, path);
        }
        catch (ArgumentException)
        {
            throw new ProtocolException("Invalid path.");
        }
    }

    /// <summary>
    /// Reuses the lowest null slot and appends only when none is free, so ids stay small. Example:
    /// slots 0, 1 and 2 are in use and 1 is closed, so the next open gets id 1; with no gap it
    /// would get id 3. The slot index becomes OpenHandle.Id, which is the handle the client sees.
    /// </summary>
    private OpenHandle AddHandle(bool isFile, string path, IItemEnumerator item, SftpOpenFlags flags)
    {
        int index = -1;
        for (int i = 0; i < handles.Count; i++)
        {
            if (handles[i] == null)
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            index = handles.Count;
            handles.Add(null);
        }

        OpenHandle handle = new OpenHandle(index, isFile, path, item, flags);
        handles[index] = handle;
        return handle;
    }

    /// <summary>
    /// Accepts a handle only if its string is exactly four bytes and names an occupied slot, which
    /// matches what SendHandle sends. On any mismatch it has already sent an Invalid handle status,
    /// so callers just return when they get null.
    /// </summary>
    private OpenHandle GetHandle(BigEndianWriter reader, int requestId, out IItemEnumerator item)
    {
        int length = reader.ReadInt32();
        if (4 == length)
        {
            int index = reader.ReadInt32();
            if (index < handles.Count && index >= 0)
            {
                OpenHandle handle = handles[index];
                if (handle != null)
                {
                    item = handle.Handle;
                    return handle;
                }
            }
        }

        SendStatus(requestId, SftpStatusCode.Failure, "Invalid handle.");
        item = null;
        return null;
    }

    /// <summary>
    /// Narrows GetHandle to directory handles and sends its own failure when the slot holds a file.
    /// A null result means a status has already been sent.
    /// </summary>
    private EntryEnumerator GetDirectory(BigEndianWriter reader, int requestId)
    {
        IItemEnumerator item;
        OpenHandle handle = GetHandle(reader, requestId, out item);
        if (handle == null) return null;

        EntryEnumerator directory = item as EntryEnumerator;
        if (directory == null) SendStatus(requestId, SftpStatusCode.Failure, "Not a directory handle.");
        return directory;
    }

    /// <summary>
    /// The handle out parameter is set even when the item turns out not to be a file, so callers
    /// must test the returned file, not the handle.
    /// </summary>
    private FileHandle GetFile(BigEndianWriter reader, int requestId, out OpenHandle handle)
    {
        IItemEnumerator item;
        handle = GetHandle(reader, requestId, out item);
        if (handle == null) return null;

        FileHandle file = item as FileHandle;
        if (file == null) SendStatus(requestId, SftpStatusCode.Failure, "Not a file handle.");
        return file;
    }

    /// <summary>
    /// Builds the attribute record that stat and readdir return. Version 4 and later also get
    /// create and access times, while earlier versions get only the modify time. Owner and group
    /// ids and names are left empty.
    /// </summary>
    private FileEntry ToAttributes(ItemInfo item)
    {
        SftpAttributeFlags flags = SftpAttributeFlags.Size | SftpAttributeFlags.Permissions;
        if (protocolVersion >= 4)
            flags |= SftpAttributeFlags.ModifyTime | SftpAttributeFlags.CreateTime | SftpAttributeFlags.AccessTime;
        else
            flags |= SftpAttributeFlags.ModifyTime;

        // Permission bits start at 256, and 128 is added unless the item is read-only; then a
        // value for the item type is ORed in. Example: a writable directory gives 256 | 128 |
        // 16448 = 16832, and a read-only file gives 256 | 32768 = 33024.
        uint num = 256u;
        SftpFileType type;
        if ((item.Flags & ItemFlags.ReadOnly) == 0) num |= 128u;

        switch (item.Type)
        {
            case Rebex.IO.ItemType.Directory:
                num |= 16448u;
                type = SftpFileType.Directory;
                break;
            case Rebex.IO.ItemType.Device:
                // Devices and unknown types replace the value outright and drop the read and write
                // bits computed above.
                num = 24576u;
                type = SftpFileType.Special;
                break;
            case Rebex.IO.ItemType.File:
                num |= 32768u;
                type = SftpFileType.Regular;
                break;
            default:
                num = 0u;
                type = SftpFileType.Unknown;
                break;
        }

        DateTime dateTime = item.CreationTime;
        DateTime atime = item.LastAccessTime;
        DateTime mtime = item.LastWriteTime;
        return new FileEntry(protocolVersion, flags, item.Length, 0, 0, null, null, num, type, dateTime, atime, mtime);
    }

    /// <summary>
    /// The long listing text is built only below version 4, with the same timestamp for every entry
    /// of one readdir reply. Version 4 entries carry a null long name.
    /// </summary>
    private LocalHeader ToName(ItemInfo item, DateTime now)
    {
        return new LocalHeader(item.Name, (protocolVersion < 4) ? PathFormatter.FormatListEntry(item, now, winscp, _info.Name2, 1) : null, ToAttributes(item));
    }

    /// <summary>
    /// Turns client attributes into a partial ItemInfo. Only the times and the length are filled;
    /// type, flags and name stay null, and any field whose flag bit is clear stays null. Below
    /// version 4 the ModifyTime bit decides both the write time and the access time.
    /// </summary>
    private static ItemInfo ToItemInfo(FileEntry attributes)
    {
        DateTime? lastAccessTimeUtc = null;
        DateTime? lastWriteTimeUtc = null;
        DateTime? creationTimeUtc = null;
        long? length = null;
        SftpAttributeFlags flags = attributes.Flags;
        if (attributes.Version >= 4)
        {
            if ((flags & SftpAttributeFlags.ModifyTime) != 0) lastWriteTimeUtc = attributes.CreatedTime;
            if ((flags & SftpAttributeFlags.CreateTime) != 0) creationTimeUtc = attributes.ModifiedTime;
            if ((flags & SftpAttributeFlags.AccessTime) != 0) lastAccessTimeUtc = attributes.AccessedTime;
        }
        else if ((flags & SftpAttributeFlags.ModifyTime) != 0)
        {
            lastWriteTimeUtc = attributes.CreatedTime;
            lastAccessTimeUtc = attributes.AccessedTime;
        }
        if ((flags & SftpAttributeFlags.Size) != 0) length = attributes.PackedSize;

        return new ItemInfo(default(Rebex.IO.ItemType?), default(ItemFlags?), null, length, creationTimeUtc, lastAccessTimeUtc, lastWriteTimeUtc);
    }

    /// <summary>
    /// Maps open flags to a file mode. With Create, Exclusive gives CreateNew, otherwise Truncate
    /// gives Create, otherwise OpenOrCreate. Without Create, Exclusive or Truncate returns zero,
    /// which ProcessOpen rejects; plain flags give Open.
    /// </summary>
    private static FileOpenMode GetOpenMode(SftpOpenFlags flags)
    {
        if ((flags & SftpOpenFlags.Create) != 0)
        {
            if ((flags & SftpOpenFlags.Exclusive) != 0) return FileOpenMode.CreateNew;
            if ((flags & SftpOpenFlags.Truncate) != 0) return FileOpenMode.Create;
            return FileOpenMode.OpenOrCreate;
        }
        else
        {
            if ((flags & SftpOpenFlags.Exclusive) != 0) return 0;
            if ((flags & SftpOpenFlags.Truncate) != 0) return 0;
            return FileOpenMode.Open;
        }
    }

    /// <summary>
    /// Gives zero when neither Read nor Write is set, and ProcessOpen treats that as an invalid
    /// access mode.
    /// </summary>
    private static FileAccessOptions GetAccess(SftpOpenFlags flags)
    {
        FileAccessOptions access = 0;
        if ((flags & SftpOpenFlags.Read) != 0) access |= FileAccessOptions.Read;
        if ((flags & SftpOpenFlags.Write) != 0) access |= FileAccessOptions.Write;
        return access;
    }

    /// <summary>
    /// Returns false to reject the packet: a non-Init packet before negotiation, or a failure to
    /// send the internal error status. Otherwise it returns true even when the request failed,
    /// because each failure is answered with a status.
    /// </summary>
    protected override bool TryProcess(BigEndianWriter reader)
    {
        SftpPacketType type = (SftpPacketType)reader.ReadByte();
        if (protocolVersion == 0)
        {
            if (type != SftpPacketType.Init) return false;
            ProcessInit(reader);
            return true;
        }

        // Every packet after Init begins with a request id. It is read here so that malformed
        // requests can still be answered against it.
        int requestId = reader.ReadInt32();
        try
        {
            switch (type)
            {
                case SftpPacketType.Open:
                    ProcessOpen(reader, requestId);
                    break;
                case SftpPacketType.Close:
                    ProcessClose(reader, requestId);
                    break;
                case SftpPacketType.Read:
                    ProcessRead(reader, requestId);
                    break;
                case SftpPacketType.Write:
                    ProcessWrite(reader, requestId);
                    break;
                case SftpPacketType.Lstat:
                case SftpPacketType.Fstat:
                case SftpPacketType.Stat:
                    ProcessStat(reader, requestId, type);
                    break;
                case SftpPacketType.Fsetstat:
                    ProcessFSetStat(reader, requestId);
                    break;
                case SftpPacketType.Opendir:
                    ProcessOpenDir(reader, requestId);
                    break;
                case SftpPacketType.Readdir:
                    ProcessReadDir(reader, requestId);
                    break;
                case SftpPacketType.Rename:
                    // Rename needs version 2 and the link requests need version 3. Older sessions
                    // get OperationUnsupported, which SendStatus may lower to Failure.
                    if (protocolVersion < 2)
                    {
                        SendStatus(requestId, SftpStatusCode.OperationUnsupported, "Request not supported.");
                        break;
                    }
                    ProcessPathRequest(reader, requestId, type);
                    break;
                case SftpPacketType.Readlink:
                case SftpPacketType.Symlink:
                    if (protocolVersion < 3)
                    {
                        SendStatus(requestId, SftpStatusCode.OperationUnsupported, "Request not supported.");
                        break;
                    }
                    ProcessPathRequest(reader, requestId, type);
                    break;
                case SftpPacketType.Setstat:
                case SftpPacketType.Remove:
                case SftpPacketType.Mkdir:
                case SftpPacketType.Rmdir:
                case SftpPacketType.Realpath:
                    ProcessPathRequest(reader, requestId, type);
                    break;
                case SftpPacketType.Extended:
                    ProcessExtended(reader, requestId, type);
                    break;
                // Unsupported
                case SftpPacketType.Unblock:
                default:
                    SendStatus(requestId, SftpStatusCode.OperationUnsupported, "Request not supported.");
                    break;
            }
        }
        catch (System.IO.EndOfStreamException ex)
        {
            // A request body shorter than its fields ends up here and is answered as BadMessage.
            _info.Log(Rebex.LogLevel.Debug, "SFTP packet parser error: {0}", ex.Message);
            SendStatus(requestId, SftpStatusCode.BadMessage, "Error while parsing request.");
        }
        catch (ProtocolException ex)
        {
            _info.Log(Rebex.LogLevel.Debug, "SFTP protocol error: {0}", ex.Message);
            SendStatus(requestId, SftpStatusCode.Failure, ex.Message);
        }
        catch (FileSystemException2 ex)
        {
            // The native code is logged in hex only when there is one and no mapped ErrorCode.
            // SendError then turns ErrorCode into a status.
            if (ex.NativeErrorCode != 0 && ex.ErrorCode == 0)
                _info.Log(Rebex.LogLevel.Verbose, "Filesystem access error: {0} (0x{1:X8}).",
                    ex.Message, ex.NativeErrorCode);
            else
                _info.Log(Rebex.LogLevel.Verbose, "Filesystem access error: {0}", ex.Message);

            SendError(requestId, ex);
        }
        catch (Exception ex)
        {
            // Unexpected exceptions go to OnError and get a generic reply. If even that reply
            // cannot be sent, the method returns false.
            OnError(ex);
            try
            {
                SendStatus(requestId, SftpStatusCode.Failure, "Internal server error.");
            }
            catch
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Routes the three known extension names, and any other name gets OperationUnsupported.
    /// ProcessInit advertises fsync only when flushing is supported, but this method accepts it in
    /// every session.
    /// </summary>
    private void ProcessExtended(BigEndianWriter reader, int requestId, SftpPacketType type)
    {
        string text = reader.ReadString();
        if (text == fsync || text == check_file_name || text == check_file_handle)
        {
            if (text == fsync)
            {
                HandleFsync(reader, requestId);
                return;
            }

            if (text == check_file_name)
            {
                HashFileByName(reader, requestId);
                return;
            }

            HashFileByHandle(reader, requestId);
            return;
        }

        SendStatus(requestId, SftpStatusCode.OperationUnsupported, "Extended request not supported.");
    }

    /// <summary>
    /// Hashes a file the client already opened. Unlike HashFileByName it does not close the file
    /// afterwards, because the handle table still owns it.
    /// </summary>
    private void HashFileByHandle(BigEndianWriter reader, int requestId)
    {
        IItemEnumerator item;
        OpenHandle handle = GetHandle(reader, requestId, out item);
        if (handle == null) return;

        if (!(item is FileHandle))
        {
            SendStatus(requestId, SftpStatusCode.Failure, "Handle does not belong to a file");
        }
        else
        {
            ComputeFileHash(reader, requestId, (FileHandle)item);
        }
    }

    /// <summary>
    /// Opens the named file read-only just for the hash and closes it in finally, so a failed hash
    /// or reply does not leave the file open.
    /// </summary>
    private void HashFileByName(BigEndianWriter reader, int requestId)
    {
        string val = ReadPath(reader);
        val = ResolvePath(val);

        FileHandle file = filesystem.OpenFile(val, FileOpenMode.Open, FileAccessOptions.Read);
        try
        {
            ComputeFileHash(reader, requestId, file);
        }
        finally
        {
            file.Close(true);
        }
    }

    /// <summary>
    /// Reads the rest of a check-file request: comma-separated algorithm names in the client's
    /// order of preference, then the start offset, length and block size. The first name that the
    /// hash provider supports is used.
    /// </summary>
    private void ComputeFileHash(BigEndianWriter reader, int requestId, FileHandle file)
    {
        string name = reader.ReadString();
        ulong num = reader.ReadUInt64();
        ulong num2 = reader.ReadUInt64();
        uint num3 = reader.ReadUInt32();

        // A block size of zero is accepted, as is any value of 256 or more; only 1 through 255 are
        // refused.
        if (num3 > 0 && num3 < 256)
        {
            SendStatus(requestId, SftpStatusCode.Failure, "Block size must be at least 256 bytes");
            return;
        }

        Rebex.Security.Cryptography.HashingAlgorithmId algorithm = name.Split(',')
            .Select(AlgorithmIdentifierFactory.Parse)
            .FirstOrDefault(id => Rebex.Security.Cryptography.HashProvider.IsSupported(id, true));
        if (algorithm == 0)
        {
            SendStatus(requestId, SftpStatusCode.Failure, "No common hashing algorithms");
            return;
        }

        // An offset that does not fit in a long throws NotSupportedException, which the general
        // catch in TryProcess answers as an internal server error.
        if (num > 9223372036854775807uL)
        {
            throw new NotSupportedException("Offsets higher than " + long.MaxValue +
                                            " are not supported.");
        }

        // The length and block size are passed on unchanged, and the reply names the chosen
        // algorithm next to the hash bytes.
        byte[] hash = Rebex.IO.Checksum.Compute(file, (Rebex.IO.ChecksumAlgorithm)algorithm, (long)num,
            num2, num3);

        SendPacket(requestId, new CheckFileReplyPacket(AlgorithmIdentifierFactory.GetName(algorithm), hash));
    }

    /// <summary>
    /// Clamps the client's version to 1..4: a client asking for 6 gets 4, and one sending 0 gets 1.
    /// Version 4 switches to UTF-8 and advertises newline; earlier versions advertise the newline
    /// and charset extensions with the current encoding. The reply carries no request id.
    /// </summary>
    private void ProcessInit(BigEndianWriter reader)
    {
        protocolVersion = Math.Max(1, Math.Min(reader.ReadInt32(), 4));

        List<string> list = new List<string>();
        if (protocolVersion > 3)
        {
            encoding = Encoding.UTF8;
            list.Add("newline");
            list.Add(ArgumentValidator.NewLine);
        }
        else
        {
            list.Add("newline@sftp.ws");
            list.Add(ArgumentValidator.NewLine);
            list.Add("charset@sftp.ws");
            list.Add(this.encoding.WebName);
        }

        if (restrictions.SupportsFlush)
        {
            list.Add(fsync);
            list.Add("1");
        }

        var version = new VersionPacket(protocolVersion, list.ToArray());
        // The reader takes the session encoding before the reply goes out, so later request
        // strings are decoded the same way that replies are encoded.
        reader.Encoding = this.encoding;
        SendPacket(null, version);
    }

    /// <summary>
    /// Opens a directory enumeration for the resolved path and stores it with no open flags, so it
    /// never counts as append or no-seek.
    /// </summary>
    private void ProcessOpenDir(BigEndianWriter reader, int requestId)
    {
        string path = this.ReadPath(reader);
        path = this.ResolvePath(path);
        EntryEnumerator directory = this.filesystem.EnumerateItems(path, "*");
        OpenHandle handle = this.AddHandle(false, path, directory, 0);
        SendHandle(requestId, handle.Id);
    }

    /// <summary>
    /// Checks run in order: unknown flag bits, then open mode, then access. Each has its own
    /// failure status, sent before the path is resolved or the file is opened.
    /// </summary>
    private void ProcessOpen(BigEndianWriter reader, int requestId)
    {
        string text = ReadPath(reader);
        uint num = reader.ReadUInt32();
        // Any bit above the lowest seven is refused; for example, a flags value of 128 fails here.
        if ((num & -128) != 0)
        {
            SendStatus(requestId, SftpStatusCode.Failure, "Unsupported file open mode.");
            return;
        }

        SftpOpenFlags flags = (SftpOpenFlags)num;
        FileEntry attributes = new FileEntry(reader, protocolVersion);
        FileOpenMode mode = GetOpenMode(flags);
        if (mode == 0)
        {
            SendStatus(requestId, SftpStatusCode.Failure, "Invalid file open mode.");
            return;
        }

        FileAccessOptions access = GetAccess(flags);
        if (access == 0)
        {
            SendStatus(requestId, SftpStatusCode.Failure, "Invalid file access mode.");
            return;
        }

        string text2 = ResolvePath(text);
        if ((flags & SftpOpenFlags.Create) != 0) ToItemInfo(attributes);
        FileHandle f = filesystem.OpenFile(text2, mode, access);

        OpenHandle handle = AddHandle(true, text2, f, flags);
        SendHandle(requestId, handle.Id);
    }

    /// <summary>
    /// Closes the item and frees its slot so that AddHandle can reuse the id. If Close throws, the
    /// slot stays occupied and TryProcess answers instead of the OK.
    /// </summary>
    private void ProcessClose(BigEndianWriter reader, int requestId)
    {
        IItemEnumerator item;
        OpenHandle handle = GetHandle(reader, requestId, out item);
        if (handle == null) return;

        item.Close(true);
        handles[handle.Id] = null;

        SendOk(requestId);
    }

    /// <summary>
    /// Sends file data straight from a pooled buffer: the data is read in at offset 13, and the
    /// 13-byte header is then written in front of it.
    /// </summary>
    private void ProcessRead(BigEndianWriter reader, int requestId)
    {
        OpenHandle handle;
        FileHandle file = this.GetFile(reader, requestId, out handle);
        if (file == null) return;

        if (handle.IsAppendMode)
        {
            this.SendStatus(requestId, SftpStatusCode.Failure, "Cannot read in append mode.");
            return;
        }

        long num = reader.ReadInt64();
        // Seeks only when the requested offset differs from the tracked position and the handle
        // was not opened no-seek, so sequential reads skip the seek. A no-seek handle ignores the
        // offset.
        if (!handle.IsPositionFixed && num != handle.Position) handle.Position = file.Seek(SeekMode.Begin, num);

        // A single read is capped at 64 KiB. The bufferPool's 65549-byte buffers hold exactly
        // that plus the 13-byte header.
        int num2 = Math.Min(reader.ReadInt32(), 65536);
        BigEndianWriter packet = this.bufferPool.Rent();
        packet.EnsureCapacity(13 + num2);
        byte[] array = packet.GetBuffer();
        int num3 = 0;
        bool eof = false;
        try
        {
            // Loops because one Read may return fewer bytes than asked. A zero return ends the
            // loop as end of file, and each chunk moves the tracked position forward.
            while (num2 > 0)
            {
                int num4 = file.Read(array, 13 + num3, num2);
                if (num4 == 0)
                {
                    eof = true;
                    break;
                }

                num2 -= num4;
                num3 += num4;
                handle.Position += num4;
            }
        }
        catch
        {
            // The rented buffer must go back to the pool when reading throws, because SendRaw,
            // which would release it, never runs.
            packet.Dispose();
            throw;
        }

        // End of file is reported only when nothing at all was read; a short read still returns
        // the bytes it got.
        if (eof && num3 == 0)
        {
            packet.Dispose();
            this.SendStatus(requestId, SftpStatusCode.EndOfFile, "End of file.");
            return;
        }

        // The length field counts type, id, data length and data. Example: reading 1000 bytes
        // gives a length of 1009 and a 1013-byte packet.
        ArrayCopier.WriteInt32(array, 0, num3 + 9);
        array[4] = (byte)SftpPacketType.Data;
        ArrayCopier.WriteInt32(array, 5, requestId);
        ArrayCopier.WriteInt32(array, 9, num3);

        packet.Length = 13 + num3;
        SendRaw(packet);
    }

    /// <summary>
    /// Writes data taken directly from the request buffer. Append handles seek to the end before
    /// every write and ignore the client's offset; other handles seek as in ProcessRead.
    /// </summary>
    private void ProcessWrite(BigEndianWriter reader, int requestId)
    {
        OpenHandle handle;
        FileHandle file = this.GetFile(reader, requestId, out handle);
        if (file == null) return;

        long num = reader.ReadInt64();
        if (handle.IsAppendMode)
            handle.Position = file.Seek(SeekMode.End, 0L);
        else if (!handle.IsPositionFixed && num != handle.Position)
            handle.Position = file.Seek(SeekMode.Begin, num);

        int num2 = reader.ReadInt32();
        byte[] array = reader.GetBuffer();
        int num3 = reader.Position;
        int num4 = reader.Length - num3;
        // The declared data length must fit in the bytes left in the request. A larger value is
        // answered with BadMessage and nothing is written.
        if (num2 > num4)
        {
            this.SendStatus(requestId, SftpStatusCode.BadMessage, "Badly formed packet received.");
            return;
        }

        file.Write(array, num3, num2);
        handle.Position += num2;
        this.SendOk(requestId);
    }

    /// <summary>
    /// Returns one batch of entries per request and EndOfFile once the enumerator yields nothing,
    /// so clients call it again until that status arrives.
    /// </summary>
    private void ProcessReadDir(BigEndianWriter reader, int requestId)
    {
        EntryEnumerator directory = this.GetDirectory(reader, requestId);
        if (directory == null) return;

        DateTime now = DateTime.Now;
        List<LocalHeader> list = new List<LocalHeader>();
        NamePacket packet = new NamePacket(list);
        int num = 0;
        ItemInfo item;
        while ((item = directory.NextItem()) != null)
        {
            LocalHeader name = this.ToName(item, now);
            list.Add(name);
            num += name.TotalLength;

            // The check comes after the add, so a batch holds at most 65 entries, or ends with the
            // first entry that brings the total to 16384 bytes or more.
            if (list.Count > 64 || num >= 16384) break;
        }

        if (list.Count > 0)
        {
            SendPacket(requestId, packet);
            return;
        }

        SendStatus(requestId, SftpStatusCode.EndOfFile, "End of directory.");
    }

    /// <summary>
    /// The first path is read and resolved before the type is checked, so readlink and symlink also
    /// fail on an invalid path. Remove, Mkdir, Rmdir, Setstat and Rename end in the shared OK reply
    /// after their filesystem call returns; if the call throws, TryProcess answers instead.
    /// </summary>
    private void ProcessPathRequest(BigEndianWriter reader, int requestId, SftpPacketType type)
    {
        string text = ReadPath(reader);
        string text2 = ResolvePath(text);
        ItemInfo item;
        if (type == SftpPacketType.Readlink)
        {
            SendStatus(requestId, SftpStatusCode.Failure, "Not a symlink.");
            return;
        }

        if (type == SftpPacketType.Symlink)
        {
            SendStatus(requestId, SftpStatusCode.Failure, "Symlinks not supported.");
            return;
        }

        if (type == SftpPacketType.Remove)
        {
            filesystem.DeleteFile(text2);
        }
        else if (type == SftpPacketType.Mkdir)
        {
            FileEntry attributes = new FileEntry(reader, protocolVersion);
            item = ToItemInfo(attributes);
            if ((item.Fields & ItemFields.Flags) != 0)
            {
                SendStatus(requestId, SftpStatusCode.Failure, "Cannot set specified flags.");
                return;
            }

            filesystem.CreateDirectory(text2);
        }
        else if (type == SftpPacketType.Rmdir)
        {
            filesystem.DeleteDirectory(text2);
        }
        else if (type == SftpPacketType.Realpath)
        {
            // Realpath replies with the resolved server path as a single name entry rather than
            // with a status.
            this.SendPacket(requestId, new NamePacket(new LocalHeader(this.protocolVersion, text2)));
            return;
        }
        else if (type != SftpPacketType.Rename)
        {
            if (type != SftpPacketType.Setstat)
            {
                SendStatus(requestId, SftpStatusCode.Failure, "Bad packet type.");
            }
            else
            {
                FileEntry attributes = new FileEntry(reader, protocolVersion);
                item = ToItemInfo(attributes);
                filesystem.SetItemInfo(text2, item);
            }
        }
        else
        {
            // Rename reads a second path, resolved the same way, as the destination.
            string text3 = this.ReadPath(reader);
            text3 = this.ResolvePath(text3);
            filesystem.MoveDirectory(text2, text3);
        }

        SendOk(requestId);
    }

    /// <summary>
    /// Lstat and Stat both resolve a client path. Fstat reuses the resolved path stored with the
    /// open handle, so its attributes come from a new lookup, not from the open item.
    /// </summary>
    private void ProcessStat(BigEndianWriter reader, int requestId, SftpPacketType type)
    {
        string text;
        if (type == SftpPacketType.Lstat)
        {
            string path = this.ReadPath(reader);
            text = this.ResolvePath(path);
        }
        else
        {
            if (type != SftpPacketType.Fstat)
            {
                if (type != SftpPacketType.Stat)
                {
                    SendStatus(requestId, SftpStatusCode.Failure, "Bad packet type.");
                    return;
                }

                string path = this.ReadPath(reader);
                text = this.ResolvePath(path);
            }
            else
            {
                IItemEnumerator item;
                OpenHandle handle = this.GetHandle(reader, requestId, out item);
                if (handle == null) return;

                text = handle.Path;
            }
        }

        // Version 4 requests carry an extra uint32 after the path or handle; it is read and
        // ignored.
        if (this.protocolVersion >= 4)
        {
            reader.ReadUInt32();
        }

        ItemInfo itemInfo = this.filesystem.GetItemInfo(text);
        // A null lookup result is answered with NoSuchFile.
        if (itemInfo == null)
        {
            this.SendStatus(requestId, SftpStatusCode.NoSuchFile, "File not found.");
            return;
        }

        FileEntry attributes = this.ToAttributes(itemInfo);
        this.SendPacket(requestId, new FileEntryRecord(attributes));
    }

    /// <summary>
    /// Applies the client's attributes to the open file or directory itself instead of looking up
    /// its path again.
    /// </summary>
    private void ProcessFSetStat(BigEndianWriter reader, int requestId)
    {
        IItemEnumerator item;
        OpenHandle handle = this.GetHandle(reader, requestId, out item);
        if (handle == null) return;

        ItemInfo info = ToItemInfo(new FileEntry(reader, this.protocolVersion));
        item.SetItemInfo(info);
        this.SendOk(requestId);
    }

    /// <summary>
    /// Flushes an open file. A file system that throws NotSupportedException gets
    /// OperationUnsupported, while any other failure goes on to TryProcess.
    /// </summary>
    public void HandleFsync(BigEndianWriter reader, int requestId)
    {
        FileHandle f = GetFile(reader, requestId, out _);
        if (f == null) return;

        try
        {
            f.Flush();
        }
        catch (NotSupportedException)
        {
            SendStatus(requestId, SftpStatusCode.OperationUnsupported, "Extended request not supported on this file system.");
            return;
        }

        SendOk(requestId);
    }

    /// <summary>
    /// Every client path passes through here, so it is logged and normalized with the restrictions
    /// and chroot setting before ResolvePath joins it to the login directory.
    /// </summary>
    private string ReadPath(BigEndianWriter reader)
    {
        string text = reader.ReadText();
        this._info.Log(Rebex.LogLevel.Verbose, "Resolving path: {0}", text);
        text = PathFormatter.NormalizePath(text, this.restrictions, this.chroot);
        return text;
    }

    /// <summary>
    /// Maps file system error codes to SFTP statuses. Exists errors become FileAlreadyExists from
    /// version 4 on and NoSuchFile before it, and unmapped codes become Failure. The exception
    /// message is sent as the status text.
    /// </summary>
    private void SendError(int requestId, FileSystemException2 error)
    {
        SftpStatusCode code;
        switch (error.ErrorCode)
        {
            case FileSystemErrorCode.TargetExists:
            case FileSystemErrorCode.AlreadyExists:
                code = this.protocolVersion >= 4 ? SftpStatusCode.FileAlreadyExists : SftpStatusCode.NoSuchFile;
                break;
            case FileSystemErrorCode.AccessDenied:
            case FileSystemErrorCode.Unauthorized:
                code = SftpStatusCode.PermissionDenied;
                break;
            case FileSystemErrorCode.InvalidHandle:
                code = SftpStatusCode.InvalidHandle;
                break;
            case FileSystemErrorCode.ReadOnly:
                code = SftpStatusCode.WriteProtect;
                break;
            case FileSystemErrorCode.NotFound:
                code = SftpStatusCode.NoSuchFile;
                break;
            default:
                code = SftpStatusCode.Failure;
                break;
        }
        this.SendStatus(requestId, code, error.Message);
    }

    /// <summary>
    /// Before version 4, any code at or above InvalidHandle is collapsed to Failure.
    /// </summary>
    private void SendStatus(int requestId, SftpStatusCode code, string message)
    {
        if (this.protocolVersion < 4)
        {
            if (code >= SftpStatusCode.InvalidHandle)
            {
                code = SftpStatusCode.Failure;
            }
        }
        this.SendPacket(requestId, new TaggedStringRecord(code, message));
    }

    /// <summary>
    /// Fixed 17-byte reply. Its length of 13 covers the type, the request id, a string length of 4
    /// and the four-byte slot index that GetHandle expects back.
    /// </summary>
    private void SendHandle(int requestId, int handleId)
    {
        BigEndianWriter packet = this.controlBufferPool.Rent();
        byte[] array = packet.GetBuffer();
        ArrayCopier.WriteInt32(array, 0, 13);
        array[4] = (byte)SftpPacketType.Handle;
        ArrayCopier.WriteInt32(array, 5, requestId);
        ArrayCopier.WriteInt32(array, 9, 4);
        ArrayCopier.WriteInt32(array, 13, handleId);
        packet.Length = 17;
        this.SendRaw(packet);
    }

    /// <summary>
    /// Fixed 23-byte status reply. Its length of 19 covers the type, the request id, status code 0,
    /// a two-byte message and an empty language tag.
    /// </summary>
    private void SendOk(int requestId)
    {
        BigEndianWriter packet = this.controlBufferPool.Rent();
        byte[] array = packet.GetBuffer();
        ArrayCopier.WriteInt32(array, 0, 19);
        array[4] = (byte)SftpPacketType.Status;
        ArrayCopier.WriteInt32(array, 5, requestId);
        ArrayCopier.WriteInt32(array, 9, 0);
        ArrayCopier.WriteInt32(array, 13, 2);
        array[17] = 79;
        array[18] = 75;
        ArrayCopier.WriteInt32(array, 19, 0);
        packet.Length = 23;
        this.SendRaw(packet);
    }

    /// <summary>
    /// Writes a zero length placeholder, then the type, the optional request id and the record
    /// body, and patches the length last. Only bytes 1 to 3 are patched and byte 0 keeps the zero
    /// from the placeholder, so the length must stay below 16777216.
    /// </summary>
    private void SendPacket(int? requestId, RecordBase record)
    {
        BigEndianWriter packet = this.bufferPool.Rent();
        packet.Encoding = this.encoding;
        byte[] array = packet.GetBuffer();
        packet.Length = 0;
        packet.WriteInt32(0);
        packet.WriteByte((byte)record.Kind);
        if (requestId != null)
        {
            packet.WriteInt32(requestId.Value);
        }
        record.Write(packet);
        int num = packet.Length;
        num -= 4;
        array[1] = (byte)(num >> 16 & 255);
        array[2] = (byte)(num >> 8 & 255);
        array[3] = (byte)(num & 255);
        this.SendRaw(packet);
    }

    /// <summary>
    /// Sends the buffer asynchronously and returns it to its pool in the completion callback, the
    /// point where the send no longer needs it. Send errors go to OnError on a thread pool thread.
    /// </summary>
    private void SendRaw(BigEndianWriter packet)
    {
        byte[] buffer = packet.GetBuffer();
        this.SendAsync(new ArraySegment<byte>(buffer, 0, packet.Length), error =>
        {
            try
            {
                packet.Dispose();
                if (error != null)
                {
                    ThreadPoolQueue.QueueWork(state => OnError(error));
                }
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Signals a request the server refuses, and TryProcess sends its message as a Failure status.
    /// </summary>
    private class ProtocolException : Exception
    {
        public ProtocolException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One slot of the handle table: the resolved path, the open item and the flags that control
    /// seeking.
    /// </summary>
    private class OpenHandle
    {
        public readonly int Id;
        public readonly string Path;
        public readonly IItemEnumerator Handle;
        public readonly bool IsFile;
        public readonly bool IsAppendMode;
        public readonly bool IsPositionFixed;
        /// <summary>
        /// Tracked position of the next read or write. Each transfer moves it forward, so requests
        /// at the expected offset need no seek.
        /// </summary>
        public long Position;

        public OpenHandle(int id, bool isFile, string path, IItemEnumerator handle, SftpOpenFlags flags)
        {
            this.Id = id;
            this.IsFile = isFile;
            this.Path = path;
            this.Handle = handle;
            this.IsAppendMode = (flags & SftpOpenFlags.Append) != 0;
            this.IsPositionFixed = (flags & SftpOpenFlags.NoSeek) != 0;
        }
    }
}
