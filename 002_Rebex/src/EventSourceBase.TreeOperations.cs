/*
 * Exposes the document tree's navigation and editing operations (root lookup, path lookup, child
 * search, adding, moving, property, time and info updates, node creation, keyed values) as virtual
 * members. Most operations fill a fresh per-call state object, hand it to
 * ContinuationFactory.Create together with lazily cached selector delegates and three On*
 * callbacks, and return what Execute(this) yields. The path-based overloads first turn each
 * INodePath into a node through ResolveNode and then call the node-based overload, so they share
 * its behaviour. The three creation methods instead pass a state method to
 * ContinuationFactory.RunOnDedicatedThread.
 */
using System;

internal abstract partial class EventSourceBase : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver, IDocumentVisitor, IScriptContext, IEquatable<EventSourceBase>
{
    #region Node access

    /// <summary>
    /// Builds a ResultState whose Result starts as null and runs a continuation over it; the
    /// continuation's result is returned as the root group node.
    /// </summary>
    public virtual IGroupNode GetRoot()
    {
        var state = new ResultState();
        state.Store = this;
        state.Result = null;

        // Each CachedDelegates field is assigned by the ?? expression on first use and reused on
        // later calls, so the delegate objects are created once rather than per request.
        return ContinuationFactory.Create<object, IGroupNode, IGroupNode, IGroupNode>(
            state.Result,
            CachedDelegates.ResetAction ?? (CachedDelegates.ResetAction = CachedDelegates.Instance.ResetAll),
            new CompletableItem<object>(NoValue),
            state.BoxResult,
            CachedDelegates.OwnerFromBoxA ?? (CachedDelegates.OwnerFromBoxA = CachedDelegates.Instance.OwnerOfBoxA),
            CachedDelegates.BoxOwnerB ?? (CachedDelegates.BoxOwnerB = CachedDelegates.Instance.BoxOwnerA),
            CachedDelegates.OwnerFromBoxB ?? (CachedDelegates.OwnerFromBoxB = CachedDelegates.Instance.OwnerOfBoxB),
            OnRootRequested,
            OnRootResolving,
            OnRootResolved,
            state.ResultOf,
            null).Execute(this);
    }

    /// <summary>
    /// Produces the path of the given node by running a continuation over an IdState that holds the
    /// store and the node.
    /// </summary>
    public virtual INodePath GetPath(INode node)
    {
        var state = new IdState();
        state.Store = this;
        state.Node = node;

        // The first argument is null, and state.Touch plus the node wrapped in a CompletableItem
        // drive the continuation; the result type INodePath is what the caller receives.
        return ContinuationFactory.Create<INode, Tuple<INode, INodePath>, Tuple<INode, INodePath>, INodePath>(
            null,
            state.Touch,
            new CompletableItem<INode>(state.Node),
            state.BoxNodeId,
            CachedDelegates.IdFromPairA ?? (CachedDelegates.IdFromPairA = CachedDelegates.Instance.IdOfPairA),
            state.BoxNodeNewId,
            CachedDelegates.IdFromPairB ?? (CachedDelegates.IdFromPairB = CachedDelegates.Instance.IdOfPairB),
            OnNodePathRequested,
            OnNodePathUpdated,
            OnNodePathRenamed,
            state.IdOf,
            null).Execute(this);
    }

    /// <summary>
    /// Looks up a child of parent by name; the name and parent travel together as a
    /// Tuple&lt;string, INode&gt; through the continuation.
    /// </summary>
    public virtual INode FindChild(INode parent, string name)
    {
        var state = new NameState();
        state.Store = this;
        state.Node = parent;
        state.Name = name;

        // This is the only Create call in the file whose final argument is a state delegate
        // (state.HasName) rather than null.
        return ContinuationFactory.Create<Tuple<string, INode>, Tuple<string, INode>, Tuple<INode, INode>, INode>(
            state.Node,
            state.Rename,
            new CompletableItem<Tuple<string, INode>>(Tuple.Create(state.Name, state.Node)),
            CachedDelegates.WrapNamedNode ?? (CachedDelegates.WrapNamedNode = CachedDelegates.Instance.BoxNamedNode),
            CachedDelegates.NamedNodeFromBox ?? (CachedDelegates.NamedNodeFromBox = CachedDelegates.Instance.NamedNodeOfBox),
            state.BoxNodeName,
            CachedDelegates.NodeFromPairF ?? (CachedDelegates.NodeFromPairF = CachedDelegates.Instance.NodeOfPairF),
            OnChildLookupRequested,
            OnChildLookupStarted,
            OnChildLookupCompleted,
            state.NodeByName,
            state.HasName).Execute(this);
    }

