/*
 * Private helpers for a partial document class that route each node operation by owner. A node
 * whose DisplayName matches this instance's DetachedName2, ignoring case, is handled locally; any
 * other node is passed to its own context from GetNodeContext or to its Provider. Among local
 * nodes, IsVirtualNode separates nodes handled in place (non-mount-points, or every node while
 * options.HandleLinksNatively is set) from other mount points. Those are read through their link
 * target or content stream and are returned unchanged by the write helpers. The Require and
 * Validate methods only throw on bad arguments, four dictionaries map the Directories, Files and
 * Links scopes to handler delegates, and a nested factory builds EntryCache instances and runs
 * callbacks under the shared lifetime after a disposal check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.IO.FileSystem;
using Rebex.IO.FileSystem.Internal;

internal abstract partial class EventSourceBase : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver, IDocumentVisitor, IScriptContext, IEquatable<EventSourceBase>
{
    /// <summary>
    /// Sentinel compared by reference. GetPropertyValue returns it after writing to a foreign node,
    /// so it stays distinct from any real stored value, including null.
    /// </summary>
    public static readonly object NoValue = new object();
    /// <summary>
    /// Shared zero-length array, so callers needing an empty node list do not allocate one.
    /// </summary>
    public static readonly INode[] EmptyNodes = new INode[0];

    /// <summary>
    /// Passes false to Dispose, the usual disposal-pattern signal that the call comes from the
    /// finalizer rather than from user code.
    /// </summary>
    ~EventSourceBase()
    {
        Dispose(false);
    }

    /// <summary>
    /// Local nodes are read by ReadAttributes; a node from elsewhere has its attributes fetched
    /// through its own context's GetProperty.
    /// </summary>
    private NodeAttributes GetAttributes(INode node)
    {
        if (BelongsToVolume(node))
            return ReadAttributes(node);
        return GetNodeContext(node).GetProperty(node);
    }

    /// <summary>
    /// Nodes handled in place report GetNodeKind; a mount point not handled natively reads the
    /// attributes stored under a fixed key on its LinkTarget.
    /// </summary>
    private NodeAttributes ReadAttributes(INode node)
    {
        if (IsVirtualNode(node))
            return GetNodeKind(node);
        return AsVirtualDirectory(node).LinkTarget.GetValue<NodeAttributes>(node, "___Rebex.Vfs_Attributes___");
    }

    /// <summary>
    /// Uses as, so a node that is not an INodeBuilder yields null.
    /// </summary>
    private static INodeBuilder AsVirtualDirectory(INode node) => node as INodeBuilder;

    /// <summary>
    /// Same routing as GetAttributes, for time stamps: local nodes go through ReadDateTimeInfo,
    /// foreign nodes through the context's GetAttribute.
    /// </summary>
    private FileTimes GetDateTimeInfo(INode node)
    {
        if (BelongsToVolume(node))
            return ReadDateTimeInfo(node);
        return GetNodeContext(node).GetAttribute(node);
    }

    /// <summary>
    /// In-place nodes use GetNodeAttributes; other mount points read FileTimes from their
    /// LinkTarget under a separate fixed key.
    /// </summary>
    private FileTimes ReadDateTimeInfo(INode node)
    {
        if (IsVirtualNode(node))
            return GetNodeAttributes(node);
        return AsVirtualDirectory(node).LinkTarget.GetValue<FileTimes>(node, "___Rebex.Vfs____DateTimeInfo");
    }

    /// <summary>
    /// The null check must come first because AssertNotRootNode calls Equals on the node.
    /// </summary>
    private void ValidateDelete(INode nodeToDelete)
    {
        if (nodeToDelete == null)
            throw new ArgumentNullException(nameof(nodeToDelete));

        AssertNotRootNode(nodeToDelete);
    }

    /// <summary>
    /// Throws for null only; like the other Require helpers here, it makes no ownership or
    /// existence check.
    /// </summary>
    private void RequireNonNullNode(INode node)
    {
        if (node == null)
            throw new ArgumentNullException(nameof(node));
    }

    /// <summary>
    /// Foreign nodes list their children through their own context. For local nodes, directories
    /// enumerate their children and files yield none, and FilterNodes is then applied. When links
    /// are handled natively and scope has the Links flag, the node's NodeStore links are appended
    /// after filtering, so they bypass FilterNodes. For example, scope Files|Links on a directory
    /// returns its filtered children followed by its links.
    /// </summary>
    private IEnumerable<INode> GetChildNodes(INode node, SearchScope scope)
    {
        if (!BelongsToVolume(node))
            return GetNodeContext(node).GetChildren<INode>(node, scope);

        IEnumerable<INode> children = node.IsDirectory
            ? EnumerateChildren(node as IGroupNode, scope)
            : Enumerable.Empty<INode>();
        children = FilterNodes(children);
        if (options.HandleLinksNatively && HasSubtreeFlag(scope))
            children = Enumerable.Concat<INode>(children, NodeStore.GetLinks(node));
        return children;
    }

    /// <summary>
    /// True only when every bit of Links is set in scope: Directories|Links gives true, Directories
    /// alone gives false.
    /// </summary>
    private bool HasSubtreeFlag(SearchScope scope) => (scope & SearchScope.Links) == SearchScope.Links;

    private void RequireParentNode(INode parentNode)
    {
        if (parentNode == null)
            throw new ArgumentNullException(nameof(parentNode));
    }

    /// <summary>
    /// Plain string equality, so unlike BelongsToVolume the volume name must match exactly in case.
    /// </summary>
    private bool IsRootPath(INodePath path) => path.VolumeName == DetachedName2;

    /// <summary>
    /// Local sizes come from ReadContentLength; foreign sizes come from the context's GetSize.
    /// </summary>
    private long GetContentLength(INode node)
    {
        if (BelongsToVolume(node))
            return ReadContentLength(node);
        return GetNodeContext(node).GetSize(node);
    }

    /// <summary>
    /// For mount points not handled in place, the length is that of the content stream obtained
    /// through OpenContent with default access options.
    /// </summary>
    private long ReadContentLength(INode node)
    {
        if (IsVirtualNode(node))
            return GetSize2(node);
        return OpenContent(node, AccessOptions.Default).GetContentStream().Length;
    }

    private void RequireNodeArgument(INode node)
    {
        if (node == null)
            throw new ArgumentNullException(nameof(node));
    }

    private void RequireNodePaths(IEnumerable<INodePath> nodePaths)
    {
        if (nodePaths == null)
            throw new ArgumentNullException(nameof(nodePaths));
    }

    /// <summary>
    /// Local nodes go to ReadContent; foreign nodes ask their Provider's GetNodeEntry with the same
    /// access options.
    /// </summary>
    private NodeInfo OpenContent(INode node, AccessOptions contentParameters)
    {
        if (BelongsToVolume(node))
            return ReadContent(node, contentParameters);
        return node.Provider.GetNodeEntry(node, contentParameters);
    }

    /// <summary>
    /// In-place nodes use GetProperty with the options. Other mount points are read as a stream
    /// built from their TargetNode's full path, and on that branch the options are not used.
    /// </summary>
    private NodeInfo ReadContent(INode node, AccessOptions contentParameters)
    {
        if (IsVirtualNode(node))
            return GetProperty(node, contentParameters);
        return NodeInfo.FromStream(PathUtil.ToStream((node as IParentNode).TargetNode.FullPath));
    }

    /// <summary>
    /// Both arguments are required; a null options object throws just as a null node does.
    /// </summary>
    private void ValidateContentArguments(INode node, AccessOptions contentParameters)
    {
        if (node == null)
            throw new ArgumentNullException(nameof(node));
        if (contentParameters == null)
            throw new ArgumentNullException(nameof(contentParameters));
    }

    private IGroupNode GetRootNode() => GetRootPath();

    /// <summary>
    /// Walks the tree from the root with FlushNode, which registers every mount point it reaches
    /// with NodeStore.
    /// </summary>
    private void ResetAllNodes() => GetRoot().Search(FlushNode);

    /// <summary>
    /// Compares the provider's DetachedName2 with the literal marker "!!DETACHED!!",
    /// case-sensitively.
    /// </summary>
    private bool IsDetached(INode node) => node.Provider.DetachedName2 == "!!DETACHED!!";

    private static void ValidateCopyArguments(INode sourceNode, INode targetPath)
    {
        if (sourceNode == null)
            throw new ArgumentNullException(nameof(sourceNode));
        if (targetPath == null)
            throw new ArgumentNullException(nameof(targetPath));
    }

    /// <summary>
    /// Validates only. Both nodes must be given, the new parent must be a directory owned by this
    /// instance, and the moved node must not be the root. The null checks come before the calls
    /// that dereference the nodes.
    /// </summary>
    private void MoveNode3(INode nodeToMove, INode newParentNode)
    {
        if (nodeToMove == null)
            throw new ArgumentNullException(nameof(nodeToMove));
        if (newParentNode == null)
            throw new ArgumentNullException(nameof(newParentNode));
        if (!newParentNode.IsDirectory)
            throw new ArgumentException(NotDirectoryMessage, nameof(newParentNode));

        RequireOwnedNode(newParentNode);
        AssertNotRootNode(nodeToMove);
    }

    private void RequireNodeValue(INode node)
    {
        if (node == null)
            throw new ArgumentNullException(nameof(node));
    }

    /// <summary>
    /// Foreign nodes are looked up through their Provider's FindChild. For a local node, the full
    /// path is captured before the lookup; in-place nodes resolve the named child through GetChild,
    /// while other mount points keep the node itself. A result that differs from node raises
    /// NotifyNodesChanged, and NodeStore.Update then receives the old path together with the
    /// result.
    /// </summary>
    private INode GetOrAddChild(INode node, string name)
    {
        if (!BelongsToVolume(node))
            return node.Provider.FindChild(node, name);

        INodePath path = node.FullPath;
        INode child = node;
        if (IsVirtualNode(node))
            child = GetChild(node, name);
        if (node != child)
            NotifyNodesChanged(new INode[] { child });

        NodeStore.Update(node, path, child);
        return child;
    }

    /// <summary>
    /// Only mount points can be non-virtual, and only while options.HandleLinksNatively is false;
    /// every ordinary node counts as in place.
    /// </summary>
    private bool IsVirtualNode(INode node)
    {
        if (!node.IsMountPoint)
            return true;
        return options.HandleLinksNatively;
    }

    /// <summary>
    /// Validates only, rejecting in order a null node, a null or empty name, and the root node.
    /// </summary>
    private void RenameNode(INode node, string newName)
    {
        if (node == null)
            throw new ArgumentNullException(nameof(node));
        if (string.IsNullOrEmpty(newName))
            throw new ArgumentException(nameof(newName));

        AssertNotRootNode(node);
    }

    private void AssertNotRootNode(INode node)
    {
        if (IsRootNode(node))
            throw new FileSystemException(RootOperationNotSupportedMessage);
    }

    /// <summary>
    /// Uses the node's Equals against GetRoot, so a node type with its own equality decides what
    /// counts as the root.
    /// </summary>
    private bool IsRootNode(INode node) => node.Equals(GetRoot());

    /// <summary>
    /// Local writes go through ApplyAttributes. Foreign writes go through the context's
    /// SetProperty, whose returned node is passed back.
    /// </summary>
    private INode SetAttributes(INode node, NodeAttributes attributes)
    {
        if (BelongsToVolume(node))
            return ApplyAttributes(node, attributes);
        return GetNodeContext(node).SetProperty(node, attributes);
    }

    /// <summary>
    /// Mount points not handled natively are returned as given without the attributes being
    /// applied; in-place nodes go to ApplyNameKey.
    /// </summary>
    private INode ApplyAttributes(INode node, NodeAttributes attributes)
    {
        if (!IsVirtualNode(node))
            return node;
        return ApplyNameKey(node, attributes);
    }

    private void RequireNodeReference(INode node)
    {
        if (node == null)
            throw new ArgumentNullException(nameof(node));
    }

    /// <summary>
    /// Same routing for time stamps: ApplyDateTimeInfo for local nodes, the context's SetAttribute
    /// otherwise.
    /// </summary>
    private INode SetDateTimeInfo(INode node, FileTimes times)
    {
        if (BelongsToVolume(node))
            return ApplyDateTimeInfo(node, times);
        return GetNodeContext(node).SetAttribute(node, times);
    }

    /// <summary>
    /// As with attributes, non-native mount points are returned as given, and only in-place nodes
    /// reach ApplyPropertyKey.
    /// </summary>
    private INode ApplyDateTimeInfo(INode node, FileTimes times)
    {
        if (!IsVirtualNode(node))
            return node;
        return ApplyPropertyKey(node, times);
    }

    private void RequireTimeInfo(INode node, FileTimes newTimeInfo)
    {
        if (node == null)
            throw new ArgumentNullException(nameof(node));
        if (newTimeInfo == null)
            throw new ArgumentNullException(nameof(newTimeInfo));
    }

    /// <summary>
    /// Foreign nodes receive the content through their Provider's SetNodeEntry. Local nodes go
    /// through ApplyContent, which returns non-native mount points unchanged.
    /// </summary>
    private INode SetContent(INode node, NodeInfo content)
    {
        if (BelongsToVolume(node))
            return ApplyContent(node, content);
        return node.Provider.SetNodeEntry(node, content);
    }

    private INode ApplyContent(INode node, NodeInfo content)
    {
        if (!IsVirtualNode(node))
            return node;
        return SetProperty(node, content);
    }

    private void RequireNewContent(INode node, NodeInfo newContent)
    {
        if (node == null)
            throw new ArgumentNullException(nameof(node));
        if (newContent == null)
            throw new ArgumentNullException(nameof(newContent));
    }

    /// <summary>
    /// A found node always passes. A missing node throws MissingNodeException when no
    /// FspOperationContext is current, or when the current one asks for it; otherwise the null goes
    /// back to the caller.
    /// </summary>
    private static void ThrowIfMissingNode(string path, INode node)
    {
        if (node != null)
            return;

        if (FspOperationContext.Current == null || FspOperationContext.Current.ThrowIfMissingNode)
            throw new MissingNodeException(path);
    }

    /// <summary>
    /// != on interface-typed values compares references, not Equals, so two distinct objects that
    /// are equal by Equals still count as different.
    /// </summary>
    private static bool AreDifferentNodes(INode first, INode second) => first != second;

    /// <summary>
    /// Rebuilds the map from scope to the operation for each kind of node. Each call replaces the
    /// previous dictionary, and scopes other than these three get no entry.
    /// </summary>
    private void InitializePrimaryHandlers()
    {
        renameOperators = new Dictionary<SearchScope, Func<INode, INode, INode>>();
        renameOperators[SearchScope.Directories] = MoveDirectory;
        renameOperators[SearchScope.Files] = MoveFile;
        renameOperators[SearchScope.Links] = MoveLink;
    }

    /// <summary>
    /// Second map, keyed by the same three scopes, pointing at the Merge methods.
    /// </summary>
    private void InitializeSecondaryHandlers()
    {
        mergeOperators = new Dictionary<SearchScope, Func<INode, INode, INode>>();
        mergeOperators[SearchScope.Directories] = MergeDirectory;
        mergeOperators[SearchScope.Files] = MergeFile;
        mergeOperators[SearchScope.Links] = MergeLink;
    }

    /// <summary>
    /// Maps each scope to a factory that takes a name, a parent group and an attribute store. Links
    /// uses CreateTextNode, which CreateChildNode also calls directly.
    /// </summary>
    private void InitializeNodeFactories()
    {
        nodeFactories = new Dictionary<SearchScope, Func<string, IGroupNode, NodeAttributeStore, INode>>();
        nodeFactories[SearchScope.Directories] = CreateElementNode;
        nodeFactories[SearchScope.Files] = CreateAttributeNode;
        nodeFactories[SearchScope.Links] = CreateTextNode;
    }

    /// <summary>
    /// Directories join through JoinPaths, Links go through OverwriteNode, which registers a link,
    /// and Files go through CopyDirectoryNode.
    /// </summary>
    private void InitializeMergeHandlers()
    {
        conflictMergers = new Dictionary<SearchScope, Func<INode, INode, INode>>();
        conflictMergers[SearchScope.Directories] = MergeDirectoryNodes;
        conflictMergers[SearchScope.Links] = OverwriteNode;
        conflictMergers[SearchScope.Files] = CopyDirectoryNode;
    }

    /// <summary>
    /// A mount-point parent is resolved to its target first, and a foreign target is returned with
    /// no further checks. Otherwise the target must be a directory and the child must not be an
    /// orphan. The parent as given, not the resolved target, is then created if missing and
    /// returned.
    /// </summary>
    private INode AppendChild(INode parentNode, INode childNode)
    {
        if (parentNode == null)
            throw new ArgumentNullException(nameof(parentNode));
        if (childNode == null)
            throw new ArgumentNullException(nameof(childNode));

        INode resolved = ResolveNode(parentNode);
        if (!BelongsToVolume(resolved))
            return resolved;
        if (!resolved.IsDirectory)
            throw new ArgumentException(NotDirectoryMessage, parentNode.FullPath.PathString);
        // A node from another volume that does not exist cannot be adopted here.
        if (IsOrphan(childNode))
            throw new ArgumentException(AdoptDetachedNodeMessage, nameof(childNode));

        parentNode = EnsureCreated(parentNode);
        return parentNode;
    }

    /// <summary>
    /// Non-mount-points return themselves; mount points are asked for their target through
    /// IParentNode.ResolveTarget.
    /// </summary>
    private INode ResolveNode(INode node)
    {
        if (!node.IsMountPoint)
            return node;
        return (node as IParentNode).ResolveTarget();
    }

    /// <summary>
    /// Local nodes are returned as they are. A foreign node is represented by a new node under
    /// parent, named after its file name with the volume separator trimmed, and carrying the
    /// foreign node in its attribute store under the ExtendedPropertyLinkMessage key.
    /// </summary>
    private INode CreateChildNode(INode node, IGroupNode parent)
    {
        if (BelongsToVolume(node))
            return node;

        string name = PathUtil.TrimVolumeSeparator(node.FileName);
        NodeAttributeStore properties = new NodeAttributeStore();
        properties.Set(ExtendedPropertyLinkMessage, node);
        return CreateTextNode(name, parent, properties);
    }

    /// <summary>
    /// Only foreign nodes that do not exist count as orphans. Local nodes never do.
    /// </summary>
    private bool IsOrphan(INode node)
    {
        if (!BelongsToVolume(node))
            return !node.Exists();
        return false;
    }

    /// <summary>
    /// The node is created under its parent only when it does not exist. Existing nodes are
    /// returned untouched.
    /// </summary>
    private INode EnsureCreated(INode node)
    {
        if (!node.Exists())
            Create(node.Parent, node);
        return node;
    }

    /// <summary>
    /// Used for the new parent in MoveNode3; foreign nodes are rejected with
    /// UnsupportedNodeMessage.
    /// </summary>
    private void RequireOwnedNode(INode node)
    {
        if (!BelongsToVolume(node))
            throw new ArgumentException(UnsupportedNodeMessage, nameof(node));
    }

    /// <summary>
    /// Ownership test used by most helpers here: a node is local when its DisplayName equals
    /// DetachedName2 ignoring case, so with a DetachedName2 of "data" both "Data" and "DATA" match.
    /// </summary>
    private bool BelongsToVolume(INode node) => node.DisplayName.Equals(DetachedName2, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only local nodes are checked; a foreign node passes even if its path is taken.
    /// </summary>
    private void EnsureNameNotTaken(INode node)
    {
        if (!BelongsToVolume(node))
            return;
        if (HasPath(node.FullPath))
            throw new ArgumentException(NodeExistsMessage, node.FullPath.PathString);
    }

    /// <summary>
    /// Foreign subtrees are removed by their context. Locally, each child from GetChildren with the
    /// Default2 scope is removed first. The result is the parent for in-place nodes and the node
    /// itself for other mount points, and for a mount point that result is then unregistered from
    /// NodeStore.
    /// </summary>
    private INode DisposeSubtree(INode node)
    {
        if (!BelongsToVolume(node))
            return GetNodeContext(node).RemoveNode(node);

        foreach (INode child in GetChildren<INode>(node, SearchScope.Default2))
            RemoveNode(child);

        INode result = node;
        if (IsVirtualNode(result))
            result = GetParent(node);
        if (node.IsMountPoint)
            NodeStore.Unregister(result);
        return result;
    }

    /// <summary>
    /// Calls Create under the parent only when HasNode is false, returning Create's result in that
    /// case and the original node otherwise.
    /// </summary>
    private INode GetOrCreateNode(INode node)
    {
        INode result = node;
        if (!HasNode(node))
            result = Create(node.Parent, node);
        return result;
    }

    /// <summary>
    /// The source's Provider is read before AddChild. The source is removed from it only after
    /// AddChild returns, so a failing add leaves the source in place.
    /// </summary>
    private INode ReplaceNode(INode source, INode target)
    {
        IDocument provider = source.Provider;
        INode result = AddChild(source, target);
        provider.RemoveNode(source);
        return result;
    }

    /// <summary>
    /// Foreign reads go through the context as IGenericAccessor with T. Local values are cast from
    /// ReadNodeValue, so a stored value of another type throws InvalidCastException.
    /// </summary>
    private T GetPropertyValueAs<T>(INode obj, string key)
    {
        if (!BelongsToVolume(obj))
            return ((IGenericAccessor)GetNodeContext(obj)).GetValue<T>(obj, key);
        return (T)ReadNodeValue(obj, key);
    }

    /// <summary>
    /// An empty key is also rejected with ArgumentNullException, not ArgumentException.
    /// </summary>
    private void ValidateKey(INode obj, string key)
    {
        if (obj == null)
            throw new ArgumentNullException(nameof(obj));
        if (string.IsNullOrEmpty(key))
            throw new ArgumentNullException(nameof(key));
    }

    /// <summary>
    /// For a local node, this passes value to ReadNodeValueOrDefault and returns the result. For a
    /// foreign node, it writes value through the context's SetValue and returns NoValue.
    /// </summary>
    private object GetPropertyValue(INode obj, string key, object value)
    {
        if (BelongsToVolume(obj))
            return ReadNodeValueOrDefault(obj, key, value);

        ((IGenericAccessor)GetNodeContext(obj)).SetValue<object>(obj, key, value);
        return NoValue;
    }

    private void ValidatePropertyKey(INode obj, string key, object value)
    {
        if (obj == null)
            throw new ArgumentNullException(nameof(obj));
        if (string.IsNullOrEmpty(key))
            throw new ArgumentNullException(nameof(key));
    }

    /// <summary>
    /// With IsCreated true, a new element is always made and IsCreated stays true. With IsCreated
    /// false, an existing group named name under request.Node is reused and IsCreated stays false.
    /// If none is found, or the node found is not an IGroupNode, one is created and IsCreated
    /// becomes true.
    /// </summary>
    private AccessRequest ResolveOrCreateEntry(AccessRequest request, string name)
    {
        bool created = request.IsCreated;
        IGroupNode node;
        if (request.IsCreated)
            node = CreateElementNode(name, request.Node, new NodeAttributeStore());
        else
            node = FindExistingNode(name, request.Node) as IGroupNode;

        if (node != null)
            return new AccessRequest { Node = node, IsCreated = created };

        node = CreateElementNode(name, request.Node, new NodeAttributeStore());
        created = true;
        return new AccessRequest { Node = node, IsCreated = created };
    }

    /// <summary>
    /// Callback for ResetAllNodes. It returns true for every node and registers only mount points.
    /// </summary>
    private bool FlushNode(INode node)
    {
        if (node.IsMountPoint)
            NodeStore.Register(node);
        return true;
    }

    /// <summary>
    /// Both sides are cast with as, so a non-group node reaches JoinPaths as null.
    /// </summary>
    private INode MergeDirectoryNodes(INode source, INode target) => JoinPaths(source as IGroupNode, target as IGroupNode);

    /// <summary>
    /// Without native link handling, the target itself is registered; with it, the link that
    /// CreateLink builds from source and target is registered instead. In both cases the registered
    /// node is returned.
    /// </summary>
    private INode OverwriteNode(INode source, INode target)
    {
        IParentNode link = target as IParentNode;
        if (options.HandleLinksNatively)
            link = CreateLink(source as IGroupNode, target as IParentNode) as IParentNode;
        NodeStore.Register(link);
        return link;
    }

    /// <summary>
    /// Casts source to a group and target to FileHandle with as before calling CreateNode.
    /// </summary>
    private INode CopyDirectoryNode(INode source, INode target) => CreateNode(source as IGroupNode, target as FileHandle);

    /// <summary>
    /// Carries a group node and whether it was just created; the parameterless constructor starts
    /// with no node and IsCreated true.
    /// </summary>
    private class AccessRequest
    {
        private IGroupNode node;
        private bool isCreated;

        public AccessRequest(IGroupNode node, bool isCreated)
        {
            Node = node;
            IsCreated = isCreated;
        }

        public AccessRequest()
        {
            Node = null;
            IsCreated = true;
        }

        public IGroupNode Node
        {
            get => node;
            set => node = value;
        }

        public bool IsCreated
        {
            get => isCreated;
            set => isCreated = value;
        }
    }

    /// <summary>
    /// Builds EntryCache objects and runs callbacks under the source's lifetime, each run preceded
    /// by a disposal check.
    /// </summary>
    private static class ContinuationFactory
    {
        private const string UnknownErrorMessage = "Unknown error";

        /// <summary>
        /// Forwards all twelve arguments unchanged to the EntryCache constructor, including a null
        /// needCriticalContext, which the constructor replaces.
        /// </summary>
        public static EntryCache<TPreview, TSurrogate, TComplete, TResult> Create<TPreview, TSurrogate, TComplete, TResult>(
            TResult initialValue,
            Action initAction,
            CompletableItem<TPreview> previewArgs,
            Func<TPreview, ValueChangedEventArgs<TSurrogate>> surrogateProvider,
            Func<ValueChangedEventArgs<TSurrogate>, TResult> resultFromSurrogateProvider,
            Func<TResult, ValueChangedEventArgs<TComplete>> completeProvider,
            Func<ValueChangedEventArgs<TComplete>, TResult> resultFromCompleteProvider,
            Action<CompletableItem<TPreview>> previewEventInvoker,
            Action<ValueChangedEventArgs<TSurrogate>> surrogateEventInvoker,
            Action<ValueChangedEventArgs<TComplete>> completeEventInvoker,
            Func<TResult, TResult> resultProvider,
            Func<bool> needCriticalContext = null)
        {
            return new EntryCache<TPreview, TSurrogate, TComplete, TResult>(initialValue, initAction, previewArgs, surrogateProvider, resultFromSurrogateProvider, completeProvider, resultFromCompleteProvider, previewEventInvoker, surrogateEventInvoker, completeEventInvoker, resultProvider, needCriticalContext);
        }

        /// <summary>
        /// The action runs inside runner.ExecuteAction, which is handed to the lifetime queue's
        /// Execute with false. An exception from the action is kept in the runner and, once Execute
        /// returns, rethrown as a FileSystemException with "Unknown error" and the original as
        /// inner exception. Otherwise the captured result is returned, and nothing is queued if the
        /// source is already disposed.
        /// </summary>
        public static T RunOnDedicatedThread<T>(EventSourceBase source, Func<T> action)
        {
            ThreadRunner<T> runner = new ThreadRunner<T>();
            runner.Action = action;
            ThrowIfDisposed(source);

            DeferredActionQueue queue = source.lifetime;
            runner.Result = default(T);
            runner.Error = null;
            queue.Execute(runner.ExecuteAction, false);

            if (runner.Error != null)
                throw new FileSystemException(UnknownErrorMessage, runner.Error);
            return runner.Result;
        }

        /// <summary>
        /// Runs the action synchronously inside a scope from lifetime.BeginScope; the using block
        /// disposes the scope even if the action throws.
        /// </summary>
        public static T RunWithScope<T>(EventSourceBase source, Func<T> action)
        {
            ThrowIfDisposed(source);
            using (IDisposable scope = source.lifetime.BeginScope())
            {
                return action();
            }
        }

        /// <summary>
        /// Checks the isDisposed field and, once it is set, throws ObjectDisposedException naming
        /// the source's runtime type.
        /// </summary>
        public static void ThrowIfDisposed(EventSourceBase source)
        {
            if (source.isDisposed)
                throw new ObjectDisposedException(source.GetType().FullName);
        }

        /// <summary>
        /// Holds the action, its result and any exception, so they can be read back after the queue
        /// has run ExecuteAction.
        /// </summary>
        private sealed class ThreadRunner<T>
        {
            public T Result;
            public Func<T> Action;
            public Exception Error;

            /// <summary>
            /// Catches every exception so none escapes into the queue; the caller reads Error
            /// afterwards.
            /// </summary>
            internal void ExecuteAction()
            {
                try
                {
                    Result = Action();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }
        }
    }

    public partial class EntryCache<TPreview, TSurrogate, TComplete, TResult>
    {
        /// <summary>
        /// The fields hold the constructor's arguments under the names of their properties rather
        /// than the parameter names; for example, completeProvider is kept in entryLoader.
        /// </summary>
        private Func<bool> needCriticalContext;
        private TResult initialValue;
        private Action initAction;
        private CompletableItem<TPreview> previewArgs;
        private Func<TPreview, ValueChangedEventArgs<TSurrogate>> surrogateProvider;
        private Func<ValueChangedEventArgs<TSurrogate>, TResult> resultFromSurrogate;
        private Func<TResult, ValueChangedEventArgs<TComplete>> entryLoader;
        private Func<ValueChangedEventArgs<TComplete>, TResult> entryStorer;
        private Action<CompletableItem<TPreview>> releaseAction;
        private Action<ValueChangedEventArgs<TSurrogate>> entryWriter;
        private Action<ValueChangedEventArgs<TComplete>> entryEvictor;
        private Func<TResult, TResult> entryTransform;

        /// <summary>
        /// Copies every argument into its property. A null needCriticalContext is replaced by a
        /// delegate to PredicateHolder.Instance.NeverReady, so NeedCriticalContext is never null
        /// after construction.
        /// </summary>
        public EntryCache(
            TResult initialValue,
            Action initAction,
            CompletableItem<TPreview> previewArgs,
            Func<TPreview, ValueChangedEventArgs<TSurrogate>> surrogateProvider,
            Func<ValueChangedEventArgs<TSurrogate>, TResult> resultFromSurrogateProvider,
            Func<TResult, ValueChangedEventArgs<TComplete>> completeProvider,
            Func<ValueChangedEventArgs<TComplete>, TResult> resultFromCompleteProvider,
            Action<CompletableItem<TPreview>> previewEventInvoker,
            Action<ValueChangedEventArgs<TSurrogate>> surrogateEventInvoker,
            Action<ValueChangedEventArgs<TComplete>> completeEventInvoker,
            Func<TResult, TResult> resultProvider,
            Func<bool> needCriticalContext = null)
        {
            InitialValue = initialValue;
            InitAction = initAction;
            PreviewArgs = previewArgs;
            SurrogateProvider = surrogateProvider;
            ResultFromSurrogate = resultFromSurrogateProvider;
            EntryLoader = completeProvider;
            EntryStorer = resultFromCompleteProvider;
            ReleaseAction = previewEventInvoker;
            EntryWriter = surrogateEventInvoker;
            EntryEvictor = completeEventInvoker;
            EntryTransform = resultProvider;
            NeedCriticalContext = needCriticalContext ?? new Func<bool>(PredicateHolder.Instance.NeverReady);
        }

        public Func<bool> NeedCriticalContext
        {
            get => this.needCriticalContext;
            private set => this.needCriticalContext = value;
        }

        public TResult InitialValue
        {
            get => this.initialValue;
            private set => this.initialValue = value;
        }

        /// <summary>
        /// Unlike the other properties shown here, InitAction has a public setter, so it can be
        /// replaced after construction.
        /// </summary>
        public Action InitAction
        {
            get => this.initAction;
            set => this.initAction = value;
        }

        public CompletableItem<TPreview> PreviewArgs
        {
            get => this.previewArgs;
            private set => this.previewArgs = value;
        }

        public Func<TPreview, ValueChangedEventArgs<TSurrogate>> SurrogateProvider
        {
            get => this.surrogateProvider;
            private set => this.surrogateProvider = value;
        }

        public Func<ValueChangedEventArgs<TSurrogate>, TResult> ResultFromSurrogate
        {
            get => this.resultFromSurrogate;
            private set => this.resultFromSurrogate = value;
        }
    }
}
