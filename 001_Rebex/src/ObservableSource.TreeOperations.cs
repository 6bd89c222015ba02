/*
 * Every public member here runs a tree operation through one shared path. A node-taking method
 * fills a small capture object with this tree and its arguments. It then passes
 * NodeOperation.Create twelve arguments in fixed positions: a starting result, a callback, the
 * input wrapped in an ActivatableHolder, a builder and selector for a before-shape, a builder and
 * selector for an after-shape, three Raise or On handlers, the compute callback and an optional
 * predicate. It runs the result with Execute(this). Each overload taking a single NodePath
 * resolves it with ResolveWithContext and calls the matching node overload, so the work lives in
 * one place.
 */
using System;
using System.Collections.Generic;

internal abstract partial class ObservableSource : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource>
{
    public virtual FileTimes Resolve(VfsNode node)
    {
        // Because SetIndex, CreateIndexPair, CreatePairWithIndexValue and ReadIndex are all bound
        // to this one instance, every delegate below reads and writes the same Tree, Node and
        // Index.
        var state = new IndexCapture();
        state.Tree = this;
        state.Node = node;
        state.Index = null;
        // The initial result passed here is null because state.Index has just been cleared. No
        // ShouldRun predicate is given (last argument null), unlike Child.
        return NodeOperation.Create<VfsNode, Tuple<VfsNode, FileTimes>, Tuple<VfsNode, FileTimes>, FileTimes>(
            state.Index,
            state.SetIndex,
            new ActivatableHolder<VfsNode>(state.Node),
            state.CreateIndexPair,
            FuncCache.Instance.TimeOfFirstTuple,
            state.CreatePairWithIndexValue,
            FuncCache.Instance.TimeOfSecondTuple,
            OnNodeDetached,
            OnTimesChanged,
            OnTimeInfoChanged,
            state.ReadIndex,
            null).Execute(this);
    }

    /// <summary>
    /// The node that ResolveWithContext returns is passed to the node overload unchanged, so both
    /// overloads end in the same NodeOperation call.
    /// </summary>
    public virtual FileTimes Resolve(NodePath path)
    {
        VfsNode node = ResolveWithContext(path);
        return Resolve(node);
    }

    /// <summary>
    /// This method has no single-node overload. The path sequence itself is the held input, and
    /// state.EnumerateChildren produces the node sequence returned to the caller.
    /// </summary>
    public virtual IEnumerable<VfsNode> GetChildren(IEnumerable<NodePath> paths)
    {
        var state = new EnumerableCapture();
        state.Tree = this;
        state.Files = paths;
        // Clearing Nodes makes the first argument, the starting result, null.
        state.Nodes = null;
        // The before-shape and after-shape are the same type here: a pair of the path sequence and
        // the node sequence.
        return NodeOperation.Create<IEnumerable<NodePath>, Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>, Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>, IEnumerable<VfsNode>>(
            state.Nodes,
            state.ApplyEnumerables,
            new ActivatableHolder<IEnumerable<NodePath>>(state.Files),
            state.CreateEnumerablePair,
            FuncCache.Instance.EnumerableOfFirstTuple,
            state.CreateEnumerablePairWithNodes,
            FuncCache.Instance.EnumerableOfSecondTuple,
            RaiseChildrenChanged,
            RaiseLinksAdded,
            RaiseLinksRemoved,
            state.EnumerateChildren,
            null).Execute(this);
    }

    /// <summary>
    /// The node and the options travel as one Tuple input. Both argument shapes are triples that
    /// add the FileContent, and Info is cleared so the starting result is null.
    /// </summary>
    public virtual FileContent Lookup(VfsNode node, AccessOptions options)
    {
        var state = new HandleCapture();
        state.Tree = this;
        state.Node = node;
        state.Handle = options;
        state.Info = null;
        return NodeOperation.Create<Tuple<VfsNode, AccessOptions>, Tuple<VfsNode, AccessOptions, FileContent>, Tuple<VfsNode, AccessOptions, FileContent>, FileContent>(
            state.Info,
            state.ApplyHandle,
            new ActivatableHolder<Tuple<VfsNode, AccessOptions>>(Tuple.Create(state.Node, state.Handle)),
            state.CreateHandleTriple,
            FuncCache.Instance.FieldOfFirstTriple,
            state.CreateHandleTripleWithInfo,
            FuncCache.Instance.FieldOfSecondTriple,
            RaiseHandleChanged,
            RaiseHandleTripleChanged,
            RaiseHandleTripleSet,
            state.ResolveHandle,
            null).Execute(this);
    }