    /// <summary>
    /// Resolves the parent path first, so whatever ResolveNode does with an unknown or null path
    /// happens before any child lookup begins.
    /// </summary>
    public virtual INode FindChildByPath(INodePath parentPath, string name)
    {
        INode parent = ResolveNode(parentPath);
        return this.FindChild(parent, name);
    }

    #endregion

    #region Adding and moving

    /// <summary>
    /// Adds child under parent by running a continuation over a JoinState holding both nodes; the
    /// node from the continuation is returned.
    /// </summary>
    public virtual INode AddChild(INode parent, INode child)
    {
        var state = new JoinState();
        state.Source = parent;
        state.Target = child;
        state.Store = this;
        state.Parent = null;
        // Child mirrors Target and Parent and Found start as null, so the state begins with no
        // connection recorded.
        state.Child = state.Target;
        state.Found = null;
        Action connect = state.Connect;

        // The initial value passed in is the child itself, and the CompletableItem carries the
        // (parent, child) pair.
        return ContinuationFactory.Create<Tuple<INode, INode>, Tuple<INode, INode>, Tuple<INode, INode>, INode>(
            state.Child,
            connect,
            new CompletableItem<Tuple<INode, INode>>(Tuple.Create(state.Source, state.Child)),
            state.BoxSourceChild,
            CachedDelegates.NodeFromPairC ?? (CachedDelegates.NodeFromPairC = CachedDelegates.Instance.NodeOfPairC),
            state.BoxPairTarget,
            CachedDelegates.NodeFromPairD ?? (CachedDelegates.NodeFromPairD = CachedDelegates.Instance.NodeOfPairD),
            OnNodePairRenamed,
            OnNodePairReplaced,
            OnNodePairSwapped,
            state.FindChild,
            null).Execute(this);
    }

    /// <summary>
    /// Parent path is resolved, then the node-based AddChild does the work.
    /// </summary>
    public virtual INode AddChildByPath(INodePath parentPath, INode child)
    {
        INode parent = ResolveNode(parentPath);
        return AddChild(parent, child);
    }

    /// <summary>
    /// Resolves the child path rather than the parent, then calls the node-based AddChild.
    /// </summary>
    public virtual INode AddChildPath(INode parent, INodePath childPath)
    {
        INode child = ResolveNode(childPath);
        return AddChild(parent, child);
    }

    /// <summary>
    /// Runs a move continuation over a MoveState carrying both nodes; the intermediate type is a
    /// triple that adds an INodePath in front of the pair.
    /// </summary>
    public virtual INode MoveNode(INode nodeToMove, INode newParent)
    {
        var state = new MoveState();
        state.Store = this;
        state.Parent = nodeToMove;
        state.Child = newParent;
        // The path slot starts as INodePath.Empty instead of null before the continuation fills
        // it.
        state.Id = INodePath.Empty;
        Action link = state.Link;

        return ContinuationFactory.Create<Tuple<INode, INode>, Tuple<INodePath, INode, INode>, Tuple<INode, INode>, INode>(
            null,
            link,
            new CompletableItem<Tuple<INode, INode>>(Tuple.Create(state.Parent, state.Child)),
            state.BoxLinkId,
            CachedDelegates.NodeFromTripleA ?? (CachedDelegates.NodeFromTripleA = CachedDelegates.Instance.NodeOfTripleA),
            state.BoxLinkParent,
            CachedDelegates.NodeFromPairE ?? (CachedDelegates.NodeFromPairE = CachedDelegates.Instance.NodeOfPairE),
            OnNodePairLinked,
            OnPathNodePairMoved,
            OnNodePairMoved,
            state.FindLink,
            null).Execute(this);
    }

    /// <summary>
    /// Both paths are checked for null up front, so an ArgumentNullException is raised before
    /// either path is resolved.
    /// </summary>
    public virtual INode MoveNodePath(INodePath nodeToMove, INodePath newParentNodePath)
    {
        if (nodeToMove == null)
            throw new ArgumentNullException(nameof(nodeToMove));
        if (newParentNodePath == null)
            throw new ArgumentNullException(nameof(newParentNodePath));

        // Resolution order is node first, then new parent; a failure on the first leaves the
        // second unresolved.
        INode node = ResolveNode(nodeToMove);
        INode newParent = ResolveNode(newParentNodePath);
        return MoveNode(node, newParent);
    }

    /// <summary>
    /// Only the path argument is checked here; newParent goes to MoveNode unchecked.
    /// </summary>
    public virtual INode MoveNodeFromPath(INodePath nodeToMove, INode newParent)
    {
        if (nodeToMove == null)
            throw new ArgumentNullException(nameof(nodeToMove));

        INode node = ResolveNode(nodeToMove);
        return MoveNode(node, newParent);
    }

