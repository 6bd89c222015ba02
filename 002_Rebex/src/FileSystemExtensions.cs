using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Operations with file system.
/// </summary>
internal static class FileSystemExtensions
{
    #region dictionaries

    /// <summary>
    /// Keyed by the internal seek mode; the reverse map below is derived from this one, so each
    /// value here must stay unique.
    /// </summary>
    private static readonly Dictionary<SeekMode, SeekOrigin> seekFrom;
    private static readonly Dictionary<SeekOrigin, SeekMode> originTo;

    /// <summary>
    /// Returns <see cref="SeekMode"/> equivalent for <see cref="SeekOrigin"/>.
    /// </summary>
    /// <param name="mode"></param>
    /// <returns></returns>
    public static SeekMode ToInternalSeekOrigin(SeekOrigin mode) { return originTo[mode]; }

    /// <summary>
    /// Returns <see cref="SeekOrigin"/> equivalent for <see cref="SeekMode"/>.
    /// </summary>
    /// <param name="mode"></param>
    /// <returns></returns>
    public static SeekOrigin ToSeekOrigin(SeekMode mode) { return seekFrom[mode]; }
    #endregion

    #region conversion methods

    /// <summary>
    /// Convert between attribute types.
    /// </summary>
    /// <param name="attributes"></param>
    /// <returns></returns>
    public static PermissionFlags2 ToInternalAttributes(this FileAttributes attributes) { return (PermissionFlags2)attributes; }

    /// <summary>
    /// Convert between attribute types.
    /// </summary>
    /// <param name="attributes"></param>
    /// <returns></returns>
    public static FileAttributes ToFileAttributes(this PermissionFlags2 attributes) { return (FileAttributes)attributes; }
    #endregion

    #region conversion dictionaries

    /// <summary>
    /// Only the three FileAccess values are mapped; any other combined value throws
    /// KeyNotFoundException on lookup.
    /// </summary>
    private static readonly Dictionary<FileAccess, AuthMethods> access;
    private static readonly Dictionary<AuthMethods, OpenFlags> fileMode;
    private static readonly Dictionary<OpenFlags, AuthMethods> fileMode2;

    /// <summary>
    /// The reverse maps are built from the forward ones, so the forward maps must be filled first
    /// and their values must be distinct, or ToDictionary throws and the type fails to initialize.
    /// </summary>
    static FileSystemExtensions()
    {
        seekFrom = new Dictionary<SeekMode, SeekOrigin>
        {
            {
                SeekMode.Begin,
                SeekOrigin.Begin
            },
            {
                SeekMode.Current,
                SeekOrigin.Current
            },
            {
                SeekMode.End,
                SeekOrigin.End
            }
        };

        // Inverts seekFrom, so SeekOrigin.Begin maps back to SeekMode.Begin and so on for all
        // three entries.
        originTo = seekFrom.ToDictionary(kv => kv.Value, kv => kv.Key);

        access = new Dictionary<FileAccess, AuthMethods>
        {
            {
                FileAccess.Read,
                AuthMethods.ReadOnly2
            },
            {
                FileAccess.Write,
                AuthMethods.WriteOnly
            },
            {
                FileAccess.ReadWrite,
                AuthMethods.ReadWrite
            }
        };

        fileMode2 = new Dictionary<OpenFlags, AuthMethods>
        {
            {
                OpenFlags.Read,
                AuthMethods.ReadOnly2
            },
            {
                OpenFlags.Write,
                AuthMethods.WriteOnly
            },
            {
                OpenFlags.ReadWrite,
                AuthMethods.ReadWrite
            }
        };

        // Inverts fileMode2; AuthMethods.ReadOnly2 maps back to OpenFlags.Read. A flag missing
        // from fileMode2 has no reverse entry.
        fileMode = fileMode2.ToDictionary(kv => kv.Value, kv => kv.Key);
    }

    /// <summary>
    /// Converts into <see cref="AuthMethods"/>.
    /// </summary>
    /// <param name="fileAccess"></param>
    /// <returns></returns>
    public static AuthMethods ToInternalFileAccess(FileAccess fileAccess) { return access[fileAccess]; }

    /// <summary>
    /// Converts into <see cref="AuthMethods"/>.
    /// </summary>
    /// <param name="fileMode2"></param>
    /// <returns></returns>
    public static AuthMethods ToInternalShareMode(OpenFlags fileMode2) { return FileSystemExtensions.fileMode2[fileMode2]; }

    /// <summary>
    /// Converts into <see cref="OpenFlags"/>.
    /// </summary>
    /// <param name="fileMode2"></param>
    /// <returns></returns>
    public static OpenFlags FromInternalFileAccess(AuthMethods fileMode2) { return fileMode[fileMode2]; }
    #endregion

    #region public extensions

