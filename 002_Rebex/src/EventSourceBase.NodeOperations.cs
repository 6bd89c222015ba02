/*
 * Creates, removes, checks and queries nodes, taking either a node or a path. Path-taking methods
 * resolve the path through the node cache and pass paths outside the root to the provider that the
 * default factory finds; several just look up the node and call the matching node overload. The
 * rest fill a small state object with this store and their inputs. They then build a continuation
 * with ContinuationFactory.Create from a seed result, an action, the wrapped input, cached wrap
 * and unwrap delegates and three event callbacks, and run it with Execute(this). Each cached
 * delegate is stored the first time it is read as null and reused after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rebex.IO.FileSystem.Internal;

internal abstract partial class EventSourceBase :
    IDocumentEvents,
    IDocument,
    IGenericAccessor,
    INodeFactory,
    IDisposable,
    INodeResolver,
    IDocumentVisitor,
    IScriptContext,
    IEquatable<EventSourceBase>
{
    /// <summary>
    /// Create(INodePath) calls TryResolvePath on this field, while HasPath and SelectNode call it
    /// through the NodeStore property.
    /// </summary>
    private readonly NodeCache nodeStore;
    /// <summary>
    /// Stays null until the Document getter first fills it from GetRootOptions.
    /// </summary>
    private ChildCollection childCache;
    private bool rootInitialized;
    /// <summary>
    /// Finds the provider for a path that is not under this store's root; Create, HasPath and
    /// SelectNode hand such paths to that provider.
    /// </summary>
    private INodeQuery defaultNodeFactory;
    private EventHandler<ValueChangedEventArgs<Tuple<string, INode>>> childCreatedHandler;
    private EventHandler<CompletableItem<Tuple<INode, string>>> childRenamedHandler;
    private object tag;
    private string displayName;

    public ProcessingOptions Options { get; }

    public NodeCache NodeStore { get; }

    public ChildCollection Document
    {
        get
        {
            // GetRootOptions builds the collection on the first read and the same instance is
            // returned afterwards; if it returns null, the next read calls it again.
            return childCache ?? (childCache = GetRootOptions());
        }
    }

    public object Tag
    {
        get
        {
            return this.tag;
        }
        set
        {
            this.tag = value;
        }
    }

    public string DetachedName2
    {
        get
        {
            return this.displayName;
        }
        // Only this class can change the name; outside code can only read it.
        private set
        {
            this.displayName = value;
        }
    }

    //
    // creating nodes
    //
    public virtual INode Create(INode parentNode, INode childNode)
    {
        // The sync object holds the store, parent, child and the child's primary link target, so
        // its Synchronize, Resolve and HasNode members can be given to the continuation as
        // delegates.
        var sync = new NodeSync();
        sync.Store = this;
        sync.Key = parentNode;
        sync.Value = childNode;
        sync.Root = null;
        // The seed result is the primary link target of the child, not the child itself, while the
        // child is what gets wrapped as input.
        sync.Node = VfsNodeExtensions.GetPrimaryLinkTarget(sync.Value);
        Action synchronize = sync.Synchronize;

        // Arguments in order: seed result, action, wrapped child, two pairs of cached wrap/unwrap
        // delegates, the three OnCreate callbacks, a final delegate and a predicate; Execute(this)
        // runs the continuation against this store.
        return ContinuationFactory.Create<INode, INode, INode, INode>(
                sync.Node,
                synchronize,
                new CompletableItem<INode>(sync.Value),
                CachedDelegates.WrapNodeA ?? (CachedDelegates.WrapNodeA = CachedDelegates.Instance.BoxNodeA),
                CachedDelegates.UnwrapNodeA ?? (CachedDelegates.UnwrapNodeA = CachedDelegates.Instance.UnboxNodeA),
                CachedDelegates.WrapNodeB ?? (CachedDelegates.WrapNodeB = CachedDelegates.Instance.BoxNodeB),
                CachedDelegates.UnwrapNodeB ?? (CachedDelegates.UnwrapNodeB = CachedDelegates.Instance.UnboxNodeB),
                OnCreateStarted,
                OnCreateCompleted,
                OnCreateFailed,
                sync.Resolve,
                sync.HasNode)
            .Execute(this);
    }

    public virtual INode Create(INodePath parentPath, INode childNode)
    {
        var lookup = new NodeLookup();
        lookup.Store = this;
        lookup.Key = parentPath;
        // An empty path is rejected before the cache is consulted; the exception carries the
        // parameter name as its message.
        if (lookup.Key.IsEmpty) throw new ArgumentException("parentPath");

        // When the cache maps this path to another one, creation starts again with the mapped
        // path, so a chain of mappings is followed one call at a time.
        Tuple<bool, INodePath> resolvedPath = nodeStore.TryResolvePath(lookup.Key);
        if (resolvedPath.Item1)
        {
            return Create(resolvedPath.Item2, childNode);
        }

        // Any path that is not a root path goes, with the child, to the provider the default
        // factory finds for it, and nothing else here runs.
        if (!IsRootPath(lookup.Key))
        {
            return defaultNodeFactory.FindProviderForPath(lookup.Key).Create(lookup.Key, childNode);
        }

        // Creation is refused when the child's parent is not at the given path.
        if (IsPathOutsideNode(lookup.Key, childNode))
        {
            throw new Rebex.IO.FileSystem.FileSystemException("parentPath and childNode.Parent.Path does not match!");
        }

        // Result is cleared so that it holds only what ResolveOrCreate sets before it is passed on
        // to Create.
        lookup.Result = null;
        // ResolveOrCreate runs inside two nested operation contexts, the inner one made by
        // CreateWithoutThrow; both are disposed, inner first, before Create is called with the
        // result.
        using (var outerOperationContext = FspOperationContext.CreateScope())
        using (var innerOperationContext = FspOperationContext.CreateWithoutThrow())
        {
            ContinuationFactory.RunWithScope<INode>(this, lookup.ResolveOrCreate);
        }
        return Create(lookup.Result, childNode);
    }

    //
    // deleting nodes
    //
    public virtual INode RemoveNodePath(INodePath nodePath)
    {
        INode node = GetNodeByPath(nodePath);
        return RemoveNode(node);
    }

    public virtual INode RemoveNode(INode node)
    {
        // Detach becomes the continuation's action and IsActive its predicate; the node being
        // removed is both the seed result and the wrapped input.
        var validator = new NodeValidator();
        validator.Store = this;
        validator.Node = node;

        return ContinuationFactory.Create<INode, INode, INode, INode>(
                validator.Node,
                validator.Detach,
                new CompletableItem<INode>(validator.Node),
                CachedDelegates.WrapNodeC ?? (CachedDelegates.WrapNodeC = CachedDelegates.Instance.BoxNodeC),
                CachedDelegates.UnwrapNodeC ?? (CachedDelegates.UnwrapNodeC = CachedDelegates.Instance.UnboxNodeC),
                CachedDelegates.WrapNodeD ?? (CachedDelegates.WrapNodeD = CachedDelegates.Instance.BoxNodeD),
                CachedDelegates.UnwrapNodeD ?? (CachedDelegates.UnwrapNodeD = CachedDelegates.Instance.UnboxNodeD),
                OnNodeRemoved,
                OnNodeDeleted,
                OnNodeCreated,
                DisposeSubtree,
                validator.IsActive)
            .Execute(this);
    }

    public virtual bool HasNode(INode node)
    {
        var check = new NodeCheck();
        check.Store = this;
        check.Node = node;

        // Seeded with false and working on Tuple<INode, bool> pairs: BoxFalse and BoxFlag build
        // the pairs and the cached IsFlagged delegates read the flag back out; unlike Create and
        // RemoveNode, no predicate is passed.
        return ContinuationFactory.Create<INode, Tuple<INode, bool>, Tuple<INode, bool>, bool>(
                false,
                check.Release,
                new CompletableItem<INode>(check.Node),
                check.BoxFalse,
                CachedDelegates.IsFlaggedA ?? (CachedDelegates.IsFlaggedA = CachedDelegates.Instance.IsFlaggedC),
                check.BoxFlag,
                CachedDelegates.IsFlaggedB ?? (CachedDelegates.IsFlaggedB = CachedDelegates.Instance.IsFlaggedD),
                OnContainsStarted,
                OnContainsCompleted,
                OnContainsFailed,
                check.HasPending,
                null)
            .Execute(this);
    }

    public virtual bool HasPath(INodePath nodePath)
    {
        // Empty paths are refused before any resolution.
        if (nodePath.IsEmpty) throw new ArgumentException("nodePath");

        // Item2 is used whether or not the cache reported a mapping, so an unmapped path must come
        // back unchanged for the checks below to see it.
        INodePath resolvedPath = NodeStore.TryResolvePath(nodePath).Item2;
        if (!IsRootPath(resolvedPath))
        {
            return ((INodeResolver)defaultNodeFactory.FindProviderForPath(resolvedPath)).HasPath(resolvedPath);
        }

        // Only a path that matches the root itself is answered through HasNode on the root node;
        // any other is checked on the resolved path.
        if (!MatchesRootPath(resolvedPath))
        {
            return IsPathAccessible(resolvedPath);
        }
        // The root-path case is answered by HasNode on the root node returned by GetRoot.
        return HasNode((INode)GetRoot());
    }

    //
    // finding nodes, files and folders
    //
    public virtual IEnumerable<TItem> GetChildrenByPath<TItem>(INodePath path, SearchScope searchScope = SearchScope.Default2) where TItem : class, INode
    {
        INode parent = GetNodeByPath(path);
        return GetChildren<TItem>(parent, searchScope);
    }

    public virtual IEnumerable<TItem> GetChildren<TItem>(INode node, SearchScope searchScope = SearchScope.Default2) where TItem : class, INode
    {
        // The traversal carries the store, the node and the search scope, so Flush, the Box
        // helpers and ChildrenOf can reach them as delegates.
        var traversal = new TraversalState<TItem>();
        traversal.Store = this;
        traversal.Node = node;
        traversal.Context = searchScope;

        // Seeded with null and working on Tuple<INode, SearchScope, IEnumerable<INode>>; the
        // selector delegates live in ChildContinuationCache<TItem>, so each TItem has its own
        // cached pair.
        IEnumerable<INode> children = ContinuationFactory.Create<INode, Tuple<INode, SearchScope, IEnumerable<INode>>, Tuple<INode, SearchScope, IEnumerable<INode>>, IEnumerable<INode>>(
                null,
                traversal.Flush,
                new CompletableItem<INode>(traversal.Node),
                traversal.BoxWithNull,
                ChildContinuationCache<TItem>.ChildrenSelectorA ?? (ChildContinuationCache<TItem>.ChildrenSelectorA = ChildContinuationCache<TItem>.Instance.ChildrenOfA),
                traversal.BoxWithChildren,
                ChildContinuationCache<TItem>.ChildrenSelectorB ?? (ChildContinuationCache<TItem>.ChildrenSelectorB = ChildContinuationCache<TItem>.Instance.ChildrenOfB),
                OnNodeTouched,
                OnNodeChildrenChanged,
                OnNodeChildrenUpdated,
                traversal.ChildrenOf,
                null)
            .Execute(this);
        // A null result from the continuation becomes an empty list, so the casts below never get
        // null.
        if (children == null)
        {
            children = new List<INode>();
        }

        // Options.UseCache chooses which helper turns the INode sequence into TItem items:
        // CastNodes when caching is on, CastNodesToList when it is off.
        if (Options.UseCache)
        {
            return CastNodes<TItem>(children);
        }
        return CastNodesToList<TItem>(children);
    }

    public virtual INode SelectNode(INodePath nodePath)
    {
        var builder = new PathPairBuilder();
        builder.Key = nodePath;
        builder.Store = this;
        // An empty path throws ArgumentNullException here, whereas Create and HasPath throw
        // ArgumentException.
        if (builder.Key.IsEmpty) throw new ArgumentNullException("nodePath");

        // The provider check comes before cache resolution here, the reverse of Create(INodePath),
        // so a cache mapping is looked at only for root paths.
        if (!IsRootPath(builder.Key))
        {
            return ((INodeResolver)defaultNodeFactory.FindProviderForPath(builder.Key)).SelectNode(builder.Key);
        }

        Tuple<bool, INodePath> resolvedPath = NodeStore.TryResolvePath(builder.Key);
        // A mapped path starts selection again, and the mapped path goes through the root check
        // once more.
        if (resolvedPath.Item1)
        {
            return SelectNode(resolvedPath.Item2);
        }

        builder.Node = null;
        // NoOp is the action here; ResolveNode is the final delegate and the seed result is the
        // null node set just above.
        return ContinuationFactory.Create<INodePath, Tuple<INodePath, INode>, Tuple<INodePath, INode>, INode>(
                builder.Node,
                CachedDelegates.NoOpAction ?? (CachedDelegates.NoOpAction = CachedDelegates.Instance.NoOp),
                new CompletableItem<INodePath>(builder.Key),
                builder.BoxKeyWithNode,
                CachedDelegates.NodeFromPairA ?? (CachedDelegates.NodeFromPairA = CachedDelegates.Instance.NodeOfPairA),
                builder.BoxNodeWithKey,
                CachedDelegates.NodeFromPairB ?? (CachedDelegates.NodeFromPairB = CachedDelegates.Instance.NodeOfPairB),
                OnSelectStarted,
                OnSelectCompleted,
                OnSelectFailed,
                builder.ResolveNode,
                null)
            .Execute(this);
    }

    //
    // node size
    //
    public virtual long GetSize(INode node)
    {
        var sizeState = new SizeState();
        sizeState.Store = this;
        sizeState.Node = node;

        // Seeded with long.MinValue; SizeOf is the final delegate, and the cached LongFromPair
        // delegates read the size out of each Tuple<INode, long>.
        return ContinuationFactory.Create<INode, Tuple<INode, long>, Tuple<INode, long>, long>(
                long.MinValue,
                sizeState.Forget,
                new CompletableItem<INode>(sizeState.Node),
                sizeState.BoxMin,
                CachedDelegates.LongFromPairA ?? (CachedDelegates.LongFromPairA = CachedDelegates.Instance.LongOfPairA),
                sizeState.BoxSize,
                CachedDelegates.LongFromPairB ?? (CachedDelegates.LongFromPairB = CachedDelegates.Instance.LongOfPairB),
                OnNodeCleared,
                OnNodeSizeChanged,
                OnNodeSizeUpdated,
                sizeState.SizeOf,
                null)
            .Execute(this);
    }

    public virtual long GetSizeByPath(INodePath nodePath)
    {
        INode node = GetNodeByPath(nodePath);
        return GetSize(node);
    }

    public virtual NodeAttributes GetProperty(INode node)
    {
        var kindState = new KindState();
        kindState.Store = this;
        kindState.Node = node;
        // The attributes start as FileAttributes.Normal, and that value is the continuation's seed
        // result.
        kindState.Kind = new NodeAttributes(FileAttributes.Normal);

        return ContinuationFactory.Create<INode, Tuple<INode, NodeAttributes>, Tuple<INode, NodeAttributes>, NodeAttributes>(
                kindState.Kind,
                kindState.Discard,
                new CompletableItem<INode>(kindState.Node),
                kindState.BoxKind,
                CachedDelegates.KeyFromPairA ?? (CachedDelegates.KeyFromPairA = CachedDelegates.Instance.KeyOfPairA),
                kindState.BoxKindNew,
                CachedDelegates.KeyFromPairB ?? (CachedDelegates.KeyFromPairB = CachedDelegates.Instance.KeyOfPairB),
                OnNodeTrimmed,
                OnNodeKeyAdded,
                OnNodeKeyRemoved,
                kindState.KindOf,
                null)
            .Execute(this);
    }

    public virtual NodeAttributes GetPropertyByPath(INodePath nodePath)
    {
        INode node = GetNodeByPath(nodePath);
        return GetProperty(node);
    }

    public virtual FileTimes GetAttribute(INode node)
    {
        var profileState = new ProfileState();
        profileState.Store = this;
        profileState.Node = node;
        // The seed FileTimes is null, and the cached ValueFromPair delegates take the value from
        // each Tuple<INode, FileTimes>.
        profileState.Profile = null;

        return ContinuationFactory.Create<INode, Tuple<INode, FileTimes>, Tuple<INode, FileTimes>, FileTimes>(
                profileState.Profile,
                profileState.Drop,
                new CompletableItem<INode>(profileState.Node),
                profileState.BoxProfile,
                CachedDelegates.ValueFromPairA ?? (CachedDelegates.ValueFromPairA = CachedDelegates.Instance.ValueOfPairA),
                profileState.BoxProfileNew,
                CachedDelegates.ValueFromPairB ?? (CachedDelegates.ValueFromPairB = CachedDelegates.Instance.ValueOfPairB),
                OnNodeFlagCleared,
                OnNodeModeAdded,
                OnNodeModeRemoved,
                profileState.ProfileOf,
                null)
            .Execute(this);
    }

    public virtual FileTimes GetAttributeByPath(INodePath nodePath)
    {
        INode node = GetNodeByPath(nodePath);
        return GetAttribute(node);
    }

    public virtual IEnumerable<INode> SelectNodes(IEnumerable<INodePath> paths)
    {
        var enumerableState = new EnumerableState();
        enumerableState.Store = this;
        enumerableState.Keys = paths;
        enumerableState.Nodes = null;

        // The whole path sequence is wrapped as one input item, and the seed result is the null
        // node sequence set just above.
        return ContinuationFactory.Create<IEnumerable<INodePath>, Tuple<IEnumerable<INodePath>, IEnumerable<INode>>, Tuple<IEnumerable<INodePath>, IEnumerable<INode>>, IEnumerable<INode>>(
                enumerableState.Nodes,
                enumerableState.Invalidate,
                new CompletableItem<IEnumerable<INodePath>>(enumerableState.Keys),
                enumerableState.BoxKeysNodes,
                CachedDelegates.NodesFromEnumA ?? (CachedDelegates.NodesFromEnumA = CachedDelegates.Instance.NodesOfEnumA),
                enumerableState.BoxKeysNewNodes,
                CachedDelegates.NodesFromEnumB ?? (CachedDelegates.NodesFromEnumB = CachedDelegates.Instance.NodesOfEnumB),
                OnSelectManyStarted,
                OnSelectManyCompleted,
                OnSelectManyFailed,
                enumerableState.NodesOf,
                null)
            .Execute(this);
    }

    public virtual NodeInfo GetNodeEntry(INode node, AccessOptions options)
    {
        var tripleState = new TripleState();
        tripleState.Store = this;
        tripleState.Node = node;
        tripleState.Options = options;
        tripleState.Label = null;

        // Node and options are paired into one Tuple so that both travel as a single input; the
        // triple form adds a NodeInfo slot, seeded with the null Label.
        return ContinuationFactory.Create<Tuple<INode, AccessOptions>, Tuple<INode, AccessOptions, NodeInfo>, Tuple<INode, AccessOptions, NodeInfo>, NodeInfo>(
                tripleState.Label,
                tripleState.Apply,
                new CompletableItem<Tuple<INode, AccessOptions>>(Tuple.Create<INode, AccessOptions>(tripleState.Node, tripleState.Options)),
                tripleState.BoxWithLabel,
                CachedDelegates.LabelFromTripleA ?? (CachedDelegates.LabelFromTripleA = CachedDelegates.Instance.LabelOfTripleA),
                tripleState.BoxWithNewLabel,
                CachedDelegates.LabelFromTripleB ?? (CachedDelegates.LabelFromTripleB = CachedDelegates.Instance.LabelOfTripleB),
                OnNodeAttributeChanged,
                OnNodeAttributeLinkChanged,
                OnNodeAttributeLinkUpdated,
                tripleState.LabelOf,
                null)
            .Execute(this);
    }

    public virtual NodeInfo GetEntry(INodePath nodePath, AccessOptions options)
    {
        INode node = GetNodeByPath(nodePath);
        return GetNodeEntry(node, options);
    }
}
