using System;
using System.Collections.Generic;

internal abstract partial class ObservableSource : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource>
{
    /// <summary>
    /// Reads a node's file times as a tracked operation. The state object carries the input and the
    /// result; the before-args and after-args factories and the three raise handlers go to
    /// NodeOperation, which runs them around state.Apply.
    /// </summary>
    public virtual FileTimes Resolve(VfsNode node)
    {
        var state = new ResolveState();
        state.Owner = this;
        state.Node = node;
        state.Result = null;
        // The initial result passed here is null because state.Result has just been cleared. No
        // ShouldRun predicate is given (last argument null), unlike Child.
        return NodeOperation.Create<VfsNode, Tuple<VfsNode, FileTimes>, Tuple<VfsNode, FileTimes>, FileTimes>(
            state.Result,
            state.Validate,
            new ActivatableHolder<VfsNode>(state.Node),
            state.CreateBeforeArgs,
            FuncCache.Instance.TimeOfFirstTuple,
            state.CreateAfterArgs,
            FuncCache.Instance.TimeOfSecondTuple,
            OnNodeDetached,
            OnTimesChanged,
            OnTimeInfoChanged,
            state.Apply,
            null).Execute(this);
    }

    /// <summary>
    /// The path is resolved before the tracked operation starts, so resolution happens outside the
    /// change notices raised by Resolve(VfsNode).
    /// </summary>
    public virtual FileTimes Resolve(NodePath path)
    {
        VfsNode node = ResolveWithContext(path);
        return Resolve(node);
    }

    /// <summary>
    /// The path sequence is stored and passed on as given. Nothing here enumerates or copies it.
    /// </summary>
    public virtual IEnumerable<VfsNode> GetChildren(IEnumerable<NodePath> paths)
    {
        var state = new PathListState();
        state.Owner = this;
        state.Paths = paths;
        state.Result = null;
        return NodeOperation.Create<IEnumerable<NodePath>, Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>, Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>, IEnumerable<VfsNode>>(
            state.Result,
            state.Validate,
            new ActivatableHolder<IEnumerable<NodePath>>(state.Paths),
            state.CreateBeforeArgs,
            FuncCache.Instance.EnumerableOfFirstTuple,
            state.CreateAfterArgs,
            FuncCache.Instance.EnumerableOfSecondTuple,
            RaiseChildrenChanged,
            RaiseLinksAdded,
            RaiseLinksRemoved,
            state.Apply,
            null).Execute(this);
    }

    public virtual FileContent Lookup(VfsNode node, AccessOptions options)
    {
        var state = new LookupState();
        state.Owner = this;
        state.Node = node;
        state.Options = options;
        state.Result = null;
        // Node and options are packed into one tuple because the holder takes a single input. The
        // before and after args are triples that also carry the FileContent.
        return NodeOperation.Create<Tuple<VfsNode, AccessOptions>, Tuple<VfsNode, AccessOptions, FileContent>, Tuple<VfsNode, AccessOptions, FileContent>, FileContent>(
            state.Result,
            state.Validate,
            new ActivatableHolder<Tuple<VfsNode, AccessOptions>>(Tuple.Create(state.Node, state.Options)),
            state.CreateBeforeArgs,
            FuncCache.Instance.FieldOfFirstTriple,
            state.CreateAfterArgs,
            FuncCache.Instance.FieldOfSecondTriple,
            RaiseHandleChanged,
            RaiseHandleTripleChanged,
            RaiseHandleTripleSet,
            state.Apply,
            null).Execute(this);
    }

    public virtual FileContent Lookup(NodePath path, AccessOptions options)
    {
        VfsNode node = ResolveWithContext(path);
        return Lookup(node, options);
    }

    /// <summary>
    /// Root takes no input, so DefaultSentinel fills the holder slot. FuncCache.DoNothingAlt stands
    /// in for the validator.
    /// </summary>
    public virtual Attachment Root()
    {
        var state = new RootState();
        state.Owner = this;
        state.Result = null;
        return NodeOperation.Create<object, Attachment, Attachment, Attachment>(
            state.Result,
            FuncCache.Instance.DoNothingAlt,
            new ActivatableHolder<object>(DefaultSentinel),
            state.CreateBeforeArgs,
            FuncCache.Instance.UnwrapTarget,
            FuncCache.Instance.WrapTarget,
            FuncCache.Instance.UnwrapTargetAlt,
            RaiseStateChanged,
            RaiseItemAdded,
            RaiseItemRemoved,
            state.Apply,
            null).Execute(this);
    }

