using System;

/// <summary>
/// Base provider that routes each write hook to an abstract or virtual Apply method. Every hook
/// except text-node creation runs its work under a guard key, so a nested call for the same key is
/// caught by GuardByKey instead of looping back into the provider.
/// </summary>
internal abstract class FileOperationsBase : FileSystemProviderBase
{
    private const string DeleteKey = "Delete";

    private const string CreateDirectoryKey = "CreateDirectory";

    /// <summary>
    /// The value's casing differs from the constant name, and it is used only as a guard key, so
    /// changing it alters which calls are treated as re-entry.
    /// </summary>
    private const string CreateFileKey = "Createfile";

    private const string RenameKey = "Rename";

    private const string MoveKey = "Move";

    private const string SaveContentKey = "SaveContent";

    private const string SetAttributesKey = "SetAttributes";

    private const string SetDateTimeInfoKey = "SetDateTimeInfo";

    /// <summary>
    /// Performs implementation-specific creation of directory.
    /// </summary>
    /// <param name="container">Container.</param>
    /// <param name="item">Item to be created.</param>
    protected abstract DirectoryNode MergeNodes(DirectoryNode container, DirectoryNode item);
    /// <summary>
    /// Performs implementation-specific creation of file.
    /// </summary>
    /// <param name="container">Container.</param>
    /// <param name="item">Item to be created.</param>
    protected abstract FileNode MergeEntry(DirectoryNode container, FileNode item);
    /// <summary>
    /// Performs implementation-specific removal of item.
    /// </summary>
    /// <param name="item">Item to be deleted.</param>
    protected abstract VfsNode ApplyDelete(VfsNode item);
    /// <summary>
    /// Performs implementation-specific rename.
    /// </summary>
    /// <param name="item">Item to be renamed.</param>
    /// <param name="newName">New item name, without path component.</param>
    protected abstract VfsNode ApplyRename(VfsNode item, string newName);
    /// <summary>
    /// Writes content to the given item.
    /// </summary>
    /// <param name="item">Item to be updated.</param>
    /// <param name="content">Item content.</param>
    protected abstract VfsNode ApplySaveContent(VfsNode item, NodeInfo content);
    /// <summary>
    /// Performs implementation-specific date and time modification.
    /// </summary>
    /// <param name="item">Item to be modified.</param>
    /// <param name="dateTimeInfo">New date and time values.</param>
    protected abstract VfsNode ApplySetDateTimeInfo(VfsNode item, FileTimes dateTimeInfo);
    /// <summary>
    /// Initializes data adapter class.
    /// </summary>
    /// <param name="configuration">Adapter configuration.</param>
    protected FileOperationsBase(ProfileSet configuration)
        : base(configuration)
    {
    }
    protected FileOperationsBase()
    {
    }
    internal FileOperationsBase(System.Lazy<ReadOnlyFileSystem> fileSystem)
        : base(fileSystem)
    {
    }
    /// <summary>
    /// Performs implementation-specific attributes modification.
    /// </summary>
    /// <param name="item">Item to be updated.</param>
    /// <param name="attributes">New attributes.</param>
    protected virtual VfsNode ApplySetAttributes(VfsNode item, NodeAttributes attributes) => item;
    /// <summary>
    /// Performs implementation-specific move.
    /// </summary>
    /// <param name="item">Item to be moved.</param>
    /// <param name="newContainer">New item container.</param>
    protected virtual VfsNode ApplyMove(VfsNode item, DirectoryNode newContainer)
    {
        // The backend node is attached under the new container first. Only after that is the old
        // wrapper turned temporary, and the returned wrapper is the one cached for the moved
        // backend node.
        INode moved = ((IDocument)newContainer.FileSystem.jpd).AddChild(item.GetBackend(), newContainer.GetBackend());
        item.CreateTemporary();
        return VfsNodeExtensions.GetProviderCache<VfsNode>(moved);
    }

    internal override NodeInfo ParseStream(System.IO.Stream stream) => NodeInfo.ktp(stream);

    internal override ReadOnlyFileSystem CreateContext() => ReadOnlyFileSystem.CreateReadOnly(this, ResolvedOptions);

