/*
 * Node operations for a virtual file system source all follow one split: nodes for which
 * IsRootNode holds are handled here, through either the "special" read and write helpers or an
 * extended-property cache, and all other nodes go to a provider. Root setup is deferred through
 * actionQueue in ProcessDeferredWork, and the rootInitialized flag keeps it from running twice.
 * Persisting and releasing go through activeOwner, and only when IsInteractive holds. Four
 * Initialize methods fill dictionaries that map each single NodeKind to a two-node or factory
 * function. The protected On... methods raise the class's event fields, and the Require... methods
 * only check arguments for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.IO.FileSystem;
using Rebex.IO.FileSystem.Internal;

internal abstract partial class ObservableSource
{
    protected virtual void OnAttributeChanged(ChangeArgs<Tuple<VfsNode, string, object>> args)
    {
        // Copying the delegate into a local before the null-conditional call means an unsubscribe
        // on another thread between the check and the call cannot leave a null reference. Every
        // raiser below uses the same pattern.
        EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> handler = nodeValueChanged;
        handler?.Invoke(this, args);
    }
    protected virtual void OnExtendedAttributeChanged(ChangeArgs<Tuple<VfsNode, string, object>> args)
    {
        EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> handler = nodeValueSet;
        handler?.Invoke(this, args);
    }
    /// <summary>
    /// This raiser and OnNodeRemoved and OnNodeDetached pass an ActivatableHolder instead of
    /// ChangeArgs, so their subscribers use a different handler signature.
    /// </summary>
    protected virtual void OnContentChanged(ActivatableHolder<Tuple<VfsNode, string, object>> args)
    {
        EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>> handler = nodeValueChanging;
        handler?.Invoke(this, args);
    }
    protected virtual void OnMetadataChanged(ChangeArgs<Tuple<VfsNode, string, object>> args)
    {
        EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> handler = cancelledHandler;
        handler?.Invoke(this, args);
    }
    protected virtual void OnNameChanged(ChangeArgs<Tuple<VfsNode, string>> args)
    {
        EventHandler<ChangeArgs<Tuple<VfsNode, string>>> handler = messageReceivedHandlers;
        handler?.Invoke(this, args);
    }
    protected virtual void Dispose(bool disposing)
    {
        // On the finalizer path (disposing false) nothing is released. Otherwise the owner release
        // runs before the queue is disposed.
        if (!disposing) return;
        NotifyRootChanged();
        actionQueue.Dispose();
    }
    protected virtual void OnNodeRemoved(ActivatableHolder<VfsNode> args)
    {
        EventHandler<ActivatableHolder<VfsNode>> handler = faultedHandlers;
        handler?.Invoke(this, args);
    }
    protected virtual void OnTimeInfoChanged(ChangeArgs<Tuple<VfsNode, FileTimes>> args)
    {
        EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> handler = movedHandler;
        handler?.Invoke(this, args);
    }
    protected virtual void OnNodeDetached(ActivatableHolder<VfsNode> args)
    {
        EventHandler<ActivatableHolder<VfsNode>> handler = closedHandler;
        handler?.Invoke(this, args);
    }
    protected virtual void OnTimesChanged(ChangeArgs<Tuple<VfsNode, FileTimes>> args)
    {
        EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> handler = nodeMetadataChanged;
        handler?.Invoke(this, args);
    }
    /// <summary>
    /// Enumerable.Cast is deferred, so a node of the wrong type only throws InvalidCastException
    /// when the result is enumerated. CastNodesToList below forces that check at once.
    /// </summary>
    private IEnumerable<T> CastNodes<T>(IEnumerable<VfsNode> nodes)
        where T : class, VfsNode
    {
        return nodes.Cast<T>();
    }
    private IEnumerable<T> CastNodesToList<T>(IEnumerable<VfsNode> nodes)
        where T : class, VfsNode
    {
        return nodes.Cast<T>().ToList();
    }
    private bool CheckNodeAccess(VfsNode node)
    {
        // A root-owned node passes only if it is a directory. Any other node asks its provider,
        // and the explicit cast throws InvalidCastException if that provider is not an INodeQuery.
        return IsRootNode(node)
            ? IsDirectoryNode(node)
            : ((INodeQuery)GetNodeProvider(node)).CanAdoptNode(node);
    }
    private VfsNode FindNodeByPath(NodePath path)
    {
        // Callers must expect null even for a path the backend holds whenever SkipNodeTree is set.
        return options.SkipNodeTree ? null : Backend.GetNode(path);
    }
    private bool IsPathFiltered(NodePath path)
    {
        // The || short-circuits, so locationFilter is not consulted for paths the backend already
        // contains.
        return Backend.ContainsPath(path) || locationFilter(path);
    }
    private bool IsPathOutsideNode(NodePath path, VfsNode node)
    {
        // A node that is not root-owned is never outside. A root-owned node is outside when it has
        // no parent, or when its parent's path differs from the given path.
        return IsRootNode(node) && (node.Parent == null || path != node.Parent.Path);
    }
    private IVfsProvider GetNodeProvider(VfsNode node)
    {
        // The provider is not taken from node.Provider directly. activeOwner maps it, so the same
        // node can resolve to a different provider per owner.
        return activeOwner.ResolveProvider(node, node.Provider);
    }
    private VfsNode AggregatePathSegments(NodePath path)
    {
        // Skip(1) drops the first segment, which is the root itself, and the fold starts at
        // Root(). For a path with segments root, a, b, the fold looks up a under root and then b
        // under that result, and it returns the last lookup's node.
        return path
            .Skip(1)
            .Aggregate(
                new NodeLookupResult(Root(), false),
                CreateSegmentAccumulator(),
                lookup => lookup.Node);
    }
    private bool IsInteractive()
    {
        // A source that is not hosted is always interactive. A hosted one is interactive only when
        // Options.Interactive is set.
        return activeOwner.IsHosted ? Options.Interactive : true;
    }
    private void NotifyRootChanged()
    {
        if (IsInteractive())
        {
            activeOwner.Release(Description);
        }
    }
    private void ProcessDeferredWork()
    {
        // While disposed is false, the method only re-queues itself as deferred work and returns.
        // The setup below runs only on a pass made once disposed is true.
        if (!disposed)
        {
            actionQueue.EnqueueDeferred(ProcessDeferredWork);
            return;
        }

        // rootInitialized makes the setup one-shot: a second queued call returns here once the first
        // has set the flag.
        if (rootInitialized)
        {
            return;
        }

        // The flag is set before the work starts, so a re-entrant or queued call made during setup
        // returns early instead of running the setup again.
        rootInitialized = true;

        try
        {
            var root = Root();

            // Attaching sets the root's owner to Host and then saves Host with notify on, which
            // releases and re-saves under Description.
            AttachNode(root, Host);

            // A single CallState carrying this tree and the root is shared by every
            // EnsureDirectory call over initialNodes.
            initialNodes.ForEach(new CallState { Tree = this, Options = root }.EnsureDirectory);

            // Detaching runs only after the initial directories exist, so those directories are
            // also passed to RemoveFromBackend.
            if (options.DetachChildren)
            {
                DetachAllChildren();
            }
        }
        catch (Exception ex)
        {
            // Clearing the flag and re-queueing before the throw lets a later deferred pass retry
            // the whole setup. The caller still sees the failure as a FileSystemException wrapping
            // the original one.
            rootInitialized = false;
            actionQueue.EnqueueDeferred(ProcessDeferredWork);
            throw new FileSystemException(RootInitError, ex);
        }
    }
    private bool HasAnyAccessFlag(NodePath path)
    {
        // The kinds are probed in the order Link, File, Directory, and the first allowed kind ends
        // the check.
        return IsAccessAllowed(path, NodeKind.Link)
            || IsAccessAllowed(path, NodeKind.File)
            || IsAccessAllowed(path, NodeKind.Directory);
    }
    private bool IsAccessAllowed(NodePath path, NodeKind kind)
    {
        // The probe node is a throwaway DetachedVfsNode whose Provider is this source. Nothing is
        // added to the tree.
        return CanAdoptNode(new DetachedVfsNode(path, kind) { Provider = this });
    }
    /// <summary>
    /// Every step of the walk is seeded at the root, but the final check only asks whether a node of
    /// any kind with the path's last name could be adopted under the resolved target.
    /// </summary>
    private bool ResolvePathNode(NodePath path)
    {
        var name = path.Name;

        // Unlike AggregatePathSegments, this walk splits the FullPath string with PathHelpers
        // instead of enumerating the NodePath. When the lookup ends on null, the result is false
        // without any adopt probe.
        return PathHelpers.SplitSegments(path.FullPath)
            .Skip(1)
            .Aggregate(
                new NodeLookupResult(Root(), false),
                CreateSegmentAccumulator(),
                lookup => lookup.Node != null
                    && (CanAdoptNode(CreateChildNode(NodeKind.Directory, name, lookup.Node as Attachment, new PropertyStore()))
                        || CanAdoptNode(CreateChildNode(NodeKind.File, name, lookup.Node as Attachment, new PropertyStore()))
                        || CanAdoptNode(CreateChildNode(NodeKind.Link, name, lookup.Node as Attachment, new PropertyStore()))));
    }
    private Func<NodeLookupResult, string, NodeLookupResult> CreateSegmentAccumulator()
    {
        // Both path walks share LookupLinkTarget as their per-segment step, so a change here
        // changes both.
        return LookupLinkTarget;
    }
    /// <summary>
    /// Inside an operation context the action is invoked directly through the dispatcher. Otherwise
    /// it is run through actionQueue.InvokeGuarded with false.
    /// </summary>
    private void RunInFileSystemContext(Action action)
    {
        if (FspOperationContext.RunningInContext)
        {
            actionQueue.InvokeGuarded(action);
            return;
        }

        actionQueue.InvokeGuarded(action, false);
    }
    private void SetNodeOwner(VfsNode node, INodeContainer owner)
    {
        // Nothing happens when owner is null or when the node does not implement
        // IChangeNotifiable.
        if (owner != null) if (node is IChangeNotifiable notifiable) notifiable.OnSetProvider(owner);
    }
    private bool IsRootPath(NodePath path)
    {
        return RootLocation.Equals(path);
    }
    private bool CreateChildNode(string name, Attachment parent, NodeKind kind)
    {
        // The candidate gets a fresh, empty PropertyStore and is only probed with CanAdoptNode.
        // The return value is that verdict, and no node is created in the tree.
        var nodeToAdd = CreateChildNode(kind, name, parent, new PropertyStore());
        return CanAdoptNode(nodeToAdd);
    }
    private void RequireNode(VfsNode node)
    {
        if (node == null) throw new ArgumentNullException("node");
    }
    private void RequireNodeForEvent(VfsNode node)
    {
        if (node == null) throw new ArgumentNullException("node");
    }
    private void AttachNode(Attachment node, INodeContainer owner)
    {
        // The owner is set on the node before the owner is saved, so the saved state already
        // includes the attachment.
        SetNodeOwner(node, owner);
        PersistNode(owner);
    }
    private void PersistNode(INodeContainer container)
    {
        if (container == null) return;
        // SaveNode is called with notify on here, so every persist also releases Description
        // first.
        SaveNode(container, true);
    }
    private void SaveNode(INodeContainer container, bool notify = false)
    {
        if (IsInteractive())
        {
            // With notify on, the release comes before the Save. When the source is not
            // interactive, neither one happens.
            if (notify)
            {
                NotifyRootChanged();
            }

            activeOwner.Save(Description, container);
        }
    }
    private NodeAttributes GetNodeAttributes(VfsNode node)
    {
        return IsRootNode(node)
            ? GetNodeAttributesInternal(node)
            : GetNodeProvider(node).GetAttributes(node);
    }
    private NodeAttributes GetNodeAttributesInternal(VfsNode node)
    {
        return IsSpecialNode(node)
            ? ReadAttributes(node)
            : CastToExtended(node).CacheStore.ReadExtendedProperty<NodeAttributes>(node, "___Rebex.Vfs_Attributes___");
    }
    private static ExtendedNode CastToExtended(VfsNode node)
    {
        return node as ExtendedNode;
    }
    private FileTimes GetNodeTimeInfo(VfsNode node)
    {
        return IsRootNode(node)
            ? GetNodeTimeInfoInternal(node)
            : GetNodeProvider(node).Resolve(node);
    }
    private FileTimes GetNodeTimeInfoInternal(VfsNode node)
    {
        return IsSpecialNode(node)
            ? ReadInfo(node)
            : CastToExtended(node).CacheStore.ReadExtendedProperty<FileTimes>(node, "___Rebex.Vfs____DateTimeInfo");
    }
    private void DeleteNode(VfsNode nodeToDelete)
    {
        if (nodeToDelete == null) throw new ArgumentNullException("nodeToDelete");

        // RemoveNodeFromTree only rejects the current root. For any other node this call returns
        // without changing the tree.
        RemoveNodeFromTree(nodeToDelete);
    }
    private void RequireNodeForRead(VfsNode node)
    {
        if (node == null) throw new ArgumentNullException("node");
    }
    private IEnumerable<VfsNode> GetChildNodes(VfsNode node, NodeKind kind)
    {
        if (!IsRootNode(node))
        {
            return GetNodeProvider(node).GetChildren<VfsNode>(node, kind);
        }

        // Only root-owned directories enumerate their children, and a root-owned non-directory
        // yields an empty sequence. FilterNodes is then applied to both cases.
        var children = node.IsDirectory
            ? EnumerateChildren(node as Attachment, kind)
            : Enumerable.Empty<VfsNode>();

        children = FilterNodes(children);

        // The backend's children are appended only when the tree is not skipped and kind includes
        // the Directory flag. With File|Directory they are appended, and with File alone they are
        // not.
        if (!options.SkipNodeTree && HasRecursiveFlag(kind))
        {
            children = children.Concat(Backend.GetChildren(node));
        }

        return children;
    }
    private bool HasRecursiveFlag(NodeKind kind)
    {
        // This is a flag test, not an equality check, so any combined kind that contains Directory
        // passes.
        return (kind & NodeKind.Directory) == NodeKind.Directory;
    }
    private void RequireParentNode(VfsNode parentNode)
    {
        if (parentNode == null) throw new ArgumentNullException("parentNode");
    }
    private bool IsOwnedByRoot(NodePath path)
    {
        // A path belongs to this source when its Protocol string matches Description.
        return path.Protocol == Description;
    }
    private long GetNodeSize(VfsNode node)
    {
        return IsRootNode(node)
            ? GetNodeSizeInternal(node)
            : GetNodeProvider(node).GetLength(node);
    }
    private long GetNodeSizeInternal(VfsNode node)
    {
        return IsSpecialNode(node)
            ? GetNodeSize2(node)
            : OpenNodeStream(node, AccessOptions.Read).GetStream().Length;
    }
    private void RequireNodeForWrite(VfsNode node)
    {
        if (node == null) throw new ArgumentNullException("node");
    }
    private void RequireNodePaths(IEnumerable<NodePath> nodePaths)
    {
        if (nodePaths == null) throw new ArgumentNullException("nodePaths");
    }
    private FileContent OpenNodeStream(VfsNode node, AccessOptions access)
    {
        return IsRootNode(node)
            ? OpenNodeStreamInternal(node, access)
            : node.Provider.Lookup(node, access);
    }
    private FileContent OpenNodeStreamInternal(VfsNode node, AccessOptions access)
    {
        return IsSpecialNode(node)
            ? GetAccess(node, access)
            : FileContent.FromStream(PathHelpers.OpenStream((node as DirectoryNode).ResolvedTarget.Path));
    }
    private void RequireContentParameters(VfsNode node, AccessOptions contentParameters)
    {
        if (node == null) throw new ArgumentNullException("node");
        if (contentParameters == null) throw new ArgumentNullException("contentParameters");
    }
    private Attachment GetRoot()
    {
        return GetRootPath();
    }
    private void DetachAllChildren()
    {
        // RemoveFromBackend is applied to every descendant of the root through
        // AllDescendantsMatch.
        Root().AllDescendantsMatch(RemoveFromBackend);
    }
    private bool IsDetached(VfsNode node)
    {
        // Detached nodes are recognised only by their provider's Description being this marker
        // string.
        return node.Provider.Description == "!!DETACHED!!";
    }
    private static void RequireMoveArguments(VfsNode sourceNode, VfsNode targetPath)
    {
        if (sourceNode == null) throw new ArgumentNullException("sourceNode");
        if (targetPath == null) throw new ArgumentNullException("targetPath");
    }
    private void MoveNode(VfsNode nodeToMove, VfsNode newParentNode)
    {
        if (nodeToMove == null) throw new ArgumentNullException("nodeToMove");
        if (newParentNode == null) throw new ArgumentNullException("newParentNode");
        if (!newParentNode.IsDirectory) throw new ArgumentException(ChildrenNotDirectoryMessage, "newParentNode"); // no files as parent

        // The target must be a directory and must pass ValidateNode before anything else happens.
        // After that, moving the root throws from RemoveNodeFromTree.
        ValidateNode(newParentNode);
        RemoveNodeFromTree(nodeToMove);
    }
    private void RequireNodeReference(VfsNode node)
    {
        if (node == null) throw new ArgumentNullException("node");
    }
    private VfsNode GetOrCreateChild(VfsNode node, string name)
    {
        if (!IsRootNode(node))
        {
            return node.Provider.Child(node, name);
        }

        // The old path is captured before any rename, because the backend entry is replaced by
        // that path once the node may have been renamed.
        var oldPath = node.Path;
        var result = node;

        if (IsSpecialNode(node))
        {
            result = RenameNode2(node, name);
        }

        // The reference comparison decides the notification: only a rename that returns a new node
        // object triggers NotifyNodes. A non-special node stays the same object, and the backend
        // replace still runs.
        if (node != result)
        {
            NotifyNodes(new[] { result });
        }

        Backend.ReplaceNode(node, oldPath, result);

        return result;
    }
    /// <summary>
    /// A node that is not a link always counts as special. A link counts as special only when
    /// SkipNodeTree is set, and otherwise uses the extended-property store.
    /// </summary>
    private bool IsSpecialNode(VfsNode node)
    {
        if (node.IsLink)
        {
            return options.SkipNodeTree;
        }

        return true;
    }
    private void RenameNode(VfsNode node, string newName)
    {
        if (node == null) throw new ArgumentNullException("node");
        // Both null and empty names are rejected, and the argument name is used as the exception
        // message.
        if (string.IsNullOrEmpty(newName)) throw new ArgumentException("newName");

        RemoveNodeFromTree(node);
    }
    private void RemoveNodeFromTree(VfsNode node)
    {
        // The root can never be removed, renamed or moved. This is the only check shared by
        // delete, move and rename.
        if (IsCurrentRoot(node)) throw new FileSystemException(RootOperationError);
    }
    private bool IsCurrentRoot(VfsNode node)
    {
        // Node.Equals decides this, so a distinct object that compares equal to the root also
        // counts as the root.
        return node.Equals(Root());
    }
    private VfsNode SetNodeAttributes(VfsNode node, NodeAttributes attributes)
    {
        return IsRootNode(node)
            ? SetNodeAttributesInternal(node, attributes)
            : GetNodeProvider(node).Insert(node, attributes);
    }
    private VfsNode SetNodeAttributesInternal(VfsNode node, NodeAttributes attributes)
    {
        // A non-special root node is returned unchanged, and no attributes are written for it.
        return IsSpecialNode(node)
            ? SetAttributes(node, attributes)
            : node;
    }
    private void RequireNodeForSet(VfsNode node)
    {
        if (node == null) throw new ArgumentNullException("node");
    }
    private VfsNode SetNodeTimes(VfsNode node, FileTimes times)
    {
        return IsRootNode(node)
            ? SetNodeTimesInternal(node, times)
            : GetNodeProvider(node).Attach(node, times);
    }
    private VfsNode SetNodeTimesInternal(VfsNode node, FileTimes times)
    {
        // As with attributes, a non-special root node keeps its times and is returned unchanged.
        return IsSpecialNode(node)
            ? SetInfo(node, times)
            : node;
    }
    private void RequireTimeInfo(VfsNode node, FileTimes newTimeInfo)
    {
        if (node == null) throw new ArgumentNullException("node");
        if (newTimeInfo == null) throw new ArgumentNullException("newTimeInfo");
    }
    private VfsNode SetNodeContent(VfsNode node, FileContent content)
    {
        // Content for a non-root node goes through node.Provider directly and not through
        // GetNodeProvider.
        return IsRootNode(node)
            ? SetNodeContentInternal(node, content)
            : node.Provider.SetContent(node, content);
    }
    private VfsNode SetNodeContentInternal(VfsNode node, FileContent content)
    {
        return IsSpecialNode(node)
            ? SetAccess(node, content)
            : node;
    }
    private void RequireContent(VfsNode node, FileContent newContent)
    {
        if (node == null) throw new ArgumentNullException("node");
        if (newContent == null) throw new ArgumentNullException("newContent");
    }
    private static void ThrowIfNodeMissing(string path, VfsNode node)
    {
        if (node != null) return;

        // A missing node is tolerated only inside an operation context that turns
        // ThrowIfMissingNode off. With no current context the method always throws.
        if (FspOperationContext.Current != null && !FspOperationContext.Current.ThrowIfMissingNode)
        {
            return;
        }

        throw new MissingNodeException(path);
    }
    /// <summary>
    /// Casting to object forces a reference comparison, so any overloaded == or Equals on node
    /// types is bypassed.
    /// </summary>
    private static bool IsDifferentNode(VfsNode first, VfsNode second) => (object)first != (object)second;
    private void InitializeNodeResolvers()
    {
        // Each initializer replaces its dictionary outright. Only the three single kinds are keys,
        // so a combined flag value has no entry.
        nodeTransforms = new Dictionary<NodeKind, Func<VfsNode, VfsNode, VfsNode>>();

        nodeTransforms[NodeKind.Directory] = ReduceLeft;
        nodeTransforms[NodeKind.File] = ReduceRight;
        nodeTransforms[NodeKind.Link] = ReduceBoth;
    }
    private void InitializeNodeValidators()
    {
        binaryOperators = new Dictionary<NodeKind, Func<VfsNode, VfsNode, VfsNode>>();

        binaryOperators[NodeKind.Directory] = ForEachApply;
        binaryOperators[NodeKind.File] = CopyResource;
        binaryOperators[NodeKind.Link] = ResolveOrSelf;
    }
    private void InitializeNameResolvers()
    {
        nodeFactories = new Dictionary<NodeKind, Func<string, Attachment, PropertyStore, VfsNode>>();

        nodeFactories[NodeKind.Directory] = CreateFolderEntry;
        nodeFactories[NodeKind.File] = CreateFileNode;
        // CreateDirectoryNode is the Link entry here and also in operatorTable below, so one
        // method serves both tables.
        nodeFactories[NodeKind.Link] = CreateDirectoryNode;
    }
    private void InitializeNodeFactories()
    {
        operatorTable = new Dictionary<NodeKind, Func<VfsNode, VfsNode, VfsNode>>();

        operatorTable[NodeKind.File] = CreateLinkFromTarget;
        operatorTable[NodeKind.Directory] = CreateCopy;
        operatorTable[NodeKind.Link] = CreateDirectoryNode;
    }
    private VfsNode AddChildNode(VfsNode parentNode, VfsNode childNode)
    {
        if (parentNode == null) throw new ArgumentNullException("parentNode");
        if (childNode == null) throw new ArgumentNullException("childNode");

        // A link parent is first replaced by its resolved target. A parent that is not root-owned
        // is then returned as is, without adding the child.
        var parent = GetParentFolder(parentNode);

        if (!IsRootNode(parent))
        {
            return parent;
        }

        if (!parent.IsDirectory)
        {
            throw new ArgumentException(ChildrenNotDirectoryMessage, parentNode.Path.FullPath);
        }

        // A child for which IsDeletable holds is rejected with AdoptDetachedError before
        // EnsureNodeExists runs on the parent.
        if (IsDeletable(childNode))
        {
            throw new ArgumentException(AdoptDetachedError, "childNode");
        }

        parentNode = EnsureNodeExists(parentNode);

        return parentNode;
    }
    /// <summary>
    /// For a link node, the node is cast to DirectoryNode and its resolved target is used.
    /// </summary>
    private VfsNode GetParentFolder(VfsNode node)
    {
        // A non-link node is returned as is.
        return node.IsLink
            ? (node as DirectoryNode).GetResolvedTarget()
            : node;
    }
}