    /// <summary>
    /// Only the new parent path is checked and resolved; nodeToMove is forwarded as given.
    /// </summary>
    public virtual INode MoveNodeToPath(INode nodeToMove, INodePath newParentNodePath)
    {
        if (newParentNodePath == null)
            throw new ArgumentNullException(nameof(newParentNodePath));

        INode newParent = ResolveNode(newParentNodePath);
        return MoveNode(nodeToMove, newParent);
    }

    #endregion

    #region Node properties

    /// <summary>
    /// Applies NodeAttributes to a node through a continuation over an AttachState, returning the
    /// node produced by that continuation.
    /// </summary>
    public virtual INode SetProperty(INode node, NodeAttributes attributes)
    {
        var state = new AttachState();
        state.Store = this;
        state.Node = node;
        state.Value = attributes;
        // Other aliases Node; it is both the initial value and the first item of the (node,
        // attributes) pair.
        state.Other = state.Node;

        return ContinuationFactory.Create<Tuple<INode, NodeAttributes>, Tuple<INode, NodeAttributes>, INode, INode>(
            state.Other,
            state.Disconnect,
            new CompletableItem<Tuple<INode, NodeAttributes>>(Tuple.Create(state.Other, state.Value)),
            state.BoxOther,
            CachedDelegates.NodeFromKeyPair ?? (CachedDelegates.NodeFromKeyPair = CachedDelegates.Instance.NodeOfKeyPair),
            CachedDelegates.WrapNodeE ?? (CachedDelegates.WrapNodeE = CachedDelegates.Instance.BoxNodeE),
            CachedDelegates.UnwrapNodeE ?? (CachedDelegates.UnwrapNodeE = CachedDelegates.Instance.UnboxNodeE),
            OnNodeKeyChanged,
            OnNodeKeyUpdated,
            OnNodeUnlocked,
            state.ValueAt,
            null).Execute(this);
    }

    /// <summary>
    /// Resolves the path and forwards to SetProperty.
    /// </summary>
    public virtual INode SetPropertyByPath(INodePath path, NodeAttributes attributes)
    {
        INode node = ResolveNode(path);
        return SetProperty(node, attributes);
    }

    /// <summary>
    /// Same shape as SetProperty, but carries FileTimes in an AssignState and pairs them with the
    /// node.
    /// </summary>
    public virtual INode SetAttribute(INode node, FileTimes times)
    {
        var state = new AssignState();
        state.Store = this;
        state.Node = node;
        state.Profile = times;
        state.Other = state.Node;

        return ContinuationFactory.Create<Tuple<INode, FileTimes>, Tuple<INode, FileTimes>, INode, INode>(
            state.Other,
            state.Attach,
            new CompletableItem<Tuple<INode, FileTimes>>(Tuple.Create(state.Other, state.Profile)),
            state.BoxOtherProfile,
            CachedDelegates.NodeFromValuePair ?? (CachedDelegates.NodeFromValuePair = CachedDelegates.Instance.NodeOfValuePair),
            CachedDelegates.WrapNodeF ?? (CachedDelegates.WrapNodeF = CachedDelegates.Instance.BoxNodeF),
            CachedDelegates.UnwrapNodeF ?? (CachedDelegates.UnwrapNodeF = CachedDelegates.Instance.UnboxNodeF),
            OnNodeModeChanged,
            OnNodeModeUpdated,
            OnNodeFlagged,
            state.ProfileAt,
            null).Execute(this);
    }

    public virtual INode SetAttributeByPath(INodePath path, FileTimes times)
    {
        INode node = ResolveNode(path);
        return SetAttribute(node, times);
    }

    /// <summary>
    /// Same shape again, carrying a NodeInfo in a DetachState under the name Label.
    /// </summary>
    public virtual INode SetNodeEntry(INode node, NodeInfo info)
    {
        var state = new DetachState();
        state.Store = this;
        state.Node = node;
        state.Label = info;
        state.Other = state.Node;

        return ContinuationFactory.Create<Tuple<INode, NodeInfo>, Tuple<INode, NodeInfo>, INode, INode>(
            state.Other,
            state.Assign,
            new CompletableItem<Tuple<INode, NodeInfo>>(Tuple.Create(state.Other, state.Label)),
            state.BoxOtherLabel,
            CachedDelegates.NodeFromLabelPair ?? (CachedDelegates.NodeFromLabelPair = CachedDelegates.Instance.NodeOfLabelPair),
            CachedDelegates.WrapNodeG ?? (CachedDelegates.WrapNodeG = CachedDelegates.Instance.BoxNodeG),
            CachedDelegates.UnwrapNodeG ?? (CachedDelegates.UnwrapNodeG = CachedDelegates.Instance.UnboxNodeG),
            OnNodeLinkChanged,
            OnNodeLinkUpdated,
            OnNodeLocked,
            state.LabelAt,
            null).Execute(this);
    }

