/*
 * Serves SFTP requests on an SSH channel and maps each request onto a store of files and
 * directories under a configured root directory. ProcessBuffer receives every incoming packet. The
 * first packet must be Init, which fixes the protocol version and the encoding that later parsing
 * and replies depend on. Opened files and directories sit in a slot list, and the slot index is
 * the handle sent to the client; read, write, stat and close requests look that index up again.
 * Replies are built in pooled buffers and queued for sending, and each buffer returns to its pool
 * once the send completes.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rebex;
using Rebex.IO;
using Rebex.Security.Cryptography;

#endregion

#region SftpServer class

internal class SftpServer2 : QueuedChannel
{
    private const string ExtFsync = "fsync@openssh.com";
    private const string ExtCheckFileName = "check-file-name";
    private const string ExtCheckFileHandle = "check-file-handle";

    /// <summary>
    /// Pool for general replies and read data; its 65549-byte buffers fit the 65536-byte read cap
    /// plus the 13-byte data header.
    /// </summary>
    private readonly BufferPool _bufferPool;
    /// <summary>
    /// Small buffers for the fixed-size handle and OK replies, which need at most 23 bytes.
    /// </summary>
    private readonly BufferPool _controlBufferPool;
    private readonly string _rootDirectory;
    private readonly bool _resolveSymlinks;
    private readonly ISessionClient _store;
    private readonly PathFormat _resolver;
    private readonly ILogger2 _logger;
    /// <summary>
    /// Slot list of open handles; a handle's index is its wire id, and closed slots are set to null
    /// so MakeHandle can reuse them.
    /// </summary>
    private readonly List<OpenHandle> _handles;

    private ChannelSession _session;
    /// <summary>
    /// Passed to the long-name formatter for directory listings under versions below 4.
    /// </summary>
    private bool _clientIsWinScp;
    /// <summary>
    /// Negotiated protocol version; it is zero until Init arrives, which lets ProcessBuffer demand
    /// Init first.
    /// </summary>
    private int _version;
    /// <summary>
    /// Encoding for path strings and replies; Init replaces it with UTF-8 from version 4 on.
    /// </summary>
    private Encoding _encoding;

    #region Construction

    /// <summary>
    /// Reads the encoding, root directory and symlink setting from the logger object, and the
    /// volume info from the store; only the encoding changes afterwards.
    /// </summary>
    public SftpServer2(ILogger2 logger, ISessionClient store) : base("sftp")
    {
        _bufferPool = new BufferPool(65549, 16);
        _controlBufferPool = new BufferPool(256, 16);
        _handles = new List<OpenHandle>();
        _logger = logger;
        _encoding = logger.GetEncoding();
        _rootDirectory = logger.GetRootDirectory();
        _resolveSymlinks = logger.GetSetting<bool>(EnvironmentKeys.ResolveSymlinks, false);
        _store = store;
        _resolver = _store.GetVolumeInfo();
    }

    protected override void OnConnected(ChannelSession session)
    {
        _session = session;
        // Detected by a prefix match on the client's version string.
        _clientIsWinScp = session.ClientVersion.StartsWith("WinSCP");
    }

    #endregion

    #region Invalidation

    protected override void OnError(Exception exception)
    {
        _logger.LogError(_session, exception);
    }

    /// <summary>
    /// Releases every remaining open file or directory when the channel closes, passing false where
    /// an explicit Close passes true, then empties the list so no stale ids remain.
    /// </summary>
    protected override void OnClosed()
    {
        foreach (var handle in _handles)
        {
            if (handle == null)
                continue;
            var file = handle.Handle;
            if (file == null)
                continue;

            file.ReleaseResources(false);
        }

        _handles.Clear();
    }

    #endregion

    /// <summary>
    /// An empty path means the root itself. An ArgumentException from Combine becomes
    /// SftpProtocolException, which ProcessBuffer answers with a Failure status carrying "Invalid
    /// path.".
    /// </summary>
    private string ResolvePath(string path1)
    {
        if (path1.Length == 0) return _rootDirectory;
        try
        {
            return _resolver.Combine(_rootDirectory, path1);
        }
        catch (ArgumentException)
        {
            throw new SftpProtocolException("Invalid path.");
        }
    }

    /// <summary>
    /// Reuses the lowest null slot before growing the list. For example, with slots [A, null, C]
    /// the new handle gets id 1; with [A, B] it is appended as id 2.
    /// </summary>
    private OpenHandle MakeHandle(bool isFile, string path, IFlowControl handle, OpenFlags2 flags)
    {
        var index = -1;
        for (var i = 0; i < _handles.Count; i++)
        {
            if (_handles[i] == null)
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            index = _handles.Count;
            _handles.Add(null);
        }

        var openHandle = new OpenHandle(index, isFile, path, handle, flags);
        _handles[index] = openHandle;
        return openHandle;
    }

    /// <summary>
    /// Reads a handle string that must be exactly 4 bytes long and hold the slot index. On a length
    /// mismatch, an out-of-range index or a closed slot, it sends a Failure reply and returns null,
    /// so callers must return without replying again.
    /// </summary>
    private OpenHandle FindHandle(PacketWriter packet, int id, out IFlowControl handle)
    {
        var length = packet.ReadInt32();
        if (length == 4)
        {
            var handleId = packet.ReadInt32();
            if (handleId >= 0 && handleId < _handles.Count)
            {
                OpenHandle openHandle = _handles[handleId];
                if (openHandle != null)
                {
                    handle = openHandle.Handle;
                    return openHandle;
                }
            }
        }

        Reply(id, StatusCode2.Failure, "Invalid handle.");
        handle = null;
        return null;
    }

    /// <summary>
    /// Returns null after a reply has already been sent, both when the handle is missing and when
    /// it is not a directory reader.
    /// </summary>
    private IStateReader FindDirectoryHandle(PacketWriter packet, int id)
    {
        IFlowControl handle;
        if (FindHandle(packet, id, out handle) == null) return null;
        var directoryHandle = handle as IStateReader;
        if (directoryHandle == null)
            Reply(id, StatusCode2.Failure, "Not a directory handle.");
        return directoryHandle;
    }

    /// <summary>
    /// Works like FindDirectoryHandle but for file streams; openHandle can be non-null while the
    /// return value is null, when the handle is a directory.
    /// </summary>
    private IStreamChannel FindFileHandle(PacketWriter packet, int id, out OpenHandle openHandle)
    {
        IFlowControl handle;
        openHandle = FindHandle(packet, id, out handle);
        if (openHandle == null) return null;
        var fileHandle = handle as IStreamChannel;
        if (fileHandle == null)
            Reply(id, StatusCode2.Failure, "Not a file handle.");
        return fileHandle;
    }

    /// <summary>
    /// Builds wire attributes from a store entry. Versions below 4 carry only the access-time flag,
    /// which there covers both access and modification time; version 4 sets separate flags for
    /// access, creation and modification.
    /// </summary>
    private FileHeader ToFileHeader(FileEntry2 info)
    {
        var fields = FieldFlags.HasSize | FieldFlags.HasPermissions;
        if (_version < 4)
            fields |= FieldFlags.HasAccessTime;
        else
            fields |= FieldFlags.HasAccessTime | FieldFlags.HasCreateTime | FieldFlags.HasModifyTime;

        // Starts with a read bit and adds a write bit unless the entry is read-only. Directories
        // and files OR their type bits onto these, while devices and unknown types replace the
        // whole value.
        uint permissions = 256;
        if ((info.Flags & PermissionFlags2.ReadOnly2) == 0)
            permissions |= 128;

        FileTimeKind kind;
        switch (info.ItemType)
        {
            case ItemType.Directory:
                permissions |= 16448;
                kind = FileTimeKind.Directory;
                break;
            case ItemType.File:
                permissions |= 32768;
                kind = FileTimeKind.Regular;
                break;
            case ItemType.Device:
                permissions = 24576;
                kind = FileTimeKind.Special;
                break;
            default:
                permissions = 0;
                kind = FileTimeKind.Unknown;
                break;
        }

        return new FileHeader(_version, fields, info.Length, 0, 0, null, null, permissions, kind,
            info.CreationTime, info.LastAccessTime, info.LastWriteTime);
    }

    /// <summary>
    /// Long names exist only below version 4; from version 4 on the entry carries none.
    /// </summary>
    private Entry ToEntry(FileEntry2 info, DateTime now)
    {
        string longName;
        if (_version >= 4)
            longName = null;
        else
            longName = ListingFormatter.FormatEntry(info, now, _clientIsWinScp, _logger.OwnerName, 1);

        return new Entry(info.Name, longName, ToFileHeader(info));
    }

    /// <summary>
    /// Converts client attributes into a store entry that holds only size and times; the other
    /// fields stay null. Version 4 reads each time under its own flag, while older versions take
    /// access and write time together when HasAccessTime is set. The size comes from CompressedSize
    /// when HasSize is set.
    /// </summary>
    private static FileEntry2 ToFileEntry(FileHeader header)
    {
        DateTime? lastAccessTime = null;
        DateTime? creationTime = null;
        DateTime? lastWriteTime = null;
        long? byteSize = null;
        var flags = header.Flags;

        if (header.Version >= 4)
        {
            if ((flags & FieldFlags.HasAccessTime) != 0)
                lastAccessTime = header.SecondaryTime;
            if ((flags & FieldFlags.HasCreateTime) != 0)
                creationTime = header.PrimaryTime;
            if ((flags & FieldFlags.HasModifyTime) != 0)
                lastWriteTime = header.TertiaryTime;
        }
        else if ((flags & FieldFlags.HasAccessTime) != 0)
        {
            lastAccessTime = header.SecondaryTime;
            lastWriteTime = header.TertiaryTime;
        }

        if ((flags & FieldFlags.HasSize) != 0)
            byteSize = header.CompressedSize;

        return new FileEntry2(null, null, null, byteSize, creationTime, lastWriteTime, lastAccessTime);
    }

    /// <summary>
    /// With the 8 bit set, the result is CreateNew if the 32 bit is also set, CreateOrTruncate if
    /// Exclusive is set, and OpenOrCreate otherwise. Without the 8 bit, Create2 or Exclusive alone
    /// yields 0, which ProcessOpen rejects as an invalid mode; otherwise the result is
    /// OpenExisting.
    /// </summary>
    private static AccessMode ConvertOpenModeFlags(OpenFlags2 mode)
    {
        if (((int) mode & 8) != 0)
        {
            if (((int) mode & 32) != 0)
                return AccessMode.CreateNew;
            if ((mode & OpenFlags2.Exclusive) != 0)
                return AccessMode.CreateOrTruncate;
            return AccessMode.OpenOrCreate;
        }

        if ((mode & OpenFlags2.Create2) != 0)
            return 0;
        if ((mode & OpenFlags2.Exclusive) != 0)
            return 0;
        return AccessMode.OpenExisting;
    }

    /// <summary>
    /// Returns 0 when neither mapped flag is present, and ProcessOpen rejects that as an invalid
    /// access mode.
    /// </summary>
    private static OpenFlags ConvertAccessFlags(OpenFlags2 mode)
    {
        OpenFlags access = 0;
        if (((int) mode & 1) != 0)
            access |= OpenFlags.Read;
        if ((mode & OpenFlags2.Read2) != 0)
            access |= OpenFlags.Write;
        return access;
    }

    /// <summary>
    /// Until Init has set _version, any other packet makes this return false. Each handler sends
    /// its own reply, and exceptions are turned into status replies here: parse errors become
    /// BadMessage, protocol errors become Failure with their message, store errors go through
    /// ReplyFileSystemError, and anything else becomes a generic Failure. It also returns false
    /// when sending that generic reply throws.
    /// </summary>
    protected override bool ProcessBuffer(PacketWriter packet)
    {
        var type = (PacketType) packet.ReadByte();
        if (_version == 0)
        {
            if (type != PacketType.Init)
                return false;

            ProcessInit(packet);
            return true;
        }

        // Every request after Init starts with a 32-bit id, which is echoed in its reply.
        int id = packet.ReadInt32();
        try
        {
            switch (type)
            {
                case PacketType.Open2:
                    ProcessOpen(packet, id);
                    break;
                case PacketType.Close:
                    ProcessClose(packet, id);
                    break;
                case PacketType.Read2:
                    ProcessRead(packet, id);
                    break;
                case PacketType.Write2:
                    ProcessWrite(packet, id);
                    break;
                case PacketType.Lstat:
                case PacketType.Fstat:
                case PacketType.Stat:
                    ProcessStat(packet, id, type);
                    break;
                case PacketType.FSetStat:
                    ProcessFSetStat(packet, id);
                    break;
                case PacketType.OpenDir:
                    ProcessOpenDir(packet, id);
                    break;
                case PacketType.ReadDir:
                    ProcessReaddir(packet, id);
                    break;
                case PacketType.Rename2:
                    // Rename needs version 2 or higher, and ReadLink and HardLink need version 3;
                    // lower versions fall to default and get OpUnsupported.
                    if (_version < 2)
                        goto default;
                    ProcessPath(packet, id, type);
                    break;
                case PacketType.ReadLink:
                case PacketType.HardLink:
                    if (_version < 3)
                        goto default;
                    ProcessPath(packet, id, type);
                    break;
                case PacketType.SetStat:
                case PacketType.Remove2:
                case PacketType.SetStatFlags:
                case PacketType.MakeDirectory:
                case PacketType.Symlink:
                    ProcessPath(packet, id, type);
                    break;
                case PacketType.Extended:
                    ProcessExtended(packet, id, type);
                    break;
                case PacketType.Unknown2:
                default:
                    Reply(id, StatusCode2.OpUnsupported, "Request not supported.");
                    break;
            }
        }
        catch (PacketEndException exception2)
        {
            _logger.Log(LogLevel.Debug, "SFTP packet parser error: {0}", new object[] {exception2.Message});
            Reply(id, StatusCode2.BadMessage, "Error while parsing request.");
        }
        catch (SftpProtocolException ex)
        {
            _logger.Log(LogLevel.Debug, "SFTP protocol error: {0}", new object[] {ex.Message});
            Reply(id, StatusCode2.Failure, ex.Message);
        }
        catch (FileSystemException2 ex)
        {
            // The code is logged in hex only when there is a native code but no mapped code.
            if (ex.NativeErrorCode != 0 && ex.Code == 0)
            {
                _logger.Log(LogLevel.Verbose, "Filesystem access error: {0} (0x{1:X8}).",
                    new object[] {ex.Message, ex.NativeErrorCode});
            }
            else
            {
                _logger.Log(LogLevel.Verbose, "Filesystem access error: {0}", new object[] {ex.Message});
            }

            ReplyFileSystemError(id, ex);
        }
        catch (Exception exception)
        {
            OnError(exception);
            try
            {
                Reply(id, StatusCode2.Failure, "Internal server error.");
            }
            catch
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Dispatches an Extended request by its name string; unknown names get OpUnsupported.
    /// </summary>
    private void ProcessExtended(PacketWriter packet, int id, PacketType type)
    {
        string name = packet.ReadString();
        switch (name)
        {
            case ExtFsync:
                HandleFsync(packet, id);
                break;
            case ExtCheckFileName:
                ProcessExtendedCheckFileName(packet, id);
                break;
            case ExtCheckFileHandle:
                ProcessExtendedCheckFileHandle(packet, id);
                break;
            default:
                Reply(id, StatusCode2.OpUnsupported, "Extended request not supported.");
                break;
        }
    }

    private void ProcessExtendedCheckFileHandle(PacketWriter packet, int id)
    {
        IFlowControl handle;
        if (FindHandle(packet, id, out handle) == null)
            return;

        var fileHandle = handle as IStreamChannel;
        if (fileHandle == null)
        {
            Reply(id, StatusCode2.Failure, "Handle does not belong to a file");
            return;
        }

        ProcessExtendedCheckFile(packet, id, fileHandle);
    }

    /// <summary>
    /// Opens a temporary read handle for the named file and releases it in finally, even if hashing
    /// throws.
    /// </summary>
    private void ProcessExtendedCheckFileName(PacketWriter packet, int id)
    {
        string path = ResolvePath(ReadPath(packet));
        IStreamChannel handle = _store.OpenHandle(path, AccessMode.OpenExisting, OpenFlags.Read);
        try
        {
            ProcessExtendedCheckFile(packet, id, handle);
        }
        finally
        {
            handle.ReleaseResources(true);
        }
    }

    /// <summary>
    /// Hashes a file range for check-file requests. The client's comma-separated algorithm list is
    /// tried in order and the first supported name is used, so "md5,sha256" with only sha256
    /// supported uses sha256. The reply pairs that name with the hash.
    /// </summary>
    private void ProcessExtendedCheckFile(PacketWriter packet, int id, IStreamChannel handle)
    {
        const int minBlockSize = 256;

        var algs = packet.ReadString();
        var offset = packet.ReadUInt64();
        var chunkSize = packet.ReadUInt64();
        var blockSize = packet.ReadUInt32();

        // A block size of 0 is accepted, while sizes from 1 through 255 are rejected.
        if (blockSize > 0 && blockSize < minBlockSize)
        {
            Reply(id, StatusCode2.Failure, "Block size must be at least 256 bytes");
            return;
        }

        var hid = algs.Split(',')
            .Select(a => AlgorithmIdentifiers.FromSshName(a))
            .FirstOrDefault(a => HashProvider.IsSupported(a, true));

        // FirstOrDefault yields 0 when no listed name is supported.
        if (hid == 0)
        {
            Reply(id, StatusCode2.Failure, "No common hashing algorithms");
            return;
        }

        // Offsets above long.MaxValue throw NotSupportedException, which ProcessBuffer's general
        // handler answers with "Internal server error.".
        if (offset > long.MaxValue)
        {
            throw new NotSupportedException("Offsets higher than " + long.MaxValue + " are not supported.");
        }

        var hash = Checksum.Compute(handle, (ChecksumAlgorithm) hid, (long) offset, chunkSize, blockSize);

        var ret = new BlobRecord(AlgorithmIdentifiers.ToSshName(hid), hash);
        Reply(id, ret);
    }

    /// <summary>
    /// Clamps the client's version to the range 1 to 4: a client sending 6 gets 4 and one sending 0
    /// gets 1. _version is therefore nonzero afterwards, and later packets pass the Init check. The
    /// reply lists extension name/value pairs and carries no request id.
    /// </summary>
    private void ProcessInit(PacketWriter packet)
    {
        int version = packet.ReadInt32();

        _version = Math.Max(1, Math.Min(version, 4));

        var serverFeatures = new List<string>();
        if (_version <= 3)
        {
            serverFeatures.Add("newline@sftp.ws");
            serverFeatures.Add(ArgumentValidator.NewLine);
            serverFeatures.Add("charset@sftp.ws");
            serverFeatures.Add(_encoding.WebName);
        }
        else
        {
            // From version 4 on, strings are UTF-8, so the charset extension is not offered.
            _encoding = Encoding.UTF8;
            serverFeatures.Add("newline");
            serverFeatures.Add(ArgumentValidator.NewLine);
        }

        // Fsync is advertised only when the volume supports flushing; HandleFsync still answers
        // OpUnsupported if Flush throws NotSupportedException.
        if (_resolver.SupportsFlush)
        {
            serverFeatures.Add(ExtFsync);
            serverFeatures.Add("1");
        }

        var init = new ExtensionsRecord(_version, serverFeatures.ToArray());
        packet.Encoding = _encoding;
        Reply(null, init);
    }

    /// <summary>
    /// Opens a directory enumerator matching every name and hands out its handle; ProcessReaddir
    /// then drains it batch by batch.
    /// </summary>
    private void ProcessOpenDir(PacketWriter packet, int id)
    {
        string path = ReadPath(packet);
        path = ResolvePath(path);
        IStateReader reader = _store.EnumerateEntries(path, "*");
        OpenHandle openHandle = MakeHandle(false, path, reader, 0);
        ReplyHandle(id, openHandle.HandleId);
    }

    /// <summary>
    /// Validates the mode bits before resolving the path or touching the store, so a rejected mode
    /// opens nothing.
    /// </summary>
    private void ProcessOpen(PacketWriter packet, int id)
    {
        string path = ReadPath(packet);
        var ftype = packet.ReadUInt32();
        var flags = (OpenFlags2) ftype;
        // Any bit outside the low seven rejects the request; flags of 0x80, for example, fail
        // here.
        if (((uint) flags & 0xFFFFFF80u) != 0)
        {
            Reply(id, StatusCode2.Failure, "Unsupported file open mode.");
            return;
        }

        // The attribute block follows the flags and is parsed so that the packet is read through.
        var attributes = new FileHeader(packet, _version);
        AccessMode openMode = ConvertOpenModeFlags(flags);
        if (openMode == 0)
        {
            Reply(id, StatusCode2.Failure, "Invalid file open mode.");
            return;
        }

        OpenFlags fileAccess = ConvertAccessFlags(flags);
        if (fileAccess == 0)
        {
            Reply(id, StatusCode2.Failure, "Invalid file access mode.");
            return;
        }

        string resolvedPath = ResolvePath(path);
        if ((flags & OpenFlags2.Truncate2) != 0)
        {
            ToFileEntry(attributes);
        }

        IStreamChannel file = _store.OpenHandle(resolvedPath, openMode, fileAccess);

        OpenHandle openHandle = MakeHandle(true, resolvedPath, file, flags);
        ReplyHandle(id, openHandle.HandleId);
    }

    /// <summary>
    /// Releases the resource with true and clears its slot, which frees the id for MakeHandle to
    /// reuse.
    /// </summary>
    private void ProcessClose(PacketWriter packet, int id)
    {
        IFlowControl handle;
        OpenHandle openHandle = FindHandle(packet, id, out handle);
        if (openHandle == null) return;
        handle.ReleaseResources(true);
        _handles[openHandle.HandleId] = null;
        ReplyOk(id);
    }

    /// <summary>
    /// Append handles refuse reads. Otherwise up to 65536 bytes are read straight into the reply
    /// buffer after a 13-byte header made of the length, type byte, id and data length.
    /// </summary>
    private void ProcessRead(PacketWriter packet, int id)
    {
        OpenHandle openHandle;
        IStreamChannel handle = FindFileHandle(packet, id, out openHandle);
        if (handle == null) return;
        if (openHandle.IsAppend)
        {
            Reply(id, StatusCode2.Failure, "Cannot read in append mode.");
            return;
        }

        long offset = packet.ReadInt64();
        // Seeks only when offset tracking is off and the requested offset differs from the tracked
        // one, so sequential reads skip the seek.
        if (!openHandle.IsOffsetKnown && offset != openHandle.Offset)
            openHandle.Offset = handle.Seek2(SeekMode.Begin, offset);
        int size = Math.Min(packet.ReadInt32(), 65536);

        PacketWriter reply = _bufferPool.Rent();
        reply.EnsureCapacity(13 + size);
        byte[] buffer = reply.GetBuffer();
        int count = 0;
        bool eof = false;
        try
        {
            // Loops until the requested size is filled or Read2 returns 0; after a short final
            // read, the bytes gathered so far are still returned.
            while (size > 0)
            {
                int read = handle.Read2(buffer, 13 + count, size);
                if (read == 0)
                {
                    eof = true;
                    break;
                }

                size -= read;
                count += read;
                openHandle.Offset += read;
            }
        }
        catch
        {
            // The pooled buffer is returned before rethrowing, and ProcessBuffer then sends the
            // error reply.
            reply.Dispose();
            throw;
        }

        // Only an end of file with no bytes read yields an Eof status; partial data is sent as a
        // normal data reply.
        if (eof && count == 0)
        {
            reply.Dispose();
            Reply(id, StatusCode2.Eof, "End of file.");
            return;
        }

        // The length field counts the type, id and data-length fields plus the data. For 100 bytes
        // it is 109, and the packet is 113 bytes long.
        BufferUtil.WriteInt32(buffer, 0, count + 9);
        buffer[4] = 103;
        BufferUtil.WriteInt32(buffer, 5, id);
        BufferUtil.WriteInt32(buffer, 9, count);
        reply.Length = 13 + count;
        WriteReply(reply);
    }

    /// <summary>
    /// Append handles ignore the requested offset and seek to the end before each write.
    /// </summary>
    private void ProcessWrite(PacketWriter packet, int id)
    {
        OpenHandle openHandle;
        IStreamChannel handle = FindFileHandle(packet, id, out openHandle);
        if (handle == null)
        {
            return;
        }

        long offset = packet.ReadInt64();
        if (openHandle.IsAppend)
        {
            openHandle.Offset = handle.Seek2(SeekMode.End, 0L);
        }
        else
        {
            if (!openHandle.IsOffsetKnown && offset != openHandle.Offset)
                openHandle.Offset = handle.Seek2(SeekMode.Begin, offset);
        }

        var length = packet.ReadInt32();
        byte[] array = packet.GetBuffer();
        int start = packet.Position;
        int available = packet.Length - start;
        // The declared length must be non-negative and fit within the bytes left in the request;
        // otherwise BadMessage is sent and nothing is written.
        if (length < 0 || length > available)
        {
            Reply(id, StatusCode2.BadMessage, "Badly formed packet received.");
            return;
        }

        // The data is written directly from the request buffer, with no intermediate copy.
        handle.Write3(array, start, length);
        openHandle.Offset += length;
        ReplyOk(id);
    }

    /// <summary>
    /// Returns the next batch from the stateful enumerator; once the enumerator is drained, the
    /// next call gets Eof.
    /// </summary>
    private void ProcessReaddir(PacketWriter packet, int id)
    {
        IStateReader handle = FindDirectoryHandle(packet, id);
        if (handle == null)
        {
            return;
        }

        DateTime now = DateTime.Now;
        var list = new List<Entry>();
        var data = new EntryListRecord(list);
        var size = 0;
        FileEntry2 readItem;
        while ((readItem = handle.GetNextItem()) != null)
        {
            Entry info = ToEntry(readItem, now);
            list.Add(info);
            size += info.Size;
            // A batch stops after more than 64 entries or at 16384 bytes, so it holds at most 65
            // entries. For example, 200 small files come back as 65, 65, 65 and 5, then Eof.
            if (list.Count > 64 || size >= 16384)
                break;
        }

        if (list.Count <= 0)
        {
            Reply(id, StatusCode2.Eof, "End of directory.");
            return;
        }

        Reply(id, data);
    }

    /// <summary>
    /// The first path is read and resolved before the switch, so a bad path fails every opcode in
    /// the same way. Cases that return have sent their own reply, while cases that break share the
    /// final ReplyOk. A store call that throws skips ReplyOk, and ProcessBuffer sends the error
    /// status instead.
    /// </summary>
    private void ProcessPath(PacketWriter packet, int id, PacketType opcode)
    {
        string text = ReadPath(packet);
        text = ResolvePath(text);
        FileEntry2 entry;
        switch (opcode)
        {
            case PacketType.ReadLink:
                Reply(id, StatusCode2.Failure, "Not a symlink.");
                return;
            case PacketType.HardLink:
                Reply(id, StatusCode2.Failure, "Symlinks not supported.");
                return;
            case PacketType.Remove2:
                _store.RemoveDirectory(text);
                break;
            case PacketType.SetStatFlags:
                entry = ToFileEntry(new FileHeader(packet, _version));
                if ((entry.Options & SecurityOptions.Special) != 0)
                {
                    Reply(id, StatusCode2.Failure, "Cannot set specified flags.");
                    return;
                }

                _store.CreateDirectory(text);
                break;
            case PacketType.MakeDirectory:
                _store.RemoveFile(text);
                break;
            case PacketType.Symlink:
                Reply(id, new EntryListRecord(new Entry(_version, text)));
                return;
            case PacketType.Rename2:
                // Rename carries a second path, which is resolved against the same root.
                string target = ReadPath(packet);
                target = ResolvePath(target);
                _store.MoveItem(text, target);
                break;
            case PacketType.SetStat:
                entry = ToFileEntry(new FileHeader(packet, _version));
                _store.SetItemInfo(text, entry);
                break;
            default:
                Reply(id, StatusCode2.Failure, "Bad packet type.");
                break;
        }

        ReplyOk(id);
    }

    /// <summary>
    /// Stat and Lstat look up the entry by the request's path. Fstat uses the path stored when the
    /// handle was opened, so the store is queried by path in every case.
    /// </summary>
    private void ProcessStat(PacketWriter packet, int id, PacketType type)
    {
        string path;
        if (type == PacketType.Lstat || type == PacketType.Stat)
        {
            path = ReadPath(packet);
            path = ResolvePath(path);
        }
        else if (type == PacketType.Fstat)
        {
            IFlowControl handle;
            OpenHandle openHandle = FindHandle(packet, id, out handle);
            if (openHandle == null) return;
            path = openHandle.Path;
        }
        else
        {
            Reply(id, StatusCode2.Failure, "Bad packet type.");
            return;
        }

        // Version 4 requests carry a trailing 32-bit field, which is read and ignored.
        if (_version >= 4)
            packet.ReadUInt32();

        FileEntry2 info = _store.GetItemInfo(path);
        if (info == null)
        {
            Reply(id, StatusCode2.NoSuchFile, "File not found.");
            return;
        }

        FileHeader header = ToFileHeader(info);
        Reply(id, new InfoRecord(header));
    }

    /// <summary>
    /// Applies the client's attributes directly to an open file or directory handle.
    /// </summary>
    private void ProcessFSetStat(PacketWriter packet, int id)
    {
        IFlowControl handle;
        if (FindHandle(packet, id, out handle) == null)
            return;

        FileEntry2 info = ToFileEntry(new FileHeader(packet, _version));
        handle.ApplyInfo(info);
        ReplyOk(id);
    }

    /// <summary>
    /// Flushes an open file for the fsync extension; directory handles and invalid handles get a
    /// Failure reply from FindFileHandle.
    /// </summary>
    public void HandleFsync(PacketWriter packet, int id)
    {
        OpenHandle openHandle;
        IStreamChannel handle = FindFileHandle(packet, id, out openHandle);
        if (handle == null)
        {
            return;
        }

        try
        {
            handle.Flush();
        }
        catch (NotSupportedException)
        {
            Reply(id, StatusCode2.OpUnsupported, "Extended request not supported on this file system.");
            return;
        }

        ReplyOk(id);
    }

    /// <summary>
    /// Decodes the path with the packet's encoding and logs it. It then normalizes the path with
    /// the volume info and the symlink setting, before ResolvePath joins it to the root.
    /// </summary>
    private string ReadPath(PacketWriter packet)
    {
        string path = packet.ReadEncodedString();
        _logger.Log(LogLevel.Verbose, "Resolving path: {0}", new object[] {path});
        path = ListingFormatter.NormalizePath(path, _resolver, _resolveSymlinks);
        return path;
    }

    /// <summary>
    /// Under version 4, missing paths or directories map to Unknown2 rather than NoSuchFile, and
    /// any code not listed here becomes Failure.
    /// </summary>
    private void ReplyFileSystemError(int id, FileSystemException2 ex)
    {
        StatusCode2 status;
        switch (ex.Code)
        {
            case ResponseCode.DirectoryNotFound:
            case ResponseCode.PathNotFound:
                status = _version >= 4 ? StatusCode2.Unknown2 : StatusCode2.NoSuchFile;
                break;
            case ResponseCode.QuotaExceeded:
                status = StatusCode2.QuotaExceeded;
                break;
            case ResponseCode.AccessDenied:
                status = StatusCode2.PermissionDenied;
                break;
            case ResponseCode.ItemNotFound:
                status = StatusCode2.NoSuchFile;
                break;
            case ResponseCode.DiskFull:
            case ResponseCode.OutOfSpace:
                status = StatusCode2.NoSpace;
                break;
            default:
                status = StatusCode2.Failure;
                break;
        }

        Reply(id, status, ex.Message);
    }

    /// <summary>
    /// Versions below 4 take only status codes below 9, so higher codes are sent as Failure.
    /// </summary>
    private void Reply(int id, StatusCode2 status, string message)
    {
        if (_version < 4 && (uint) status >= 9)
            status = StatusCode2.Failure;

        Reply(id, new TypedStringRecord(status, message));
    }

    /// <summary>
    /// Writes a fixed 17-byte reply: length 13, type byte, id, a 4-byte handle-string length of 4,
    /// then the slot index that FindHandle expects back.
    /// </summary>
    private void ReplyHandle(int id, int handleId)
    {
        PacketWriter packet = _controlBufferPool.Rent();
        byte[] buffer = packet.GetBuffer();
        BufferUtil.WriteInt32(buffer, 0, 13);
        buffer[4] = 102;
        BufferUtil.WriteInt32(buffer, 5, id);
        BufferUtil.WriteInt32(buffer, 9, 4);
        BufferUtil.WriteInt32(buffer, 13, handleId);
        packet.Length = 17;
        WriteReply(packet);
    }

    /// <summary>
    /// Writes a fixed 23-byte reply: length 19, type byte, id, status 0, a 2-byte message and an
    /// empty trailing string.
    /// </summary>
    private void ReplyOk(int id)
    {
        PacketWriter packet = _controlBufferPool.Rent();
        byte[] buffer = packet.GetBuffer();
        BufferUtil.WriteInt32(buffer, 0, 19);
        buffer[4] = 101;
        BufferUtil.WriteInt32(buffer, 5, id);
        BufferUtil.WriteInt32(buffer, 9, 0);
        BufferUtil.WriteInt32(buffer, 13, 2);
        buffer[17] = 79;
        buffer[18] = 75;
        BufferUtil.WriteInt32(buffer, 19, 0);
        packet.Length = 23;
        WriteReply(packet);
    }

    /// <summary>
    /// Serializes a record into a pooled buffer; a null id, used for the Init reply, leaves out the
    /// id field.
    /// </summary>
    private void Reply(int? id, Record reply)
    {
        PacketWriter packet = _bufferPool.Rent();
        packet.Encoding = _encoding;
        byte[] buffer = packet.GetBuffer();
        packet.Length = 0;
        // A zero placeholder reserves the length prefix, which is patched once the record size is
        // known.
        packet.WriteInt32(0);
        packet.WriteByte((byte) reply.Kind);
        if (id.HasValue)
            packet.WriteInt32(id.Value);
        reply.Write(packet);

        int length = packet.Length;
        length -= 4;
        // Only the low three bytes are patched and byte 0 stays zero. For example, 300 bytes after
        // the prefix are written as 0, 0, 1, 44.
        buffer[1] = (byte) (length >> 16 & 255);
        buffer[2] = (byte) (length >> 8 & 255);
        buffer[3] = (byte) (length & 255);
        length += 4;
        packet.Length = length;
        WriteReply(packet);
    }

    /// <summary>
    /// Queues the bytes for sending and disposes the buffer in the completion callback after the
    /// send finishes. Send errors reach OnError on a thread-pool thread, and exceptions inside the
    /// callback are swallowed.
    /// </summary>
    private void WriteReply(PacketWriter reply)
    {
        byte[] array = reply.GetBuffer();
        QueueSend(new ArraySegment<byte>(array, 0, reply.Length), error =>
        {
            try
            {
                reply.Dispose();
                if (error != null)
                    ThreadPoolHelper.QueueSafe(state => OnError(error));
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// ProcessBuffer sends this exception's message to the client as the text of a Failure status.
    /// </summary>
    private class SftpProtocolException : Exception
    {
        public SftpProtocolException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Holds the state of one open handle: the wire id, the resolved path, the store resource, and
    /// a mutable Offset that tracks the position so sequential reads and writes avoid a seek.
    /// </summary>
    private class OpenHandle
    {
        public readonly int HandleId;
        public readonly bool IsFile;
        public readonly string Path;
        public readonly IFlowControl Handle;
        public readonly bool IsAppend;
        /// <summary>
        /// Set from TrackOffset; when it is true, reads and non-append writes never seek to the
        /// requested offset.
        /// </summary>
        public readonly bool IsOffsetKnown;
        public long Offset;

        public OpenHandle(int handleId, bool isFile, string path, IFlowControl handle, OpenFlags2 flags)
        {
            HandleId = handleId;
            IsFile = isFile;
            Path = path;
            Handle = handle;
            IsAppend = (flags & OpenFlags2.Append2) != 0;
            IsOffsetKnown = (flags & OpenFlags2.TrackOffset) != 0;
        }
    }
}

#endregion