    /// <summary>
    /// Only the node is resolved from the path; the options go through to the node overload as
    /// given.
    /// </summary>
    public virtual FileContent Lookup(NodePath path, AccessOptions options)
    {
        VfsNode node = ResolveWithContext(path);
        return Lookup(node, options);
    }

    /// <summary>
    /// There is no caller input, so the holder carries DefaultSentinel.
    /// FuncCache.Instance.DoNothingAlt takes the callback position that the other methods fill with
    /// a capture method.
    /// </summary>
    public virtual Attachment Root()
    {
        var state = new ResultCapture();
        state.Tree = this;
        state.Result = null;
        // Every type argument after the input is Attachment, so the FuncCache wrap and unwrap
        // helpers only move values between identical shapes, and state.ComputeResult yields the
        // Attachment.
        return NodeOperation.Create<object, Attachment, Attachment, Attachment>(
            state.Result,
            FuncCache.Instance.DoNothingAlt,
            new ActivatableHolder<object>(DefaultSentinel),
            state.CreateResultWrapper,
            FuncCache.Instance.UnwrapTarget,
            FuncCache.Instance.WrapTarget,
            FuncCache.Instance.UnwrapTargetAlt,
            RaiseStateChanged,
            RaiseItemAdded,
            RaiseItemRemoved,
            state.ComputeResult,
            null).Execute(this);
    }

    /// <summary>
    /// Link and Found are cleared before the call, so whatever they hold afterwards comes from the
    /// delegates run during Execute.
    /// </summary>
    public virtual VfsNode Join(VfsNode first, VfsNode second)
    {
        var state = new TargetResolver();
        state.Source = first;
        state.Target = second;
        state.Tree = this;
        state.Link = null;
        // Parent is set from Target here, so the starting result and the second element of the
        // input pair are both the caller's second node.
        state.Parent = state.Target;
        state.Found = null;
        // The input pair is built from state.Parent rather than state.Target. These are the same
        // node only because Result was just set to Second, so keep both assignments in that order.
        return NodeOperation.Create<Tuple<VfsNode, VfsNode>, Tuple<VfsNode, VfsNode>, Tuple<VfsNode, VfsNode>, VfsNode>(
            state.Parent,
            state.ValidateTarget,
            new ActivatableHolder<Tuple<VfsNode, VfsNode>>(Tuple.Create(state.Source, state.Parent)),
            state.CreateLinkPair,
            FuncCache.Instance.NodeSecondOfPair,
            state.CreateReversedLinkPair,
            FuncCache.Instance.NodeFirstOfPair,
            RaisePairRemoved,
            RaisePairReplaced,
            RaisePairSwapped,
            state.FindLinkTarget,
            null).Execute(this);
    }

    /// <summary>
    /// Only the first argument comes from a path. The argument order is kept, so Join(pathToA, b)
    /// and Join(a, b) reach the same call.
    /// </summary>
    public virtual VfsNode Join(NodePath firstPath, VfsNode second)
    {
        VfsNode first = ResolveWithContext(firstPath);
        return Join(first, second);
    }

    /// <summary>
    /// The mirror of the overload above: the second argument is resolved and the first is passed as
    /// given.
    /// </summary>
    public virtual VfsNode Join(VfsNode first, NodePath secondPath)
    {
        VfsNode second = ResolveWithContext(secondPath);
        return Join(first, second);
    }

