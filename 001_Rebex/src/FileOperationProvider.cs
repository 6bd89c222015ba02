/*
 * Maps file operations onto the delegate slots of DelegatingNode.FunctionMapping for a provider
 * whose subclasses supply the Core methods. CreateCallbacks assigns each slot a private adapter,
 * which turns incoming VfsNode values into cached typed wrappers through
 * VfsNodeExtensions.GetCachedFor, calls the matching Core method and converts the result back
 * through ItemFactory. Every adapter runs under RecursionGuards.WithRecursionGuardKey with its own
 * key, and most return the input node when the converted result is null.
 */
using System;
using System.IO;

internal abstract class FileOperationProvider : VfsProviderBase
{
    /// <summary>
    /// Guard keys, one per operation, passed to RecursionGuards.WithRecursionGuardKey.
    /// </summary>
    private const string DeleteKey = "Delete";

    private const string CreateDirectoryKey = "CreateDirectory";

    private const string CreateFileKey = "Createfile";

    private const string RenameKey = "Rename";

    private const string MoveKey = "Move";

    private const string SaveContentKey = "SaveContent";

    private const string SetAttributesKey = "SetAttributes";

    private const string SetDateTimeInfoKey = "SetDateTimeInfo";

    protected FileOperationProvider(ProviderOptions options) : base(options)
    {
    }

    protected FileOperationProvider()
    {
    }

    internal FileOperationProvider(Lazy<NodeScope> scope) : base(scope)
    {
    }

    protected abstract FileNode CreateDirectoryCore(FileNode parent, FileNode directory);

    protected abstract DirectoryNodeHandler CreateFileCore(FileNode parent, DirectoryNodeHandler file);

    protected abstract VfsNode2 DeleteCore(VfsNode2 node);

    protected abstract VfsNode2 RenameCore(VfsNode2 node, string name);

    protected abstract VfsNode2 SaveContentCore(VfsNode2 node, FileContent content);

    protected abstract VfsNode2 SetDateTimeInfoCore(VfsNode2 node, FileTimes dateTimeInfo);

    /// <summary>
    /// The default keeps the node unchanged, so SetAttributes returns the converted input.
    /// </summary>
    protected virtual VfsNode2 SetAttributesCore(VfsNode2 node, NodeAttributes attributes) => node;

    protected virtual VfsNode2 MoveCore(VfsNode2 node, FileNode target)
    {
        // The target's file system provider joins the node into the target; the VfsNode2 returned
        // is the cached wrapper for the joined node, not node itself.
        VfsNode moved = ((IVfsProvider)target.FileSystem.Provider).Join(node.GetVfsNode(), target.GetVfsNode());
        node.CreateCopy();

        return VfsNodeExtensions.GetCachedFor<VfsNode2>(moved);
    }

    internal override FileContent CreateContent(Stream stream) => FileContent.FromStream(stream);

    internal override NodeScope CreateFileSystem() => NodeScope.Create(this, Options);

    internal override DelegatingNode.FunctionMapping CreateCallbacks()
    {
        // Starts from the base mapping so slots not reassigned here keep their base values.
        DelegatingNode.FunctionMapping callbacks = base.CreateCallbacks();
        callbacks.LinkNodeFunc = CreateDirectory;
        callbacks.CreateNodeFunc = CreateFile;
        // Extended node creation is refused here.
        callbacks.CreateExtendedNodeFunc = (context, item) => throw new NotSupportedException();
        // Delete is wrapped at registration rather than inside its adapter, under DeleteKey.
        callbacks.GetParentNodeFunc = RecursionGuards.WithRecursionGuardKey<VfsNode>(Delete, DeleteKey);
        callbacks.RenameNodeFunc = Rename;
        callbacks.SetAccessFunc = SaveContent;
        callbacks.SetAttributesFunc = SetAttributes;
        callbacks.SetInfoFunc = SetDateTimeInfo;
        callbacks.InvokeWithFunc = Move;

        return callbacks;
    }

    private VfsNode CreateDirectory(Attachment context, VfsNode item)
    {
        return RecursionGuards.WithRecursionGuardKey<VfsNode>(_ =>
        {
            VfsNode created = ItemFactory.ToAttachment(CreateDirectoryCore(VfsNodeExtensions.GetCachedFor<FileNode>(context), VfsNodeExtensions.GetCachedFor<FileNode>(item)));

            // A null conversion keeps the original item as the result.
            return created ?? item;
        }, CreateDirectoryKey).Invoke(item);
    }

    private VfsNode CreateFile(Attachment context, VfsNode item)
    {
        return RecursionGuards.WithRecursionGuardKey<VfsNode>(_ =>
        {
            // The Core result is wrapped as a directory handle, while CreateDirectory wraps its
            // result as an attachment.
            VfsNode created = ItemFactory.ToDirectoryHandle(CreateFileCore(VfsNodeExtensions.GetCachedFor<FileNode>(context), VfsNodeExtensions.GetCachedFor<DirectoryNodeHandler>(item)));

            return created ?? item;
        }, CreateFileKey).Invoke(item);
    }

    private VfsNode Delete(VfsNode item)
    {
        return ItemFactory.ToVfsNode(DeleteCore(VfsNodeExtensions.GetCachedFor<VfsNode2>(item))) ?? item;
    }

    private VfsNode Rename(VfsNode item, string name)
    {
        // No fallback here: the Core result's GetVfsNode is returned directly.
        return RecursionGuards.WithRecursionGuardKey<VfsNode>(
            _ => RenameCore(VfsNodeExtensions.GetCachedFor<VfsNode2>(item), name).GetVfsNode(),
            RenameKey).Invoke(item);
    }

    private VfsNode SaveContent(VfsNode item, FileContent content)
    {
        // Directories are returned untouched unless Settings.AllowReadOnlyChanges is set; this
        // check runs before the guard.
        if (item.IsDirectory && !Settings.AllowReadOnlyChanges)
        {
            return item;
        }

        return RecursionGuards.WithRecursionGuardKey<VfsNode>(
            _ => ItemFactory.ToVfsNode(SaveContentCore(VfsNodeExtensions.GetCachedFor<VfsNode2>(item), content)) ?? item,
            SaveContentKey).Invoke(item);
    }

    private VfsNode SetAttributes(VfsNode item, NodeAttributes attributes)
    {
        return RecursionGuards.WithRecursionGuardKey<VfsNode>(
            _ => ItemFactory.ToVfsNode(SetAttributesCore(VfsNodeExtensions.GetCachedFor<VfsNode2>(item), attributes)) ?? item,
            SetAttributesKey).Invoke(item);
    }

    private VfsNode SetDateTimeInfo(VfsNode item, FileTimes dateTimeInfo)
    {
        return RecursionGuards.WithRecursionGuardKey<VfsNode>(
            _ => ItemFactory.ToVfsNode(SetDateTimeInfoCore(VfsNodeExtensions.GetCachedFor<VfsNode2>(item), dateTimeInfo)) ?? item,
            SetDateTimeInfoKey).Invoke(item);
    }

    private VfsNode Move(VfsNode item, VfsNode target)
    {
        // The converted result is returned as is, with no fallback to item.
        return RecursionGuards.WithRecursionGuardKey<VfsNode>(
            _ => ItemFactory.ToVfsNode(MoveCore(VfsNodeExtensions.GetCachedFor<VfsNode2>(item), VfsNodeExtensions.GetCachedFor<FileNode>(target))),
            MoveKey).Invoke(item);
    }
}