    public virtual INode SetEntry(INodePath path, NodeInfo info)
    {
        INode node = ResolveNode(path);
        return SetNodeEntry(node, info);
    }

    #endregion

    #region Node creation

    /// <summary>
    /// Stores name, parent and attributes in a CreateElementState, then has ContinuationFactory run
    /// state.LookupByName on a dedicated thread and returns its IParentNode.
    /// </summary>
    public virtual IParentNode CreateTextNode(string name, IGroupNode parent, NodeAttributeStore attributes)
    {
        var state = new CreateElementState();
        state.Store = this;
        state.Name = name;
        state.Owner = parent;
        state.Flags = attributes;

        // Unlike the other operations, no continuation chain or On* callbacks are involved here.
        return ContinuationFactory.RunOnDedicatedThread<IParentNode>(this, state.LookupByName);
    }

    /// <summary>
    /// Same pattern for attribute creation, with the name stored as Label and a FileHandle returned
    /// from state.LookupByLabel.
    /// </summary>
    public virtual FileHandle CreateAttributeNode(string name, IGroupNode parent, NodeAttributeStore attributes)
    {
        var state = new CreateAttributeState();
        state.Store = this;
        state.Label = name;
        state.Owner = parent;
        state.Flags = attributes;

        return ContinuationFactory.RunOnDedicatedThread<FileHandle>(this, state.LookupByLabel);
    }

    /// <summary>
    /// Same pattern for element creation, running state.FindOwner and returning an IGroupNode.
    /// </summary>
    public virtual IGroupNode CreateElementNode(string name, IGroupNode parent, NodeAttributeStore attributes)
    {
        var state = new CreateNodeState();
        state.Store = this;
        state.Name = name;
        state.Owner = parent;
        state.Flags = attributes;

        return ContinuationFactory.RunOnDedicatedThread<IGroupNode>(this, state.FindOwner);
    }

    #endregion

    #region Values

    /// <summary>
    /// Reads the value stored under key for target through a continuation whose result type is
    /// object, then casts it to T.
    /// </summary>
    public virtual T GetValue<T>(object target, string key)
    {
        var state = new PropertyState<T>();
        state.Store = this;
        state.Key = key;
        // The as cast gives a null Node when target is not an INode, instead of throwing.
        state.Node = target as INode;
        T initial = default(T);

        // default(T) is passed as the initial value; the selectors come from
        // CachedValueDelegates<T>, so each closed T keeps its own cached delegates.
        return (T)ContinuationFactory.Create<Tuple<INode, string>, Tuple<INode, string, object>, Tuple<INode, string, object>, object>(
            initial,
            state.Set,
            new CompletableItem<Tuple<INode, string>>(Tuple.Create(state.Node, state.Key)),
            state.BoxKeyValue,
            CachedValueDelegates<T>.ValueSelectorA ?? (CachedValueDelegates<T>.ValueSelectorA = CachedValueDelegates<T>.Instance.ValueOfA),
            state.BoxKeyNewValue,
            CachedValueDelegates<T>.ValueSelectorB ?? (CachedValueDelegates<T>.ValueSelectorB = CachedValueDelegates<T>.Instance.ValueOfB),
            OnNodeNameChanged,
            OnNodeNameTagChanged,
            OnNodeNameTagUpdated,
            state.GetValue,
            null).Execute(this);
    }

    /// <summary>
    /// Writes value under key for target through a continuation over a PropertyValueState; any
    /// result of Execute is discarded.
    /// </summary>
    public virtual void SetValue<T>(object target, string key, T value)
    {
        var state = new PropertyValueState<T>();
        state.Owner = this;
        state.Key2 = key;
        state.Item = value;
        state.Key = target as INode;
        state.Value = state.Item;

        // Unlike every other Create call in this file, all four selector delegates here are state
        // methods, not cached ones, and the item is a (node, key, value) triple.
        ContinuationFactory.Create<Tuple<INode, string, object>, Tuple<INode, string, object>, Tuple<INode, string>, object>(
            state.Value,
            state.Save,
            new CompletableItem<Tuple<INode, string, object>>(Tuple.Create<INode, string, object>(state.Key, state.Key2, state.Value)),
            state.BoxValue,
            state.CaptureValue,
            state.CreateKey,
            state.GetValue,
            OnNodeNameTagAdded,
            OnNodeNameTagRemoved,
            OnNodeNameUpdated,
            state.Invoke2,
            null).Execute(this);
    }

    #endregion

    /// <summary>
    /// Disposes at most once: Dispose(true) releases resources and SuppressFinalize stops the
    /// finalizer from running afterwards.
    /// </summary>
    public void Dispose()
    {
        if (!this.isDisposed) {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            // The flag is set only after Dispose(true) returns, so if that call throws, a later
            // Dispose call will try again.
            this.isDisposed = true;
        }
    }
}