    /// <summary>
    /// The starting result is a literal null rather than a capture field. The held input is the
    /// pair (node to move, new parent) in that order.
    /// </summary>
    public virtual VfsNode Move(VfsNode nodeToMove, VfsNode newParentNode)
    {
        var state = new LinkResolver();
        state.Tree = this;
        state.Source = nodeToMove;
        state.Target = newParentNode;
        // The original path starts as NodePath.Root. The before-args are a triple (NodePath,
        // VfsNode, VfsNode), while the after-args are only the node pair.
        state.Link = NodePath.Root;
        return NodeOperation.Create<Tuple<VfsNode, VfsNode>, Tuple<NodePath, VfsNode, VfsNode>, Tuple<VfsNode, VfsNode>, VfsNode>(
            null,
            state.LinkNodes,
            new ActivatableHolder<Tuple<VfsNode, VfsNode>>(Tuple.Create(state.Source, state.Target)),
            state.CreateLinkTriple,
            FuncCache.Instance.NodeSecondOfTriple,
            state.CreateNodePair,
            FuncCache.Instance.NodeFirstOfPairAlt,
            RaisePairUpdated,
            RaiseTripleAdded,
            RaisePairAdded,
            state.ComputeLink,
            null).Execute(this);
    }

    /// <summary>
    /// Both paths are checked before either is resolved. A null second path therefore throws
    /// ArgumentNullException("newParentNodePath") without resolving the first one.
    /// </summary>
    public virtual VfsNode Move(NodePath nodeToMove, NodePath newParentNodePath)
    {
        if (nodeToMove == (NodePath)null)
            throw new ArgumentNullException("nodeToMove");
        if (newParentNodePath == (NodePath)null)
            throw new ArgumentNullException("newParentNodePath");
        // Resolution runs in argument order: the node to move, then the new parent.
        VfsNode node = ResolveWithContext(nodeToMove);
        VfsNode newParent = ResolveWithContext(newParentNodePath);
        return Move(node, newParent);
    }

    /// <summary>
    /// Only the path argument is checked here; newParentNode is handed to the node overload as
    /// given.
    /// </summary>
    public virtual VfsNode Move(NodePath nodeToMove, VfsNode newParentNode)
    {
        if (nodeToMove == (NodePath)null)
            throw new ArgumentNullException("nodeToMove");
        VfsNode node = ResolveWithContext(nodeToMove);
        return Move(node, newParentNode);
    }

    /// <summary>
    /// Only the path argument is checked here; nodeToMove is handed to the node overload as given.
    /// </summary>
    public virtual VfsNode Move(VfsNode nodeToMove, NodePath newParentNodePath)
    {
        if (newParentNodePath == (NodePath)null)
            throw new ArgumentNullException("newParentNodePath");
        VfsNode newParent = ResolveWithContext(newParentNodePath);
        return Move(nodeToMove, newParent);
    }

    /// <summary>
    /// Maps a node to a NodePath. The node is the only input, the starting result is null, and
    /// state.ComputeFlag produces the returned path.
    /// </summary>
    public virtual NodePath ToNode(VfsNode node)
    {
        var state = new FlagCapture();
        state.Tree = this;
        state.Node = node;
        // The initial result is null; the path is produced by state.ComputeFlag.
        return NodeOperation.Create<VfsNode, Tuple<VfsNode, NodePath>, Tuple<VfsNode, NodePath>, NodePath>(
            null,
            state.ApplyFlag,
            new ActivatableHolder<VfsNode>(state.Node),
            state.CreateFlagPair,
            FuncCache.Instance.KindOfFirstPair,
            state.CreateFlagPairWithName,
            FuncCache.Instance.KindOfSecondPair,
            RaiseTermUpdated,
            RaiseLabelledTermAdded,
            RaiseLabelledTermRemoved,
            state.ComputeFlag,
            null).Execute(this);
    }

