/*
 * Builds file operation providers and mounts or unmounts link directories inside a NodeScope.
 * Mounting first checks its inputs. It then wraps the target directory's provider in an
 * AliasedNodeProvider that pairs the target root with the link's absolute path, creates a
 * directory node carrying the target root as an extended property, and registers the resolver on
 * the owning providers. Unmounting accepts only nodes that report IsLink, removes the link and any
 * ancestors left holding nothing else, and releases the link's path from the owning providers.
 * Node creation and removal both run under one static lock and inside a mount context flag set on
 * the node and its ancestors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rebex.IO.FileSystem;

/// <summary>
/// Provides extension methods that create providers, mount directories as links
/// and unmount such links again.
/// </summary>
internal static class MountExtensions
{
    #region Exceptions

    /// <summary>Cannot create link. Node already exists.</summary>
    private const string FormatExn_LinkNodeAlreadyExists = "Link {0}- Cannot create a file when that file already exists.";

    /// <summary>Error - file system does not support links.</summary>
    private const string FormatExn_LinkNotSupported = "Error - file system does not support mounting and unmounting.";

    /// <summary>Could not mount deleted directory.</summary>
    private const string FormatExn_CouldNotMountDeletedDirectory = "Could not mount deleted directory.";

    /// <summary>Link could not be resolved.</summary>
    private const string FormatExn_CouldNotResolvePath = "Invalid link path. Could not resolve path: {0}.";

    /// <summary>Could not unmount directory.</summary>
    private const string FormatExn_CouldNotUnmountDirectory = "Could not unmount directory.";

    /// <summary>Could not unmount deleted directory.</summary>
    private const string FormatExn_CouldNotUnmountDeletedDirectory = "Could not unmount already deleted link.";

    #endregion

    #region Lock

    /// <summary>
    /// Key passed to the registry in GetDefaultSource. It is set once in the static constructor.
    /// </summary>
    private static readonly ResourceKey s_ResourceKey;

    /// <summary>
    /// Shared by MountLinkCore and UnmountDirectory, so across the process only one link is created
    /// or removed at a time.
    /// </summary>
    private static readonly object lock_CreateLink = new object();

    /// <summary>
    /// Registry that supplies the default source name. It is created in the static constructor.
    /// </summary>
    private static readonly IVfsFactory s_Registry;

    #endregion

    #region Methods (public)

    #region Providers

    public static FileOperationProvider CreateDefaultProvider()
    {
        // The root is created eagerly here and the Lazy only returns the captured instance. Each
        // call therefore gets a scope from its own CreateInMemory call.
        NodeScope root = NodeScope.CreateInMemory();
        return new LazyProviderWrapper(new Lazy<NodeScope>(() => root));
    }

    public static FileOperationProvider CreateAlternateProvider()
    {
        // Same pattern as CreateDefaultProvider, but the root comes from NodeScope.sxr.
        NodeScope root = NodeScope.sxr();
        return new LazyProviderWrapper(new Lazy<NodeScope>(() => root));
    }

    public static FileOperationProvider CreateLinkProvider(string name)
        => CreateLinkProviderWithMode(name, FileSystemKind.shq);

    /// <summary>
    /// The source is the registry's name for s_ResourceKey.
    /// </summary>
    public static FileOperationProvider CreateLinkProviderWithMode(string name, FileSystemKind mode)
        => CreateProviderCore(GetDefaultSource(), name, mode);

    public static FileOperationProvider CreateNamedProvider(string source, string name)
        => CreateProviderCore(source, name, FileSystemKind.shq);

    public static FileOperationProvider CreateProviderCore(string source, string name, FileSystemKind mode)
    {
        IFileSystem factory;
        // ArgumentValidator.gtk picks the backing file system: LocalFileSystemProvider when it is
        // false, DiskStore when it is true.
        if (!ArgumentValidator.gtk)
            factory = new LocalFileSystemProvider();
        else
            factory = new DiskStore();
        // Source, name and mode are passed unchanged to build the provider on that file system.
        return FileSystemExtensions.OpenArchiveWithPassword(factory, mode, source, name);
    }

    public static VfsProviderBase OpenLinkProvider(string name)
        => OpenProviderWithMode(GetDefaultSource(), name);

    public static VfsProviderBase OpenProviderWithMode(string source, string name)
    {
        // Opens with mode shp rather than shq. The NodeScope returned by Create is not kept; the
        // provider itself is returned.
        FileOperationProvider provider = CreateProviderCore(source, name, FileSystemKind.shp);
        ((IInstanceFactory)provider).Create<NodeScope>();
        return provider;
    }

    #endregion
    #region MountLink

    /// <summary>
    /// Creates a link at the given path that refers to the <paramref name="target"/> directory.
    /// </summary>
    public static FileNode MountLinkCore(this NodeScope fileSystem, VirtualPath link, FileNode target, bool wrapTarget = false)
    {
        // Checks run in order: a null argument is reported before a root link, and a root link
        // before any lookup in the file system.
        if (fileSystem == null)
        {
            throw new ArgumentNullException(nameof(fileSystem));
        }

        if (link == null)
        {
            throw new ArgumentNullException(nameof(link));
        }

        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        // invalid link path ("/")
        if (link.IsRoot)
        {
            throw new ArgumentException(nameof(link));
        }

        INodeContainer vfsProvider = fileSystem.Source;
        INodeInfo providerInfo = vfsProvider.Children;
        // The link path is made relative by trimming its leading slash. For example, /a/b becomes
        // the single segment a/b under the provider's Description.
        NodePath absolutePath = NodePath.Create(vfsProvider.Description, new[] { PathHelpers.TrimLeadingSlash(link.FullPath) });

        // Children.Flag tells whether the source provider supports mounting. It is tested before
        // any existence check.
        if (!providerInfo.Flag)
        {
            throw new FileSystemException(FormatExn_LinkNotSupported);
        }

        if (fileSystem.EntryExists(link))
        {
            throw new FileSystemException(
                StringFormatter.Format(
                    FormatExn_LinkNodeAlreadyExists,
                    new object[] { link }));
        }

        if (!target.Exists())
        {
            throw new FileSystemException(
                StringFormatter.Format(
                    FormatExn_CouldNotMountDeletedDirectory,
                    Array.Empty<object>()));
        }

        // The parent is tested only when it exists; a missing parent is not rejected here.
        if (fileSystem.EntryExists(link.Parent))
        {
            if (IsParentNotDirectory(fileSystem, link))
            {
                throw new FileSystemException(
                    StringFormatter.Format(
                        FormatExn_CouldNotResolvePath,
                        new object[] { link.Parent }));
            }
        }

        // The target's provider is wrapped with WrapProviderLayer4 only when wrapTarget is true,
        // which MountLink and MountProviderLink request.
        INodeContainer targetProvider = target.ResolveTarget().CreateWrapper() as INodeContainer;
        if (wrapTarget)
        {
            targetProvider = VfsProviderExtensions.WrapProviderLayer4(targetProvider);
        }

        // The alias pairs the target provider's root path with the link's absolute path. The
        // resolver built from it is registered on the owning providers below.
        PathAlias alias = new PathAlias(targetProvider.Root().Path, absolutePath);
        AliasedNodeProvider resolver = new AliasedNodeProvider(targetProvider, alias);
        Attachment attachment = VfsProviderExtensions.ResolveDirectory(vfsProvider, absolutePath);

        PropertyStore properties = new PropertyStore();
        // The target root travels with the new node as an extended property under this key.
        properties.Set("Extended property - link node target", targetProvider.Root());
        // The node is only built here. It is not created in the file system until Create runs
        // under the lock.
        DirectoryNode linkNode = ((IChangeTracker)attachment.Provider).CreateDirectoryNode(link.Root, attachment, properties);

        object tmp = lock_CreateLink;
        lock (tmp)
        {
            // Create runs with the mount context flag set on the new node and its ancestors, and
            // the flag is cleared even if Create throws. The result replaces linkNode, so the
            // resolver below is attached to the created node's provider.
            RunInMountContext(linkNode, () => linkNode = linkNode.Create() as DirectoryNode);

            // The resolver goes to both the source provider and the link node's provider.
            // AttachResolver skips a provider whose Description equals the resolver's.
            AttachResolver(vfsProvider, resolver);
            AttachResolver(linkNode.Provider, resolver);

            // Returns the cached FileNode for the created link node while still inside the lock.
            return VfsNodeExtensions.GetCachedFor<FileNode>(linkNode);
        }
    }

    public static FileNode MountLink(this FileSystemBase2 fileSystem, VirtualPath link, FileNode target)
    {
        if (fileSystem == null)
        {
            throw new ArgumentNullException(nameof(fileSystem));
        }

        // Always wraps the target provider (wrapTarget is true) and mounts into the NodeScope
        // created from fileSystem.
        return MountLinkCore(((IInstanceFactory)fileSystem).Create<NodeScope>(), link, target, true);
    }

    public static FileNode MountLinkToTarget(this NodeScope fileSystem, VirtualPath link, NodeScope target, bool wrapTarget = false)
    {
        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        // The whole target scope is mounted, with its root node as the link target.
        return MountLinkCore(fileSystem, link, target.GetRootNode(), wrapTarget);
    }

    public static FileNode MountProviderLink(this FileSystemBase2 fileSystem, VirtualPath link, FileSystemBase2 targetProvider)
    {
        if (fileSystem == null)
        {
            throw new ArgumentNullException(nameof(fileSystem));
        }

        // Both file systems are first turned into NodeScope instances. The target is then mounted
        // by its root with wrapping on.
        NodeScope source = ((IInstanceFactory)fileSystem).Create<NodeScope>();
        NodeScope target = ((IInstanceFactory)targetProvider).Create<NodeScope>();
        return MountLinkToTarget(source, link, target, true);
    }

    public static FileNode MountLinkAtPath(this FileSystemBase2 fileSystem, VirtualPath link, FileSystemBase2 targetProvider, VirtualPath targetDirectory)
    {
        if (fileSystem == null)
        {
            throw new ArgumentNullException(nameof(fileSystem));
        }

        if (targetProvider == null)
        {
            throw new ArgumentNullException(nameof(targetProvider));
        }

        // Rejects a null or root target directory. A whole provider is linked with
        // MountProviderLink instead.
        if (VirtualPath.IsNullOrRoot(targetDirectory))
        {
            throw new ArgumentException(nameof(targetDirectory));
        }

        // An entry that is not a FileNode yields null from the as-cast and is reported as missing.
        FileNode directory = ((IInstanceFactory)targetProvider).Create<NodeScope>().GetEntry(targetDirectory) as FileNode;
        if (directory == null)
        {
            throw new MissingNodeException(targetDirectory.FullPath);
        }

        // MountLink creates a new NodeScope from fileSystem and wraps the target.
        return MountLink(fileSystem, link, directory);
    }

    #endregion
    #region UnmountDirectory

    /// <summary>
    /// Converts a link directory to a basic directory.
    /// </summary>
    public static void UnmountDirectory(this NodeScope fileSystem, FileNode mountedDirectory)
    {
        if (fileSystem == null)
        {
            throw new ArgumentNullException(nameof(fileSystem));
        }

        if (mountedDirectory == null)
        {
            throw new ArgumentNullException(nameof(mountedDirectory));
        }

        INodeContainer vfsProvider = fileSystem.Source;

        // Same support check as mounting, so a provider that cannot mount cannot unmount either.
        if (!vfsProvider.Children.Flag)
        {
            throw new FileSystemException(FormatExn_LinkNotSupported);
        }

        // A link already removed is rejected before its VfsNode is fetched.
        if (mountedDirectory.IsMissing)
        {
            throw new FileSystemException(FormatExn_CouldNotUnmountDeletedDirectory);
        }

        VfsNode targetDirectory = mountedDirectory.GetVfsNode();

        // Only nodes that report IsLink can be unmounted. Any other existing directory is rejected
        // here.
        if (!targetDirectory.IsLink)
        {
            throw new FileSystemException(FormatExn_CouldNotUnmountDirectory);
        }

        // Uses the mount lock, so an unmount never interleaves with a mount or another unmount.
        object tmp = lock_CreateLink;
        lock (tmp)
        {
            // Both providers are read before the action below runs, so they reflect the link as it
            // stood before removal.
            IVfsProvider sourcePath = VfsNodeExtensions.GetMountSource(mountedDirectory.CurrentNode).Provider;

            IVfsProvider linkPath = mountedDirectory.ActiveNode.Provider;

            // The link is resolved first and its emptied ancestors are released next. Both steps
            // run with the mount context flag set on the link node and its ancestors.
            RunInMountContext(
                targetDirectory,
                () =>
                {
                    targetDirectory.ResolveTarget();
                    ReleaseParentMount(fileSystem, mountedDirectory);
                });

            // The link's provider path is released from the mount source's provider and from the
            // file system's own provider. At most one provider found under that path is disposed.
            ReleaseFirstMount(
                new IVfsProvider[]
                {
                    sourcePath,
                    vfsProvider
                },
                linkPath);
        }
    }

    public static void UnmountLink(this FileSystemBase2 fileSystem, FileNode link)
    {
        if (fileSystem == null)
        {
            throw new ArgumentNullException(nameof(fileSystem));
        }

        UnmountDirectory(((IInstanceFactory)fileSystem).Create<NodeScope>(), link);
    }

    /// <summary>
    /// Removes the link at the specified path. Does NOT remove the target node.
    /// </summary>
    public static void UnmountLinkPath(this NodeScope fileSystem, VirtualPath link)
    {
        if (link == null)
        {
            throw new ArgumentNullException(nameof(link));
        }

        // A root path has no link to remove.
        if (link.IsRoot)
        {
            throw new ArgumentException(nameof(link));
        }

        VfsNode2 node = fileSystem.GetEntry(link);

        // Only directories can be links, so any other entry is reported as an unresolved path.
        if (!node.IsDirectory)
        {
            throw new FileSystemException(
                StringFormatter.Format(
                    FormatExn_CouldNotResolvePath,
                    new object[] { link }));
        }

        // If the directory is not a FileNode, the as-cast yields null and UnmountDirectory throws
        // ArgumentNullException.
        UnmountDirectory(fileSystem, node as FileNode);
    }

    public static void UnmountProviderLinkPath(this FileSystemBase2 fileSystem, VirtualPath link)
    {
        if (fileSystem == null)
        {
            throw new ArgumentNullException(nameof(fileSystem));
        }

        UnmountLinkPath(((IInstanceFactory)fileSystem).Create<NodeScope>(), link);
    }

    #endregion

    #endregion
    #region Methods (private)

    private static void ReleaseFirstMount(IEnumerable<IVfsProvider> mounts, IVfsProvider path)
    {
        // CollectMount compares this description with each mount's case-insensitively.
        string tmpPath = path.Description;

        // Each mount adds at most one provider. With the two mounts passed from UnmountDirectory,
        // the bag holds zero to two entries.
        ConcurrentBag<IVfsProvider> bag = new ConcurrentBag<IVfsProvider>();

        foreach (IVfsProvider mount in mounts)
        {
            CollectMount(tmpPath, mount, bag);
        }

        // ConcurrentBag enumeration has no defined order. When both mounts yield a provider, the
        // code does not fix which one is disposed.
        IVfsProvider first = bag.FirstOrDefault();

        if (first != null)
        {
            VfsProviderExtensions.DisposeLeadingNodes(first);
        }
    }

    private static void CollectMount(string path, IVfsProvider mount, ConcurrentBag<IVfsProvider> dest)
    {
        // A mount whose own Description is the path is left untouched, for example the link's own
        // provider.
        if (path.Equals(mount.Description, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        IIdentified current = AsIdentified(mount);
        if (current == null)
        {
            return;
        }

        // The lookup falls back to null, so a mount that does not know the path adds nothing.
        IVfsProvider found = current.GetOwner().GetProvider(path, default(IVfsProvider));
        if (found != null)
        {
            dest.Add(found);
        }

        // The path is released from the owner whether or not a provider was found.
        current.TransformOwner(stage => stage.Release(path));
    }

    /// <summary>
    /// This walks upward from the link while each ancestor is neither root (tzh) nor a link (IsLink),
    /// and holds nothing but the node just left. The topmost such ancestor is then removed.
    /// </summary>
    private static void ReleaseParentMount(NodeScope fileSystem, FileNode link)
    {
        VfsNode mountedSubTree = null;
        VfsNode mountedAt = link.GetVfsNode();
        // The walk starts at the link's parent and compares its children against the link's own
        // node.
        VfsNode storageDirectory = fileSystem.GetEntry(link.Parent.Path).GetVfsNode();

        // Example: unmounting /a/b/c where /a/b holds only c and /a also holds x. The loop moves
        // past /a/b, stops at /a, and /a/b is removed. If /a were a link instead, the loop also
        // stops there, mountedSubTree is cleared and /a/b stays.
        while (storageDirectory.Parent != null
               && !storageDirectory.IsLink
               && !storageDirectory.EnumerateChildren().Any(node => !node.Equals(mountedAt)))
        {
            mountedSubTree = storageDirectory;
            mountedAt = storageDirectory;
            // Each step reads the parent again through the file system by its path.
            storageDirectory = fileSystem.GetEntry(storageDirectory.Parent.Path.GetInfo()).GetVfsNode();
        }

        if (storageDirectory.IsLink)
        {
            mountedSubTree = null;
        }

        // Stays null when the link's parent held other entries, so nothing is removed.
        if (mountedSubTree != null)
        {
            mountedSubTree.ResolveTarget();
        }
    }

    /// <summary>
    /// Executes the <paramref name="mediatedAction"/> delegate inside a mounting context.
    /// </summary>
    /// <param name="storageDirectory">
    /// The directory whose nodes are marked while the action runs.
    /// </param>
    /// <param name="mediatedAction">
    /// The mediated action.
    /// </param>
    private static void RunInMountContext(VfsNode storageDirectory, Action mediatedAction)
    {
        // The flag is set inside the try, so finally clears it even if setting it fails partway.
        try
        {
            SetMountContext(storageDirectory, true);

            mediatedAction();
        }
        finally
        {
            SetMountContext(storageDirectory, false);
        }
    }

    /// <summary>
    /// Marks the nodes of the given directory as entering or leaving a mounting context.
    /// </summary>
    /// <param name="directory">
    /// The directory whose nodes are marked.
    /// </param>
    /// <param name="mounting">
    /// <see langword="true"/> if entering, <see langword="false"/> if leaving.
    /// </param>
    private static void SetMountContext(VfsNode directory, bool mounting)
    {
        // Walks the node and every ancestor. Nodes that are not ExtendedNode are skipped, so only
        // those carry the flag.
        EnumerableExtensions.ForEach<VfsNode>(
            VfsNodeExtensions.EnumerateSelfAndAncestors(directory, null),
            node =>
            {
                ExtendedNode lockObj = node as ExtendedNode;
                if (lockObj != null)
                {
                    lockObj.CacheStore.WriteExtendedProperty<bool>(
                        node,
                        "___Rebex.MountContext",
                        mounting);
                }
            });
    }

    /// <summary>
    /// Asks the registry for the unique name tied to s_ResourceKey.
    /// </summary>
    private static string GetDefaultSource() => s_Registry.GetUniqueName<ResourceKey>(s_ResourceKey);

    private static void AttachResolver(IVfsProvider target, IVfsProvider link)
    {
        // Registration is skipped when both providers share a Description (ignoring case), so a
        // provider gets no resolver for itself.
        if (link.Description.Equals(target.Description, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        IIdentified first = AsIdentified(target);
        // Providers that do not implement IIdentified get no resolver.
        if (first != null)
        {
            IEnumerable<IVfsProvider> links = new[] { link };
            first.ReleaseOwner(new DefaultResolver(links));
        }
    }

    private static IIdentified AsIdentified(IVfsProvider provider) => provider as IIdentified;

    /// <summary>
    /// Called only after the parent was found to exist.
    /// </summary>
    private static bool IsParentNotDirectory(NodeScope fileSystem, VirtualPath path)
        => !fileSystem.GetEntry(path.Parent).IsDirectory;

    #endregion

    /// <summary>
    /// Runs before any member of the class is used, so s_Registry and s_ResourceKey are set for
    /// GetDefaultSource.
    /// </summary>
    static MountExtensions()
    {
        s_ResourceKey = new ResourceKey();
        s_Registry = new NodeRegistry();
    }

    /// <summary>
    /// Carries no data. An instance serves only as a key for the registry.
    /// </summary>
    private class ResourceKey
    {
        public ResourceKey() : base()
        {
        }
    }
}
