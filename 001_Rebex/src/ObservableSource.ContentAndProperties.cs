/*
 * Resolves, creates and updates nodes of a virtual file system provider, and maps between nodes
 * and their paths. Content and extended-property operations pack their arguments into a per-call
 * state object, whose delegates go to NodeOperation.Create together with shared FuncCache
 * callbacks and change handlers, and then run through Execute(this). Node creation runs a state
 * lookup delegate through NodeOperation.RunWithErrorCheck. Path lookup walks down from Root() one
 * segment at a time through GetOrCreateNode, registering the nodes it visits, and GetPathOf walks
 * back up through Parent links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.IO.FileSystem.Internal;

internal abstract partial class ObservableSource : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource>
{
    #region public methods

    /// <summary>
    /// The state's Node and Parent hold the same node, so the holder tuple pairs that node with the
    /// content, and the generic arguments make Execute return a VfsNode.
    /// </summary>
    public virtual VfsNode SetContent(VfsNode node, FileContent content)
    {
        var state = new OperationState();
        state.Tree = this;
        state.Node = node;
        state.Stream = content;
        // Parent is the node itself, not its container; the first argument of Create and the
        // holder tuple both read Parent, so it must be set before the call.
        state.Parent = state.Node;

        return NodeOperation.Create<Tuple<VfsNode, FileContent>, Tuple<VfsNode, FileContent>, VfsNode, VfsNode>(
                state.Parent,
                state.ApplyStream,
                new ActivatableHolder<Tuple<VfsNode, FileContent>>(Tuple.Create(state.Parent, state.Stream)),
                state.CreateStreamPair,
                FuncCache.Instance.NodeFirstOfFieldPair,
                FuncCache.Instance.WrapNodeFourth,
                FuncCache.Instance.UnwrapNodeFourth,
                RaiseBoundPairChanged,
                RaiseBoundPairSet,
                RaiseTermCleared,
                state.ComputeStream,
                null)
            .Execute(this);
    }

    public virtual VfsNode SetContent(NodePath path, FileContent content)
    {
        // The lookup runs inside an operation context, and its result goes to the node overload
        // without a null or type check.
        VfsNode item = ResolveWithContext(path);
        return SetContent(item, content);
    }

    public virtual DirectoryNode CreateDirectoryNode(string name, Attachment parent, PropertyStore properties)
    {
        // Each creation method fills its state the same way, with parent stored as Options and
        // properties as Mode, and RunWithErrorCheck runs the state's lookup delegate against this
        // provider to return the typed result.
        var state = new DirectoryState();
        state.Tree = this;
        state.Name = name;
        state.Options = parent;
        state.Mode = properties;
        return NodeOperation.RunWithErrorCheck<DirectoryNode>(this, state.LookupEntry);
    }

    public virtual DirectoryHandle CreateFileNode(string name, Attachment parent, PropertyStore properties)
    {
        var state = new FileState();
        state.Tree = this;
        state.Name = name;
        state.Options = parent;
        state.Mode = properties;
        return NodeOperation.RunWithErrorCheck<DirectoryHandle>(this, state.LookupItem);
    }

    public virtual Attachment CreateFolderEntry(string name, Attachment parent, PropertyStore properties)
    {
        var state = new LinkState();
        state.Tree = this;
        state.Name = name;
        state.Options = parent;
        state.Mode = properties;
        return NodeOperation.RunWithErrorCheck<Attachment>(this, state.LookupNode);
    }

    #region Parameters

    /// <summary>
    /// A target that is not a VfsNode leaves the state's Node null; Execute returns an object that
    /// is cast to T, so a stored value of another type fails at that cast.
    /// </summary>
    public virtual T ReadExtendedProperty<T>(object target, string key)
    {
        T result = default(T);
        var state = new ExtendedPropertyState<T>();
        state.Tree = this;
        state.AttributeName = key;
        state.Node = target as VfsNode;

        return (T)NodeOperation.Create<Tuple<VfsNode, string>, Tuple<VfsNode, string, object>, Tuple<VfsNode, string, object>, object>(
                result,
                state.WriteAttribute,
                new ActivatableHolder<Tuple<VfsNode, string>>(Tuple.Create(state.Node, state.AttributeName)),
                state.CreateAttributeTriple,
                ExtendedPropertyCallbacks<T>.FirstAttributeSelector ??= ExtendedPropertyCallbacks<T>.Instance.SelectFirstAttribute,
                state.CreateAttributeTripleWithValue,
                ExtendedPropertyCallbacks<T>.SecondAttributeSelector ??= ExtendedPropertyCallbacks<T>.Instance.SelectSecondAttribute,
                RaiseNameChanged,
                OnAttributeChanged,
                OnExtendedAttributeChanged,
                state.ReadAttribute,
                null)
            .Execute(this);
    }

    public virtual void WriteExtendedProperty<T>(object target, string key, T value)
    {
        var state = new ExtendedPropertyWriteState<T>();
        state.Owner = this;
        state.AttributeName = key;
        state.Value = value;
        state.Node = target as VfsNode;
        // StoredValue copies Value into an object slot, so the holder tuple and the first argument
        // carry it as object, boxed for value types; the result of Execute is discarded.
        state.StoredValue = state.Value;

        NodeOperation.Create<Tuple<VfsNode, string, object>, Tuple<VfsNode, string, object>, Tuple<VfsNode, string>, object>(
                state.StoredValue,
                state.WriteStoredAttribute,
                new ActivatableHolder<Tuple<VfsNode, string, object>>(Tuple.Create(state.Node, state.AttributeName, state.StoredValue)),
                state.CreateStoredAttributeTriple,
                state.ReadStoredAttribute,
                state.CreateAttributePair,
                state.GetStoredValue,
                OnContentChanged,
                OnMetadataChanged,
                OnNameChanged,
                state.LoadAttribute,
                null)
            .Execute(this);
    }

    #endregion

    public void Dispose()
    {
        // The flag is set only after Dispose(true) returns, so a repeat call after a completed
        // dispose returns at once, while a throwing Dispose(true) leaves the flag false and a
        // later call runs it again.
        if (disposing)
            return;

        Dispose(true);
        GC.SuppressFinalize(this);
        disposing = true;
    }

    public virtual IEnumerable<T> GetChildren<T>(IEnumerable<NodePath> paths)
        where T : class, VfsNode
    {
        var state = new ChildrenState<T>();
        // The paths are copied to an array so a lazy sequence is enumerated once, and the final
        // ToArray returns a materialized result rather than a deferred query.
        state.Nodes = paths.ToArray();
        return GetChildren((IEnumerable<NodePath>)state.Nodes).Select<VfsNode, T>(state.ResolveNamedNode).ToArray();
    }

    public virtual T ExtractNode<T>(NodePath path)
        where T : class, VfsNode
    {
        // The as-cast turns a node of the wrong type into null, so ThrowIfNodeMissing treats it
        // like a missing node and gets the path as text.
        T node = ExtractNode(path) as T;
        ThrowIfNodeMissing(path.ToString(), node);
        return node;
    }

    void IBatchUpdate.Attach(INodeContainer container)
    {
        var state = new AttachState();
        state.Tree = this;
        state.Root = container;
        // Attach, SetOwner and ReleaseOwner do nothing for a null argument, while TransformOwner
        // throws for a null delegate; each non-null case runs its state delegate through
        // RunInFileSystemContext.
        if (state.Root != null)
        {
            RunInFileSystemContext(state.LinkParent);
        }
    }

    /// <summary>
    /// This sets disposed, a field separate from the disposing flag that Dispose checks.
    /// </summary>
    void IIdentified.MarkDisposed() => disposed = true;

    void IIdentified.SetOwner(IFilterStage stage)
    {
        var state = new OwnerState();
        state.Tree = this;
        state.Replacement = stage;
        if (state.Replacement != null)
        {
            RunInFileSystemContext(state.InitializeNode);
        }
    }

    void IIdentified.ReleaseOwner(IFilterStage stage)
    {
        var state = new OwnerLinkState();
        state.Tree = this;
        state.Child = stage;
        if (state.Child != null)
        {
            RunInFileSystemContext(state.AppendChild);
        }
    }

    IFilterStage IIdentified.GetOwner() => activeOwner;

    void IIdentified.TransformOwner(Func<IFilterStage, IFilterStage> transformFunc)
    {
        var state = new OwnerTransformState();
        state.Tree = this;
        state.Transform = transformFunc;
        if (state.Transform == null)
        {
            throw new ArgumentNullException(nameof(transformFunc));
        }

        RunInFileSystemContext(state.TransformChild);
    }

    NodeRegistry2 IIdentified.GetBackend() => Backend;

    public override string ToString()
    {
        return
            StringFormatter.Format("Provider: {0} RootPath: {1}",
                                   new object[] { GetType().Name, RootLocation });
    }

    public virtual VfsNode CreateChildNode(NodeKind kind,
                                          string name,
                                          Attachment parent,
                                          PropertyStore properties)
    {
        var state = new ChildNodeState();
        state.Tree = this;
        state.Key = kind;
        state.Name = name;
        state.Options = parent;
        state.Mode = properties;
        return NodeOperation.RunWithErrorCheck<VfsNode>(this, state.InvokeLookup);
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        if (ReferenceEquals(this, obj))
            return true;

        var other = obj as ObservableSource;

        return other != null && Equals(other);
    }

    /// <summary>
    /// The hash depends only on protocolPrefix.
    /// </summary>
    public override int GetHashCode() => protocolPrefix.GetHashCode();

    public static bool operator ==(ObservableSource left, ObservableSource right) => Equals(left, right);

    public static bool operator !=(ObservableSource left, ObservableSource right) => !Equals(left, right);

    #endregion

    #region protected methods

    /// <summary>
    /// The flag passed in is true for every mount mode except Virtual, and GetFlags returns the
    /// same by default.
    /// </summary>
    protected virtual INodeInfo GetDefaultFlags() => new INodeInfo(!(options.Mode == MountMode.Virtual));

    protected virtual INodeInfo GetFlags() => GetDefaultFlags();

    protected VfsNode GetOrCreateNode(string name, Attachment parent)
    {
        // parent is dereferenced for its Path below, so it must not be null; a newly created node
        // is registered before it is returned, and when CreateNode yields null the combined path
        // is looked up instead.
        VfsNode node = CreateNode(name, parent);

        if (node != null)
        {
            RegisterNodes(new[] { node });
        }

        NodePath path = parent.Path.Combine(name);

        return node ?? FindNodeByPath(path);
    }

    protected virtual DirectoryNode CreateLinkNode(string name, Attachment parent, PropertyStore properties)
    {
        VfsNode target = null;
        // The target is read only when the property exists, and a value that is not a VfsNode
        // leaves the target null.
        if (properties.Contains(LinkTargetPropertyName))
        {
            target = properties[LinkTargetPropertyName] as VfsNode;
        }

        return new LinkNode(name, target, parent, null, null, null, null);
    }

    protected virtual DirectoryHandle CreateAttachment(string name, Attachment parent, PropertyStore properties)
        => new FileNode2(name, parent, null, null, null, null);

    protected virtual Attachment CreateAttribute(string name, Attachment parent, PropertyStore properties)
        => new FolderNode(name, parent, null, null, false, null, null);

    protected virtual VfsNode ResolveWithContext(NodePath path)
    {
        // The context is disposed whether ExtractNode returns or throws.
        using (FspOperationContext.Begin())
        {
            return ExtractNode(path);
        }
    }

    protected virtual NodePath GetPathOf(VfsNode node)
    {
        // Nodes for which IsRootNode is false get their path from their own provider.
        if (!IsRootNode(node))
        {
            return GetNodeProvider(node).ToNode(node);
        }

        var segments = new Stack<string>();
        VfsNode current = node;

        // Until the root is initialized, every node in this provider reports the root location as its path.
        if (!rootInitialized)
        {
            return RootLocation;
        }

        Attachment root = Root();

        while (current != null && IsDifferentNode(current, root))
        {
            segments.Push(current.Name);
            current = current.Parent;
        }

        // Description is pushed last, so the stack's ToArray puts it first; a node c under b under
        // the root joins as Description, b, c.
        segments.Push(Description);
        string path = PathHelpers.JoinPathSegments(segments.ToArray());

        // A null current means the walk ran past the top without reaching the root, so the joined
        // path is resolved as an alias through Backend.
        if (current == null)
        {
            return Backend.ResolveAliasPath((NodePath)path).Item2;
        }

        return (NodePath)path;
    }

    protected virtual VfsNode FindNode(NodePath path)
    {
        if (path.Equals(RootLocation))
        {
            return Root();
        }

        // With overwrite disabled, a node already registered in Backend is returned before any
        // walk.
        if (!options.AllowOverwrite)
        {
            VfsNode registered = Backend.GetNode(path);
            if (registered != null)
            {
                return registered;
            }
        }

        var nodes = new List<VfsNode>();
        Attachment current = Root();
        bool skippedFirst = false;

        foreach (string segment in PathHelpers.SplitSegments((string)path))
        {
            // The first segment is skipped, and each later segment is resolved under the node
            // found for the segment before it.
            if (!skippedFirst)
            {
                skippedFirst = true;
                continue;
            }

            // A segment that resolves to nothing, or to a node that is not an Attachment, ends the
            // lookup with null.
            current = GetOrCreateNode(segment, current) as Attachment;
            if (current == null)
            {
                return null;
            }

            nodes.Add((VfsNode)current);
        }

        string name = path.Name;
        VfsNode node = GetOrCreateNode(name, current);
        if (node == null)
        {
            return null;
        }

        nodes.Add(node);
        // The whole chain is registered together, on top of the registration GetOrCreateNode
        // already did for each newly created node.
        RegisterNodes(nodes);
        return node;
    }

    protected void RegisterNodes(IEnumerable<VfsNode> nodes)
    {
        if (nodes == null)
            return;

        // Only nodes that implement IChangeNotifiable get the callback, and a null sequence is
        // ignored.
        EnumerableExtensions.ForEach(nodes.OfType<IChangeNotifiable>(), FuncCache.Instance.CloseCallback);
    }

    protected IEnumerable<VfsNode> FilterNodes(IEnumerable<VfsNode> nodes)
    {
        if (nodes == null)
            return null;

        // Peek hands the sequence to CloseNodeCallback instead of running ForEach, and null input
        // returns null rather than an empty sequence.
        return EnumerableExtensions.Peek(nodes, FuncCache.Instance.CloseNodeCallback);
    }

    protected virtual VfsNode ApplyOperator(VfsNode source, VfsNode target)
    {
        if (!IsRootNode(source))
        {
            return GetNodeProvider(source).Create(source, target);
        }

        // For root sources, operatorTable picks the operator by the target's kind.
        VfsNode node = operatorTable[target.Kind](source, target);

        // The set uses NodeEqualityComparer, so when the result equals the target only one node is
        // notified.
        var changed = new HashSet<VfsNode>(NodeEqualityComparer<VfsNode>.Instance) { target, node };

        NotifyNodes(changed);
        return node;
    }

    protected virtual void NotifyNodes(IEnumerable<VfsNode> toNotifyNodes)
    {
        if (toNotifyNodes == null)
        {
            // Unlike RegisterNodes, a null sequence throws here instead of being ignored.
            throw new ArgumentNullException(nameof(toNotifyNodes));
        }

        EnumerableExtensions.ForEach(toNotifyNodes.OfType<IChangeNotifiable>(), FuncCache.Instance.ReleaseCallback);
    }

    protected virtual IEnumerable<VfsNode> SelectNodes(IEnumerable<NodePath> paths)
        => paths.Select<NodePath, VfsNode>(ExtractNode).ToList();

    #endregion
}