    /// <summary>
    /// The input tuple puts the name before the parent, but the after-shape is a node pair built by
    /// state.CreateNamePair. The starting result is the parent node itself, not null.
    /// </summary>
    public virtual VfsNode Child(VfsNode parent, string name)
    {
        var state = new NameCapture();
        state.Tree = this;
        state.Node = parent;
        state.Name = name;
        // state.HasName fills the final predicate position, which every other method in this class
        // leaves null.
        return NodeOperation.Create<Tuple<string, VfsNode>, Tuple<string, VfsNode>, Tuple<VfsNode, VfsNode>, VfsNode>(
            state.Node,
            state.ApplyName,
            new ActivatableHolder<Tuple<string, VfsNode>>(Tuple.Create(state.Name, state.Node)),
            FuncCache.Instance.WrapNamedTuple,
            FuncCache.Instance.NodeOfNamedTuple,
            state.CreateNamePair,
            FuncCache.Instance.NodeFirstOfPairTwo,
            RaiseNamedTermChanged,
            RaiseNamedTermSet,
            RaisePairChanged,
            state.ComputeName,
            state.HasName).Execute(this);
    }

    /// <summary>
    /// The name passes through untouched; only the parent is resolved from the path.
    /// </summary>
    public virtual VfsNode Child(NodePath parentPath, string name)
    {
        VfsNode parent = ResolveWithContext(parentPath);
        return this.Child(parent, name);
    }

    /// <summary>
    /// The after-shape type is VfsNode itself, so FuncCache.Instance.WrapNodeOtherValue and
    /// UnwrapNodeOtherValue replace the state-built pair used elsewhere.
    /// </summary>
    public virtual VfsNode Insert(VfsNode node, NodeAttributes attributes)
    {
        var state = new MarkCapture();
        state.Tree = this;
        state.Node = node;
        state.Extent = attributes;
        // Parent copies the node reference, so the starting result and the first tuple element are
        // both the caller's node.
        state.Parent = state.Node;
        return NodeOperation.Create<Tuple<VfsNode, NodeAttributes>, Tuple<VfsNode, NodeAttributes>, VfsNode, VfsNode>(
            state.Parent,
            state.ApplyMark,
            new ActivatableHolder<Tuple<VfsNode, NodeAttributes>>(Tuple.Create(state.Parent, state.Extent)),
            state.CreateMarkPair,
            FuncCache.Instance.NodeFirstOfSizePair,
            FuncCache.Instance.WrapNodeOtherValue,
            FuncCache.Instance.UnwrapNodeOtherValue,
            RaiseEntryChanged,
            RaiseEntrySet,
            RaiseEntryCleared,
            state.ComputeMark,
            null).Execute(this);
    }

    /// <summary>
    /// The attributes pass through unchanged to the node overload.
    /// </summary>
    public virtual VfsNode Insert(NodePath path, NodeAttributes attributes)
    {
        VfsNode node = ResolveWithContext(path);
        return Insert(node, attributes);
    }

    /// <summary>
    /// Same shape as Insert: a (node, FileTimes) input, a plain VfsNode after-shape handled by
    /// FuncCache wrap and unwrap, and state.ComputePath producing the result.
    /// </summary>
    public virtual VfsNode Attach(VfsNode node, FileTimes times)
    {
        var state = new PathCapture();
        state.Tree = this;
        state.Source = node;
        state.Path = times;
        // Node copies Source, so the starting result and the first tuple element are the same
        // caller-supplied node.
        state.Node = state.Source;
        return NodeOperation.Create<Tuple<VfsNode, FileTimes>, Tuple<VfsNode, FileTimes>, VfsNode, VfsNode>(
            state.Node,
            state.ApplyPath,
            new ActivatableHolder<Tuple<VfsNode, FileTimes>>(Tuple.Create(state.Node, state.Path)),
            state.CreatePathPair,
            FuncCache.Instance.NodeFirstOfTimePair,
            FuncCache.Instance.WrapNodeThird,
            FuncCache.Instance.UnwrapNodeThird,
            RaisePathChanged,
            RaisePathSet,
            RaisePathCleared,
            state.ComputePath,
            null).Execute(this);
    }

    /// <summary>
    /// The FileTimes pass through unchanged to the node overload.
    /// </summary>
    public virtual VfsNode Attach(NodePath path, FileTimes times)
    {
        VfsNode node = ResolveWithContext(path);
        return Attach(node, times);
    }
}