    /// <summary>
    /// Joins two nodes as a tracked operation. The result starts as the second node, not null. If
    /// Apply leaves it unchanged, the second node is what the caller gets back.
    /// </summary>
    public virtual VfsNode Join(VfsNode first, VfsNode second)
    {
        var state = new JoinState();
        state.First = first;
        state.Second = second;
        state.Owner = this;
        state.PendingNode = null;
        state.Result = state.Second;
        state.Replaced = null;
        // The input pair is built from state.Result rather than state.Second. These are the same
        // node only because Result was just set to Second, so keep both assignments in that order.
        return NodeOperation.Create<Tuple<VfsNode, VfsNode>, Tuple<VfsNode, VfsNode>, Tuple<VfsNode, VfsNode>, VfsNode>(
            state.Result,
            state.Validate,
            new ActivatableHolder<Tuple<VfsNode, VfsNode>>(Tuple.Create(state.First, state.Result)),
            state.CreateBeforeArgs,
            FuncCache.Instance.NodeSecondOfPair,
            state.CreateAfterArgs,
            FuncCache.Instance.NodeFirstOfPair,
            RaisePairRemoved,
            RaisePairReplaced,
            RaisePairSwapped,
            state.Apply,
            null).Execute(this);
    }

    public virtual VfsNode Join(NodePath firstPath, VfsNode second)
    {
        VfsNode first = ResolveWithContext(firstPath);
        return Join(first, second);
    }

    public virtual VfsNode Join(VfsNode first, NodePath secondPath)
    {
        VfsNode second = ResolveWithContext(secondPath);
        return Join(first, second);
    }

    /// <summary>
    /// Unlike the path overloads, this one does no null check of its own. Null handling is left to
    /// state.Validate.
    /// </summary>
    public virtual VfsNode Move(VfsNode nodeToMove, VfsNode newParentNode)
    {
        var state = new MoveState();
        state.Owner = this;
        state.Node = nodeToMove;
        state.NewParent = newParentNode;
        // The original path starts as NodePath.Empty. The before-args are a triple (NodePath,
        // VfsNode, VfsNode), while the after-args are only the node pair.
        state.OriginalPath = NodePath.Empty;
        return NodeOperation.Create<Tuple<VfsNode, VfsNode>, Tuple<NodePath, VfsNode, VfsNode>, Tuple<VfsNode, VfsNode>, VfsNode>(
            null,
            state.Validate,
            new ActivatableHolder<Tuple<VfsNode, VfsNode>>(Tuple.Create(state.Node, state.NewParent)),
            state.CreateBeforeArgs,
            FuncCache.Instance.NodeSecondOfTriple,
            state.CreateAfterArgs,
            FuncCache.Instance.NodeFirstOfPairAlt,
            RaisePairUpdated,
            RaiseTripleAdded,
            RaisePairAdded,
            state.Apply,
            null).Execute(this);
    }

    public virtual VfsNode Move(NodePath nodeToMove, NodePath newParentNodePath)
    {
        // The nulls are checked before anything is resolved, so a null path throws
        // ArgumentNullException with the parameter name. It never reaches ResolveWithContext.
        if (nodeToMove == (NodePath)null)
            throw new ArgumentNullException("nodeToMove");
        if (newParentNodePath == (NodePath)null)
            throw new ArgumentNullException("newParentNodePath");
        // The node is resolved before the new parent. Both resolutions finish before the tracked
        // move raises any notice.
        VfsNode node = ResolveWithContext(nodeToMove);
        VfsNode newParent = ResolveWithContext(newParentNodePath);
        return Move(node, newParent);
    }

    public virtual VfsNode Move(NodePath nodeToMove, VfsNode newParentNode)
    {
        if (nodeToMove == (NodePath)null)
            throw new ArgumentNullException("nodeToMove");
        VfsNode node = ResolveWithContext(nodeToMove);
        return Move(node, newParentNode);
    }

    public virtual VfsNode Move(VfsNode nodeToMove, NodePath newParentNodePath)
    {
        if (newParentNodePath == (NodePath)null)
            throw new ArgumentNullException("newParentNodePath");
        VfsNode newParent = ResolveWithContext(newParentNodePath);
        return Move(nodeToMove, newParent);
    }