    /// <summary>
    /// Creates <see cref="ISessionClient"/>, wrapping the given provider.
    /// </summary>
    /// <param name="adapter">Current <see cref="NodeFileSystemProvider"/> instance.</param>
    /// <returns></returns>
    internal static ISessionClient AsFileSystem(this NodeFileSystemProvider adapter)
    {
        if (adapter == null)
            throw new ArgumentNullException(nameof(adapter));

        // The provider is wrapped, not copied, so the returned file system reflects later changes
        // to it.
        return new PathMappingFileSystem(adapter);
    }
    #endregion

    /// <summary>
    /// Creates a lazily built, read-only file system over the original file system.
    /// </summary>
    /// <param name="originalFileSystem"></param>
    /// <param name="mode"></param>
    /// <param name="path"></param>
    /// <returns></returns>
    public static EntryFilter OpenFile(ISessionClient originalFileSystem, LogState mode, string path)
    {
        // An empty label is passed when the caller gives none.
        return OpenFileCore(originalFileSystem, mode, path, string.Empty);
    }

    /// <inheritdoc cref="OpenFile(ISessionClient,LogState,string)"/>
    /// <param name="label"></param>
    public static FileOperationsBase OpenFileCore(ISessionClient originalFileSystem, LogState mode, string path, string label)
    {
        if (originalFileSystem == null)
            throw new ArgumentNullException(nameof(originalFileSystem));

        // The same profile instance is captured by the builder and the overlay, so both see one
        // set of settings.
        ProfileSet profile = ProfileSet.Default;
        var opts = new ProcessingOptions { LogErrors = ProfileSet.Default.LogErrors, UseCache = true };

        // Nothing below runs until the file system is first used; failures in building the root
        // surface then, not here.
        Func<IDocumentEvents> func = () =>
        {
            IDocumentEvents root = VfsLinkFileSystem.CreateWithRoot(path, originalFileSystem, label, opts);
            // The caching wrapper is applied before the root is resolved, so resolution sees the
            // cached provider.
            if (mode == LogState.Caching)
                root = VfsProviderExtensions.WrapCaching(root);
            root = ProviderExtensions.ResolveRoot(profile, root);
            ((IScriptContext)root).Refresh();
            return root;
        };

        // The overlay itself is built at once; only its root is deferred through the builder.
        var overlay = new ReadOnlyFileSystem(func, null, profile);

        // The Lazy only returns the overlay already built, so it delays no work of its own.
        return new LazyFileSystem(new Lazy<ReadOnlyFileSystem>(() => overlay));
    }

    /// <summary>
    /// Opens a file of the <paramref name="filesystem"/> as a seekable stream.
    /// </summary>
    /// <param name="filesystem"></param>
    /// <param name="filePath"></param>
    /// <param name="openFileMode"></param>
    /// <returns></returns>
    public static Stream OpenStream(this ISessionClient filesystem, string filePath, AuthMethods openFileMode)
    {
        if (filesystem == null)
            throw new ArgumentNullException(nameof(filesystem));

        if (string.IsNullOrEmpty(filePath))
            throw new ArgumentException(nameof(filePath));

        // The handle is opened before the item info is read; both use the same path.
        IStreamChannel channel = filesystem.OpenHandle(filePath, AccessMode.Open, FromInternalFileAccess(openFileMode));
        FileEntry2 originalProperties = filesystem.GetItemInfo(filePath);

        // The stream keeps its own position and never asks the channel for it, so every read,
        // write and seek must update it.
        long offset = 0;
        var callbacks = new StreamWrapper.StreamCallbacks
        {
            CanRead = () => true,
            CanSeek = () => true,
            CanWrite = () => true,
            Flush = () => channel.Flush(),
            Seek = (inputOffset, origin) =>
            {
                // The position the channel reports after seeking becomes the tracked position, so
                // relative and end seeks stay correct.
                offset = channel.Seek2(ToInternalSeekOrigin(origin), inputOffset);
                return offset;
            },
            Close = () => channel.ReleaseResources(true),
            GetLength = () =>
            {
                // The length is read from the channel's end, so writes and SetLength through this
                // stream count; the channel is put back at the tracked position.
                long length = channel.Seek2(SeekMode.End, 0);
                channel.Seek2(SeekMode.Begin, offset);
                return length;
            },
            GetPosition = () => offset,
            Read = (buffer, index, count) =>
            {
                int readCount = channel.Read2(buffer, index, count);
                // Advances by the bytes actually read, which may be fewer than asked for, or zero
                // at end of file.
                offset += readCount;
                return readCount;
            },
            SetLength = lengthValue =>
                channel.ApplyInfo(new FileEntry2(null, null, null, lengthValue, null, null, null)),
            Write = (buffer, index, count) =>
            {
                channel.Write3(buffer, index, count);
                // Advances by the full count, on the assumption that Write3 writes every byte or
                // throws.
                offset += count;
            },
            SetPosition = positionValue =>
            {
                // The channel's return value is ignored here; the requested position is recorded
                // as given.
                channel.Seek2(SeekMode.Begin, positionValue);
                offset = positionValue;
            }
        };

        return new StreamWrapper(callbacks);
    }
}