    internal override DelegatingNode.FunctionMapping CreateHooks()
    {
        DelegatingNode.FunctionMapping hooks = base.CreateHooks();
        hooks.AddChild = OnCreateDirectory;
        hooks.AddAttribute = OnCreateFile;
        // Text nodes cannot be created through this provider, so every attempt throws.
        hooks.AddTextNode = (IGroupNode container, INode item) => throw new NotSupportedException();
        // Delete is the only hook guarded here at registration time. OnDelete itself carries no
        // guard.
        hooks.UnwrapNode = RecursionGuardExtensions.GuardByKey<INode>(OnDelete, DeleteKey);
        hooks.SelectByName = OnRename;
        hooks.ApplyProperty = OnSaveContent;
        hooks.ApplyKind = OnSetAttributes;
        hooks.ApplyValue = OnSetDateTimeInfo;
        hooks.MergeNodes = OnMove;
        return hooks;
    }

    /// <summary>
    /// When MergeNodes yields no handle, the incoming item is returned unchanged, so the caller
    /// always receives a node.
    /// </summary>
    private INode OnCreateDirectory(IGroupNode container, INode item) => RecursionGuardExtensions.GuardByKey<INode>((INode node) => NullSafeExtensions.GetFileHandle(MergeNodes(VfsNodeExtensions.GetProviderCache<DirectoryNode>(container), VfsNodeExtensions.GetProviderCache<DirectoryNode>(item))) ?? item, CreateDirectoryKey).Invoke(item);

    private INode OnCreateFile(IGroupNode container, INode item) => RecursionGuardExtensions.GuardByKey<INode>((INode node) => NullSafeExtensions.GetStreamHandle(MergeEntry(VfsNodeExtensions.GetProviderCache<DirectoryNode>(container), VfsNodeExtensions.GetProviderCache<FileNode>(item))) ?? item, CreateFileKey).Invoke(item);

    private INode OnDelete(INode item) => NullSafeExtensions.GetEntryHandle(ApplyDelete(VfsNodeExtensions.GetProviderCache<VfsNode>(item))) ?? item;

    /// <summary>
    /// Rename has no fallback to the original item, because ApplyRename's result is used directly.
    /// </summary>
    private INode OnRename(INode item, string newName) => RecursionGuardExtensions.GuardByKey<INode>((INode node) => ApplyRename(VfsNodeExtensions.GetProviderCache<VfsNode>(item), newName).GetBackend(), RenameKey).Invoke(item);

    private INode OnSaveContent(INode item, NodeInfo content)
    {
        // Content writes to directories are ignored unless Options.scx is set. The item comes back
        // untouched.
        if (item.IsDirectory && !Options.scx)
        {
            return item;
        }

        return RecursionGuardExtensions.GuardByKey<INode>((INode node) => NullSafeExtensions.GetEntryHandle(ApplySaveContent(VfsNodeExtensions.GetProviderCache<VfsNode>(item), content)) ?? item, SaveContentKey).Invoke(item);
    }

    private INode OnSetAttributes(INode item, NodeAttributes attributes) => RecursionGuardExtensions.GuardByKey<INode>((INode node) => NullSafeExtensions.GetEntryHandle(ApplySetAttributes(VfsNodeExtensions.GetProviderCache<VfsNode>(item), attributes)) ?? item, SetAttributesKey).Invoke(item);

    private INode OnSetDateTimeInfo(INode item, FileTimes dateTimeInfo) => RecursionGuardExtensions.GuardByKey<INode>((INode node) => NullSafeExtensions.GetEntryHandle(ApplySetDateTimeInfo(VfsNodeExtensions.GetProviderCache<VfsNode>(item), dateTimeInfo)) ?? item, SetDateTimeInfoKey).Invoke(item);

    /// <summary>
    /// Move has no "?? item" fallback, so a null handle from ApplyMove reaches the caller as null.
    /// </summary>
    private INode OnMove(INode item, INode newContainer) => RecursionGuardExtensions.GuardByKey<INode>((INode node) => NullSafeExtensions.GetEntryHandle(ApplyMove(VfsNodeExtensions.GetProviderCache<VfsNode>(item), VfsNodeExtensions.GetProviderCache<DirectoryNode>(newContainer))), MoveKey).Invoke(item);
}