    public virtual NodePath ToNode(VfsNode node)
    {
        var state = new ToNodeState();
        state.Owner = this;
        state.Node = node;
        // The initial result is null; the path is produced by state.Apply.
        return NodeOperation.Create<VfsNode, Tuple<VfsNode, NodePath>, Tuple<VfsNode, NodePath>, NodePath>(
            null,
            state.Validate,
            new ActivatableHolder<VfsNode>(state.Node),
            state.CreateBeforeArgs,
            FuncCache.Instance.KindOfFirstPair,
            state.CreateAfterArgs,
            FuncCache.Instance.KindOfSecondPair,
            RaiseTermUpdated,
            RaiseLabelledTermAdded,
            RaiseLabelledTermRemoved,
            state.Apply,
            null).Execute(this);
    }

    /// <summary>
    /// Child is the only operation here that passes a ShouldRun predicate. It also seeds the result
    /// with the parent node rather than null.
    /// </summary>
    public virtual VfsNode Child(VfsNode parent, string name)
    {
        var state = new ChildLookupState();
        state.Owner = this;
        state.Parent = parent;
        state.Name = name;
        // The input tuple is ordered (name, parent). The before-args reuse the input shape through
        // WrapNamedTuple, but the after-args are a node pair, so the two sides differ in type.
        return NodeOperation.Create<Tuple<string, VfsNode>, Tuple<string, VfsNode>, Tuple<VfsNode, VfsNode>, VfsNode>(
            state.Parent,
            state.Validate,
            new ActivatableHolder<Tuple<string, VfsNode>>(Tuple.Create(state.Name, state.Parent)),
            FuncCache.Instance.WrapNamedTuple,
            FuncCache.Instance.NodeOfNamedTuple,
            state.CreateAfterArgs,
            FuncCache.Instance.NodeFirstOfPairTwo,
            RaiseNamedTermChanged,
            RaiseNamedTermSet,
            RaisePairChanged,
            state.Apply,
            state.ShouldRun).Execute(this);
    }

    public virtual VfsNode Child(NodePath parentPath, string name)
    {
        VfsNode parent = ResolveWithContext(parentPath);
        return this.Child(parent, name);
    }

    /// <summary>
    /// Target is set to the node before Create is called. It serves both as the initial result and
    /// as the first element of the input tuple.
    /// </summary>
    public virtual VfsNode Insert(VfsNode node, NodeAttributes attributes)
    {
        var state = new InsertState();
        state.Owner = this;
        state.Node = node;
        state.Attributes = attributes;
        state.Target = state.Node;
        // Only the before-args get a state-specific factory. The after side wraps and unwraps the
        // resulting node with cached functions.
        return NodeOperation.Create<Tuple<VfsNode, NodeAttributes>, Tuple<VfsNode, NodeAttributes>, VfsNode, VfsNode>(
            state.Target,
            state.Validate,
            new ActivatableHolder<Tuple<VfsNode, NodeAttributes>>(Tuple.Create(state.Target, state.Attributes)),
            state.CreateBeforeArgs,
            FuncCache.Instance.NodeFirstOfSizePair,
            FuncCache.Instance.WrapNodeOtherValue,
            FuncCache.Instance.UnwrapNodeOtherValue,
            RaiseEntryChanged,
            RaiseEntrySet,
            RaiseEntryCleared,
            state.Apply,
            null).Execute(this);
    }

    public virtual VfsNode Insert(NodePath path, NodeAttributes attributes)
    {
        VfsNode node = ResolveWithContext(path);
        return Insert(node, attributes);
    }

    /// <summary>
    /// This follows the same pattern as Insert: Target starts as the given node and is both the
    /// initial result and the first element of the input.
    /// </summary>
    public virtual VfsNode Attach(VfsNode node, FileTimes times)
    {
        var state = new AttachTimesState();
        state.Owner = this;
        state.Node = node;
        state.Times = times;
        state.Target = state.Node;
        return NodeOperation.Create<Tuple<VfsNode, FileTimes>, Tuple<VfsNode, FileTimes>, VfsNode, VfsNode>(
            state.Target,
            state.Validate,
            new ActivatableHolder<Tuple<VfsNode, FileTimes>>(Tuple.Create(state.Target, state.Times)),
            state.CreateBeforeArgs,
            FuncCache.Instance.NodeFirstOfTimePair,
            FuncCache.Instance.WrapNodeThird,
            FuncCache.Instance.UnwrapNodeThird,
            RaisePathChanged,
            RaisePathSet,
            RaisePathCleared,
            state.Apply,
            null).Execute(this);
    }

    /// <summary>
    /// As with the other path overloads, a path that fails to resolve fails here, before any change
    /// notice is raised.
    /// </summary>
    public virtual VfsNode Attach(NodePath path, FileTimes times)
    {
        VfsNode node = ResolveWithContext(path);
        return Attach(node, times);
    }
}
