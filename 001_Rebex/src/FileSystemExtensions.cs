/*
 * Adapts between .NET stream types and a virtual file-system API. A static constructor fills five
 * lookup dictionaries that translate seek origins and access modes, and conversion helpers read
 * from them. OpenFile wraps a file-system handle in a callback-driven Stream whose callbacks share
 * one tracked position. OpenArchiveWithPassword assembles a provider stack inside a factory
 * delegate and hands it to a scope behind a lazy wrapper. The file also holds two singletons: a
 * change notifier that ignores every notification, and a placeholder node that throws on almost
 * every member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rebex;
using Rebex.IO;
using Rebex.IO.FileSystem;
using Rebex.IO.FileSystem.Internal;

internal static class FileSystemExtensions
{
    /// <summary>
    /// Rejects null with ArgumentNullException; otherwise each call returns a new FsToVfsAdapter
    /// around the given object.
    /// </summary>
    internal static IFileSystem AsFileSystem(this OriginalFileSystem adapter)
    {
        if (adapter == null) throw new ArgumentNullException("adapter");

        return new FsToVfsAdapter(adapter);
    }

    /// <summary>
    /// Runs before the first use of any static member, so every conversion helper below finds its
    /// dictionary already filled; the fields have no initializers that could run in a different
    /// order.
    /// </summary>
    static FileSystemExtensions()
    {
        Initialize();
    }

    private static void Initialize()
    {
        InitializeSeekMaps();
        InitializeAccessMaps();
    }

    /// <summary>
    /// The forward table has three entries, and the reverse is built by swapping keys and values;
    /// ToDictionary would throw on a duplicate key, but each SeekOrigin appears exactly once.
    /// </summary>
    private static void InitializeSeekMaps()
    {
        FileSystemExtensions.seekOrigins = new Dictionary<SeekMode, SeekOrigin>
        {
            { SeekMode.Begin, SeekOrigin.Begin },
            { SeekMode.Current, SeekOrigin.Current },
            { SeekMode.End, SeekOrigin.End },
        };

        FileSystemExtensions.seekModes = FileSystemExtensions.seekOrigins.ToDictionary(x => x.Value, x => x.Key);
    }

    private static void InitializeAccessMaps()
    {
        // FileAccess and FileAccessOptions both map onto AccessOptions, and only the
        // FileAccessOptions table gets an inverse.
        FileSystemExtensions.accessByFileAccess = new Dictionary<FileAccess, AccessOptions>
        {
            { FileAccess.Read, AccessOptions.Read },
            { FileAccess.Write, AccessOptions.Write },
            { FileAccess.ReadWrite, AccessOptions.ReadWrite },
        };

        FileSystemExtensions.accessByOptions = new Dictionary<FileAccessOptions, AccessOptions>
        {
            { FileAccessOptions.Read, AccessOptions.Read },
            { FileAccessOptions.Write, AccessOptions.Write },
            { FileAccessOptions.ReadWrite, AccessOptions.ReadWrite },
        };

        // The inverse is built from the FileAccessOptions table only. Each AccessOptions appears once
        // there, so the swap cannot collide.
        FileSystemExtensions.optionsByAccess = FileSystemExtensions.accessByOptions.ToDictionary(x => x.Value, x => x.Key);
    }

    /// <summary>
    /// A plain numeric cast: bits keep their positions and none are checked, so FileAttributes with
    /// value 1 becomes an ItemFlags with value 1, and unknown bits pass through.
    /// </summary>
    public static ItemFlags ToAttributeFlags(this FileAttributes attributes)
    {
        return (ItemFlags)attributes;
    }

    /// <summary>
    /// The reverse cast, so converting a value both ways returns the same number.
    /// </summary>
    public static FileAttributes ToFileAttributes(this ItemFlags flags)
    {
        return (FileAttributes)flags;
    }

    /// <summary>
    /// Any SeekOrigin outside the three table keys, such as (SeekOrigin)5, throws
    /// KeyNotFoundException; the stream's Seek callback relies on this lookup.
    /// </summary>
    public static SeekMode ModeOf(SeekOrigin origin)
    {
        return FileSystemExtensions.seekModes[origin];
    }

    public static SeekOrigin SeekOriginOf(SeekMode mode)
    {
        return FileSystemExtensions.seekOrigins[mode];
    }

    /// <summary>
    /// Only Read, Write and ReadWrite are keys; any other value throws KeyNotFoundException, as in
    /// the two lookups below.
    /// </summary>
    public static AccessOptions AccessKindOf(FileAccess access)
    {
        return FileSystemExtensions.accessByFileAccess[access];
    }

    public static AccessOptions KindOf(FileAccessOptions options)
    {
        return FileSystemExtensions.accessByOptions[options];
    }

    public static FileAccessOptions AccessOf(AccessOptions access)
    {
        return FileSystemExtensions.optionsByAccess[access];
    }

    /// <summary>
    /// These five tables are assigned only during static initialization, and the code shown only
    /// reads them after that.
    /// </summary>
    private static Dictionary<SeekMode, SeekOrigin> seekOrigins;

    private static Dictionary<SeekOrigin, SeekMode> seekModes;

    private static Dictionary<FileAccessOptions, AccessOptions> accessByOptions;

    private static Dictionary<FileAccess, AccessOptions> accessByFileAccess;

    private static Dictionary<AccessOptions, FileAccessOptions> optionsByAccess;

    /// <summary>
    /// Same as OpenArchiveWithPassword with string.Empty as the password.
    /// </summary>
    public static FileSystemBase2 OpenArchive(
        IFileSystem originalFileSystem,
        FileSystemKind kind,
        string path)
    {
        return FileSystemExtensions.OpenArchiveWithPassword(
            originalFileSystem,
            kind,
            path,
            string.Empty);
    }

    /// <summary>
    /// Only originalFileSystem is checked here; path, password and kind are passed into the factory
    /// untouched. No provider is built during this call, because all construction happens inside
    /// the delegate.
    /// </summary>
    public static FileOperationProvider OpenArchiveWithPassword(
        IFileSystem originalFileSystem,
        FileSystemKind kind,
        string path,
        string password)
    {
        if (originalFileSystem == null)
        {
            throw new ArgumentNullException("originalFileSystem");
        }

        // One options instance is shared by the outer provider wrapper and the NodeScope, so both
        // see the same settings.
        ProviderOptions providerOptions = ProviderOptions.Default;

        // Recursion is copied from the default provider options, and caching is switched on for
        // the link file system.
        var sessionOptions = new SessionOptions
        {
            Recursive = ProviderOptions.Default.Recursive,
            UseCache = true,
        };

        // The delegate captures path, password, kind and both option objects, so whenever the
        // scope invokes it, it uses the values given to this call.
        Func<INodeContainer> createProvider =
            delegate
            {
                INodeContainer lazyUnsecuredFileSystem = LinkFileSystem.CreateWithOptions(
                    path,
                    originalFileSystem,
                    password,
                    sessionOptions);

                // Only FileSystemKind.Secured gets the extra inner wrapper; every other kind falls
                // through the switch unchanged.
                switch (kind)
                {
                    case FileSystemKind.Secured:
                    {
                        lazyUnsecuredFileSystem = VfsProviderExtensions.WrapProvider(lazyUnsecuredFileSystem);
                        break;
                    }
                }

                // Applied to every kind, so this wrapper is always outermost: a secured archive
                // ends up as VFS wrapper around secured wrapper around link file system.
                lazyUnsecuredFileSystem = VfsProviderExtensions2.WrapVfsProvider(providerOptions, lazyUnsecuredFileSystem);

                ((IIdentified)lazyUnsecuredFileSystem).MarkDisposed();

                return lazyUnsecuredFileSystem;
            };

        // The scope is built right away with the factory; the Lazy below only returns this
        // existing instance and creates nothing new.
        var scope = new NodeScope(
            createProvider,
            null,
            providerOptions);

        return new LazyProviderWrapper(new Lazy<NodeScope>(delegate
        {
            return scope;
        }));
    }

    /// <summary>
    /// A null fileSystem throws ArgumentNullException and a null or empty path throws
    /// ArgumentException, both before the file is touched.
    /// </summary>
    public static Stream OpenFile(
        this IFileSystem fileSystem,
        string filePath,
        AccessOptions access)
    {
        if (fileSystem == null)
        {
            throw new ArgumentNullException("filesystem");
        }
        if (string.IsNullOrEmpty(filePath))
        {
            throw new ArgumentException("filePath");
        }

        // The handle is opened before the metadata is read, so a missing file fails in OpenFile.
        // The requested AccessOptions must be one of the three keys in optionsByAccess, or the lookup
        // throws KeyNotFoundException.
        var fileRecord = fileSystem.OpenFile(filePath, FileOpenMode.Open, FileSystemExtensions.AccessOf(access));
        var attributesRecord = fileSystem.GetItemInfo(filePath);
        // Captured by every callback below and used as the stream's Position; it starts at 0
        // because the file is opened without moving the handle.
        long position = 0L;

        return new CallbackStream(new CallbackStream.Callbacks
        {
            CanRead = () => true,
            CanWrite = () => true,
            CanSeek = () => true,
            Flush = () =>
            {
                fileRecord.Flush();
            },
            Seek = (offset, origin) =>
            {
                // The .NET origin is turned into a SeekMode through ModeOf, and the tracked
                // position takes whatever offset the handle reports back.
                position = fileRecord.Seek(FileSystemExtensions.ModeOf(origin), offset);

                return position;
            },
            GetLength = () =>
            {
                // The length is read from the handle's end, so writes and SetLength through this
                // stream count; the handle is put back at the tracked position.
                long length = fileRecord.Seek(SeekMode.End, 0);
                // Restoring the tracked offset lets a later Read or Write continue where it was
                // before Length was queried.
                fileRecord.Seek(SeekMode.Begin, position);
                return length;
            },
            GetPosition = () => position,
            Read = (buffer, offset, count) =>
            {
                var result = fileRecord.Read(buffer, offset, count);

                // Advances by the count actually returned, not the count asked for: at position 0,
                // a request for 4096 bytes that gets 100 leaves position at 100, and a 0 at end of
                // file leaves it unchanged.
                position += result;

                return result;
            },
            SetLength = (value) =>
            {
                // The new length is the only non-null argument of the ItemInfo, and the tracked
                // position is left as it is.
                fileRecord.SetItemInfo(new ItemInfo(null, null, null, value, null, null, null));
            },
            Write = (buffer, offset, count) =>
            {
                fileRecord.Write(buffer, offset, count);
                // The handle's Write returns no count here, so position advances by the full
                // requested count.
                position += count;
            },
            Close = () =>
            {
                fileRecord.Close(true);
            },
            SetPosition = (value) =>
            {
                // The handle is moved before the field is updated, so if Seek throws, the tracked
                // position keeps its old value.
                fileRecord.Seek(SeekMode.Begin, value);
                position = value;
            },
        });
    }
}

/// <summary>
/// Implements IChangeNotifiable with four empty callbacks, so it can be passed wherever a notifier
/// is required but nothing should react; Instance shares one object, while the public constructor
/// still allows separate ones.
/// </summary>
internal class NullVisitor : IChangeNotifiable
{
    public NullVisitor()
    {
    }

    public static NullVisitor Instance
    {
        get
        {
            return NullVisitor.instance;
        }
    }

    public void OnClose()
    {
    }

    public void OnReset()
    {
    }

    public void OnSetProvider(IVfsProvider provider)
    {
    }

    public void OnInvalidate()
    {
    }

    private static readonly NullVisitor instance = new NullVisitor();
}

/// <summary>
/// A placeholder node with a private constructor, so Instance is the only object. Every member
/// except UserData throws DetachedNodeException carrying DetachedMessage, which makes any use of an
/// unattached node fail at the first call.
/// </summary>
internal class DetachedNode : Attachment,
    VfsNode,
    IEnumerable<VfsNode>
{
    private DetachedNode()
    {
    }

    public static DetachedNode Instance
    {
        get
        {
            return DetachedNode.instance;
        }
    }

    /// <summary>
    /// The one member that does not throw; because there is a single shared instance, a value
    /// stored here is seen by every holder of DetachedNode.Instance.
    /// </summary>
    public object UserData { get; set; }

    /// <summary>
    /// Throws when the enumerator is requested, so a foreach over this node fails before its first
    /// step; the non-generic version below does the same.
    /// </summary>
    public IEnumerator<VfsNode> GetEnumerator()
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public IVfsProvider Provider
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public string Name
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public string FullPath
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public string ProviderName
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public NodePath Path
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public NodeKind Kind
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public VfsNode Parent
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public bool IsMissing
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public bool IsFile
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public bool IsLink
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public bool IsLazy
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public long Size
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public NodeAttributes Attributes
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public FileTimes Timestamps
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    public bool IsDirectory
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    /// <summary>
    /// Both accessors throw, so assigning properties fails just as reading them does.
    /// </summary>
    public PropertyStore ExtendedProperties
    {
        get
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
        set
        {
            throw new DetachedNodeException(DetachedNode.DetachedMessage);
        }
    }

    /// <summary>
    /// Both overloads throw before any child is produced, whatever kind filter is passed.
    /// </summary>
    public IEnumerable<VfsNode> EnumerateChildren()
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public IEnumerable<VfsNode> EnumerateChildren(
        NodeKind kind)
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public FileContent OpenContent(
        AccessOptions options)
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public VfsNode Create()
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public VfsNode ResolveTarget()
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public VfsNode GetChild(
        string name)
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public VfsNode MoveTo(
        VfsNode node)
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public VfsNode CopyTo(
        VfsNode node)
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public VfsNode SetContent(
        FileContent content)
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public VfsNode SetAttributes(
        NodeAttributes attributes)
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public VfsNode SetTimestamps(
        FileTimes times)
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public bool Exists()
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public VfsNode Navigate(
        Attachment attachment)
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public bool AllDescendantsMatch(
        Func<VfsNode, bool> predicate)
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public IEnumerable<Attachment> GetFolderChildren()
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public IEnumerable<DirectoryHandle> GetFileChildren()
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public VfsNode AddChild(
        VfsNode node)
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    public IVfsProvider CreateWrapper()
    {
        throw new DetachedNodeException(DetachedNode.DetachedMessage);
    }

    /// <summary>
    /// Shared by every throw in this class; as a const, its text is fixed at compile time in any
    /// code that references it.
    /// </summary>
    public const string DetachedMessage =
        "Operation on detached node is not valid.\r\n" +
        "                                                  Ensure that node has valid parent";

    /// <summary>
    /// Created during type initialization and never replaced, so Instance always returns the same
    /// reference.
    /// </summary>
    private static readonly DetachedNode instance = new DetachedNode();
}
