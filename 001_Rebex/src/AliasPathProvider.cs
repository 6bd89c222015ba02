using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Utils.Functional;

/// <summary>Base class for virtual file systems that expose part of another file system under an alias path.</summary>
internal abstract class AliasPathProvider : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IIdentified, IEventHost
{
    // forwarders attached to the wrapped provider, by event key
    private static readonly Dictionary<object, Func<AliasPathProvider, Delegate>> forwarderFactories =
        new Dictionary<object, Func<AliasPathProvider, Delegate>>
        {
            { SentinelKeys.LookupKey01, p => new EventHandler<ActivatableHolder<object>>(p.ForwardNodeChanged) },
            { SentinelKeys.LookupKey03, p => new EventHandler<ChangeArgs<Attachment>>(p.ForwardContainerResolving) },
            { SentinelKeys.LookupKey02, p => new EventHandler<ChangeArgs<Attachment>>(p.ForwardContainerResolved) },
            { SentinelKeys.LookupKey04, p => new EventHandler<ActivatableHolder<IEnumerable<NodePath>>>(p.ForwardChildrenListing) },
            { SentinelKeys.LookupKey05, p => new EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>>(p.ForwardChildrenListed) },
            { SentinelKeys.LookupKey06, p => new EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>>(p.ForwardChildrenLoaded) },
            { SentinelKeys.LookupKey07, p => new EventHandler<ActivatableHolder<NodePath>>(p.ForwardNodeCreating) },
            { SentinelKeys.LookupKey08, p => new EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>>(p.ForwardNodeCreated) },
            { SentinelKeys.LookupKey09, p => new EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>>(p.ForwardNodeCreatedAsync) },
            { SentinelKeys.LookupKey10, p => new EventHandler<ActivatableHolder<VfsNode>>(p.ForwardNodeRemoving) },
            { SentinelKeys.LookupKey11, p => new EventHandler<ChangeArgs<Tuple<VfsNode, bool>>>(p.ForwardNodeMoving) },
            { SentinelKeys.LookupKey12, p => new EventHandler<ChangeArgs<Tuple<VfsNode, bool>>>(p.ForwardNodeMoved) },
            { SentinelKeys.LookupKey13, p => new EventHandler<ActivatableHolder<VfsNode>>(p.ForwardNodeRenaming) },
            { SentinelKeys.LookupKey14, p => new EventHandler<ChangeArgs<VfsNode>>(p.ForwardNodeRenamed) },
            { SentinelKeys.LookupKey15, p => new EventHandler<ChangeArgs<VfsNode>>(p.ForwardNodeCopying) },
            { SentinelKeys.LookupKey16, p => new EventHandler<ActivatableHolder<Tuple<string, VfsNode>>>(p.ForwardNodeCopied) },
            { SentinelKeys.LookupKey17, p => new EventHandler<ChangeArgs<Tuple<string, VfsNode>>>(p.ForwardNodeLinking) },
            { SentinelKeys.LookupKey18, p => new EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>(p.ForwardNodeLinked) },
            { SentinelKeys.LookupKey19, p => new EventHandler<ActivatableHolder<VfsNode>>(p.ForwardNodeDeleting) },
            { SentinelKeys.LookupKey20, p => new EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>(p.ForwardNodeDeleted) },
            { SentinelKeys.LookupKey21, p => new EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>(p.ForwardNodeUpdating) },
            { SentinelKeys.LookupKey22, p => new EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>>(p.ForwardNodeUpdated) },
            { SentinelKeys.LookupKey23, p => new EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>>(p.ForwardNodeReading) },
            { SentinelKeys.LookupKey24, p => new EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>(p.ForwardNodeRead) },
            { SentinelKeys.LookupKey25, p => new EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>>(p.ForwardNodeWriting) },
            { SentinelKeys.LookupKey26, p => new EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>(p.ForwardNodeWritten) },
            { SentinelKeys.LookupKey27, p => new EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>(p.ForwardNodeOpening) },
            { SentinelKeys.LookupKey28, p => new EventHandler<ActivatableHolder<VfsNode>>(p.ForwardNodeOpened) },
            { SentinelKeys.LookupKey29, p => new EventHandler<ChangeArgs<VfsNode>>(p.ForwardNodeClosing) },
            { SentinelKeys.LookupKey30, p => new EventHandler<ChangeArgs<VfsNode>>(p.ForwardNodeClosed) },
            { SentinelKeys.LookupKey31, p => new EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>>(p.ForwardNodeLocking) },
            { SentinelKeys.LookupKey33, p => new EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>>(p.ForwardNodeLocked) },
            { SentinelKeys.LookupKey35, p => new EventHandler<ChangeArgs<VfsNode>>(p.ForwardNodeUnlocking) },
            { SentinelKeys.LookupKey36, p => new EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>>(p.ForwardNodeUnlocked) },
            { SentinelKeys.LookupKey37, p => new EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>>(p.ForwardNodeFlushing) },
            { SentinelKeys.LookupKey38, p => new EventHandler<ChangeArgs<VfsNode>>(p.ForwardNodeFlushed) },
            { SentinelKeys.LookupKey39, p => new EventHandler<ActivatableHolder<Tuple<VfsNode, FileTimes>>>(p.ForwardNodeSizing) },
            { SentinelKeys.LookupKey40, p => new EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>>(p.ForwardNodeSized) },
            { SentinelKeys.LookupKey41, p => new EventHandler<ChangeArgs<VfsNode>>(p.ForwardNodeExpanding) },
            { SentinelKeys.LookupKey42, p => new EventHandler<ActivatableHolder<VfsNode>>(p.ForwardNodeExpanded) },
            { SentinelKeys.LookupKey43, p => new EventHandler<ChangeArgs<Tuple<VfsNode, long>>>(p.ForwardNodeTruncating) },
            { SentinelKeys.LookupKey44, p => new EventHandler<ChangeArgs<Tuple<VfsNode, long>>>(p.ForwardNodeTruncated) },
            { SentinelKeys.LookupKey45, p => new EventHandler<ActivatableHolder<VfsNode>>(p.ForwardNodeWatching) },
            { SentinelKeys.LookupKey46, p => new EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>>(p.ForwardNodeSetting) },
            { SentinelKeys.LookupKey47, p => new EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>>(p.ForwardNodeSet) },
            { SentinelKeys.LookupKey48, p => new EventHandler<ActivatableHolder<VfsNode>>(p.ForwardNodeReset) },
            { SentinelKeys.LookupKey49, p => new EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>>(p.ForwardNodeMounting) },
            { SentinelKeys.LookupKey50, p => new EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>>(p.ForwardNodeMounted) },
            { SentinelKeys.LookupKey51, p => new EventHandler<ActivatableHolder<VfsNode>>(p.ForwardNodeUnmounting) },
            { SentinelKeys.LookupKey52, p => new EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>>(p.ForwardNodeTransferring) },
            { SentinelKeys.LookupKey53, p => new EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>>(p.ForwardNodeTransferred) },
            { SentinelKeys.LookupKey54, p => new EventHandler<ActivatableHolder<Tuple<VfsNode, AccessOptions>>>(p.ForwardNodeRefreshing) },
            { SentinelKeys.LookupKey55, p => new EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>>(p.ForwardNodeValidating) },
            { SentinelKeys.LookupKey56, p => new EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>>(p.ForwardNodeValidated) },
            { SentinelKeys.LookupKey57, p => new EventHandler<ActivatableHolder<Tuple<VfsNode, string>>>(p.ForwardNodeSearching) },
            { SentinelKeys.LookupKey58, p => new EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>(p.ForwardNodeSearched) },
            { SentinelKeys.LookupKey59, p => new EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>(p.ForwardNodeSearchCompleted) },
            { SentinelKeys.LookupKey60, p => new EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>>(p.ForwardNodeSeeking) },
            { SentinelKeys.LookupKey61, p => new EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>(p.ForwardNodeSeeked) },
            { SentinelKeys.LookupKey62, p => new EventHandler<ChangeArgs<Tuple<VfsNode, string>>>(p.ForwardNodeAttributeChanging) }
        };

    // lifetime
    private readonly EventHandlerRegistry handlers;
    private readonly ReentrancyCounter<int> callDepth;

    // backing fields
    private readonly PathAlias pathMapping;
    private readonly Attachment aliasRootNode;
    private readonly INodeContainer provider;
    private readonly Attachment linkedRoot;
    private readonly IIdentified identified;
    private bool disposed;

    // methods
    protected abstract VfsNode MapNode(VfsNode node, NodePath aliasPath);

    // construction

    /// <summary>
    /// Represents a virtual file system.
    /// </summary>
    /// <param name="vfsProvider">
    /// Target provider where data is read from and written to.
    /// </param>
    /// <param name="pathMapping">
    /// Mapping between the real path and the alias path.
    /// </param>
    /// <exception cref="T:System.ArgumentNullException">
    /// Any of the parameters is null reference (or <B>Nothing</B> in Visual Basic).
    /// </exception>
    protected AliasPathProvider(INodeContainer vfsProvider, PathAlias pathMapping)
    {
        if (vfsProvider == null)
            throw new ArgumentNullException("vfsProvider");
        if (pathMapping == null)
            throw new ArgumentNullException("pathMapping");

        provider = vfsProvider;
        this.pathMapping = pathMapping;
        identified = provider as IIdentified;
        aliasRootNode = vfsProvider.GetRootNode();
        linkedRoot = new LinkedFolderNode(aliasRootNode, pathMapping.AliasPath.Name, null, this);
        callDepth = new ReentrancyCounter<int>(() => 0);
        handlers = new EventHandlerRegistry();
        disposed = false;
    }

    /// <summary>Gets the path mapping associated with the instance.</summary>
    /// <value>Path mapping associated with the instance.</value>
    public virtual PathAlias PathMapping
    {
        get
        {
            ThrowIfDisposed();
            return pathMapping;
        }
    }

    /// <summary>
    /// Gets the alias protocol associated with the instance.
    /// </summary>
    /// <value>Alias protocol associated with the instance.</value>
    public virtual string AliasProtocol
    {
        get
        {
            ThrowIfDisposed();
            return PathMapping.AliasPath.Protocol;
        }
    }

    public virtual Attachment AliasRootNode
    {
        get
        {
            ThrowIfDisposed();
            return aliasRootNode;
        }
    }

    public virtual INodeContainer Provider
    {
        get
        {
            ThrowIfDisposed();
            return provider;
        }
    }

    public virtual T ReadValue<T>(object target, string name)
    {
        ThrowIfDisposed();
        // Mount-source translation is applied before the store sees the target. A target that is
        // not a VfsNode reaches the store as null.
        VfsNode source = VfsNodeExtensions.GetMountSource(target as VfsNode);
        // The cast throws InvalidCastException when the inner provider does not implement
        // IPropertyStore.
        return Guard(() => ((IPropertyStore)Provider).ReadValue<T>(source, name));
    }

    public virtual void WriteValue<T>(object target, string name, T value)
    {
        ThrowIfDisposed();
        VfsNode source = VfsNodeExtensions.GetMountSource(target as VfsNode);
        // ToFunc turns the void call into a function so it can pass through Guard.
        Guard(FuncUtils.ToFunc(() => ((IPropertyStore)Provider).WriteValue<T>(source, name, value)));
    }

    public virtual DirectoryNode OpenReader(string name, Attachment parent, PropertyStore properties)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            // The parent is translated to its mount target before the inner call. MapChild still
            // receives the original alias parent so the result is re-parented on the alias side.
            Attachment target = ResolveTarget(parent);
            DirectoryNode node = Provider.OpenReader(name, target, properties);
            return (DirectoryNode)MapChild(node, parent);
        });
    }

    public virtual DirectoryHandle OpenWriter(string name, Attachment parent, PropertyStore properties)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            Attachment target = ResolveTarget(parent);
            DirectoryHandle node = Provider.OpenWriter(name, target, properties);
            return (DirectoryHandle)MapChild(node, parent);
        });
    }

    public virtual Attachment GetNode(string name, Attachment parent, PropertyStore properties)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            Attachment target = ResolveTarget(parent);
            Attachment node = Provider.GetNode(name, target, properties);
            return (Attachment)MapChild(node, parent);
        });
    }

    public void Dispose()
    {
        if (disposed)
            return;

        GC.SuppressFinalize(this);
        Dispose(true);

        disposed = true;
    }

    public virtual IEnumerable<VfsNode> EnumerateNodes(IEnumerable<NodePath> paths)
    {
        ThrowIfDisposed();
        // ToArray forces the query and the node mapping, so the caller gets a fixed snapshot
        // instead of a sequence that re-runs against the inner provider.
        return Guard(() => MapNodes<VfsNode>(paths, ((INodeQuery)Provider).EnumerateNodes)).ToArray();
    }

    public IEnumerable<T> EnumerateNodes<T>(IEnumerable<NodePath> paths) where T : class, VfsNode
    {
        ThrowIfDisposed();
        // Cast<T> throws InvalidCastException if MapNode returns a node that is not a T.
        return Guard(() => MapNodes<T>(paths, ((INodeQuery)Provider).EnumerateNodes<T>)).Cast<T>().ToArray();
    }

    public virtual VfsNode GetNodeByPath(NodePath path)
    {
        ThrowIfDisposed();
        return Guard(() => ResolveNode<VfsNode>(path, ((INodeQuery)Provider).GetNodeByPath));
    }

    public T GetNodeByPath<T>(NodePath path) where T : class, VfsNode
    {
        ThrowIfDisposed();
        return Guard(() => ResolveNode<T>(path, ((INodeQuery)Provider).GetNodeByPath<T>));
    }

    public virtual bool HasPath(NodePath path)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            // Only the translated path reaches the inner provider, which knows nothing of the
            // alias.
            NodePath realPath = ToRealPath(path);
            return ((INodeQuery)Provider).HasPath(realPath);
        });
    }

    public virtual bool HasNode(VfsNode node)
    {
        ThrowIfDisposed();
        return Guard(() => ((INodeQuery)Provider).HasNode(VfsNodeExtensions.GetMountSource(node)));
    }

    public virtual Attachment GetRootNode()
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            Attachment root = Provider.GetRootNode();
            return ReferenceEquals(root, AliasRootNode) ? GetLinkedRoot() : root;
        });
    }

    public virtual string Protocol
    {
        get
        {
            ThrowIfDisposed();
            return AliasProtocol;
        }
    }

    public virtual INodeInfo Info
    {
        get
        {
            ThrowIfDisposed();
            return Provider.Info;
        }
    }

    public virtual object Value
    {
        get
        {
            ThrowIfDisposed();
            return Provider.Value;
        }
        set
        {
            ThrowIfDisposed();
            Provider.Value = value;
        }
    }

    public virtual VfsNode Create(VfsNode parentNode, VfsNode childNode)
    {
        // The child's path, not the parent's, is tested, so adding directly under the root stays
        // allowed here.
        ThrowIfRoot(childNode.Path);
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).Create(
            VfsNodeExtensions.GetMountSource(parentNode), VfsNodeExtensions.GetMountSource(childNode))));
    }

    public virtual VfsNode Create(NodePath parentPath, VfsNode childNode)
    {
        ThrowIfDisposed();
        ThrowIfRoot(childNode.Path);
        return Guard(() =>
        {
            // Only the parent path is translated. The child node is passed as its mount source.
            NodePath realPath = ToRealPath(parentPath);
            return MapResult(() => ((IVfsProvider)Provider).Create(realPath, VfsNodeExtensions.GetMountSource(childNode)));
        });
    }

    public virtual VfsNode AddNamed(VfsNode parentNode, string name)
    {
        ThrowIfDisposed();
        // Here the parent's path is tested, so naming a new node directly under the root is
        // refused.
        ThrowIfRoot(parentNode.Path);
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).AddNamed(VfsNodeExtensions.GetMountSource(parentNode), name)));
    }

    public virtual VfsNode AddNamed(NodePath parentPath, string name)
    {
        ThrowIfDisposed();
        ThrowIfRoot(parentPath);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(parentPath);
            return MapResult(() => ((IVfsProvider)Provider).AddNamed(realPath, name));
        });
    }

    public virtual VfsNode Link(VfsNode node, VfsNode target)
    {
        ThrowIfDisposed();
        ThrowIfRoot(node.Path);
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).Link(
            VfsNodeExtensions.GetMountSource(node), VfsNodeExtensions.GetMountSource(target))));
    }

    public virtual VfsNode Link(VfsNode node, NodePath targetPath)
    {
        ThrowIfRoot(node.Path);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(targetPath);
            return MapResult(() => ((IVfsProvider)Provider).Link(VfsNodeExtensions.GetMountSource(node), realPath));
        });
    }

    public virtual VfsNode Link(NodePath path, VfsNode target)
    {
        ThrowIfDisposed();
        ThrowIfRoot(path);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return MapResult(() => ((IVfsProvider)Provider).Link(realPath, VfsNodeExtensions.GetMountSource(target)));
        });
    }

    public virtual VfsNode Connect(VfsNode node, VfsNode target)
    {
        ThrowIfDisposed();
        ThrowIfRoot(node.Path);
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).Connect(
            VfsNodeExtensions.GetMountSource(node), VfsNodeExtensions.GetMountSource(target))));
    }

    public virtual VfsNode Connect(NodePath path, NodePath targetPath)
    {
        ThrowIfDisposed();
        ThrowIfRoot(path);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            // Both ends are translated independently. Either may lie outside the alias and pass
            // through unchanged.
            NodePath realTargetPath = ToRealPath(targetPath);
            return MapResult(() => ((IVfsProvider)Provider).Connect(realPath, realTargetPath));
        });
    }

    public virtual VfsNode Connect(NodePath path, VfsNode target)
    {
        ThrowIfDisposed();
        ThrowIfRoot(path);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return MapResult(() => ((IVfsProvider)Provider).Connect(realPath, VfsNodeExtensions.GetMountSource(target)));
        });
    }

    public virtual VfsNode Connect(VfsNode node, NodePath targetPath)
    {
        ThrowIfDisposed();
        ThrowIfRoot(node.Path);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(targetPath);
            return MapResult(() => ((IVfsProvider)Provider).Connect(VfsNodeExtensions.GetMountSource(node), realPath));
        });
    }

    public virtual VfsNode Detach(VfsNode node)
    {
        ThrowIfDisposed();
        ThrowIfRoot(node.Path);
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).Detach(VfsNodeExtensions.GetMountSource(node))));
    }

    public virtual VfsNode Detach(NodePath path)
    {
        ThrowIfDisposed();
        ThrowIfRoot(path);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return MapResult(() => ((IVfsProvider)Provider).Detach(realPath));
        });
    }

    /// <summary>
    /// The content handle comes back from the inner provider as it is, with no node mapping.
    /// </summary>
    public virtual FileContent Bind(NodePath path, AccessOptions options)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return ((IVfsProvider)Provider).Bind(realPath, options);
        });
    }

    public virtual FileContent Bind(VfsNode node, AccessOptions options)
    {
        ThrowIfDisposed();
        return Guard(() => ((IVfsProvider)Provider).Bind(VfsNodeExtensions.GetMountSource(node), options));
    }

    public virtual VfsNode Resolve(NodePath path, FileContent content)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return MapResult(() => ((IVfsProvider)Provider).Resolve(realPath, content));
        });
    }

    public virtual VfsNode Resolve(VfsNode node, FileContent content)
    {
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).Resolve(VfsNodeExtensions.GetMountSource(node), content)));
    }

    public virtual VfsNode Transform(VfsNode node, NodeAttributes attributes)
    {
        ThrowIfDisposed();
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).Transform(VfsNodeExtensions.GetMountSource(node), attributes)));
    }

    public virtual VfsNode Transform(NodePath path, NodeAttributes attributes)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return MapResult(() => ((IVfsProvider)Provider).Transform(realPath, attributes));
        });
    }

    public virtual long Measure(VfsNode node)
    {
        ThrowIfDisposed();
        return Guard(() => ((IVfsProvider)Provider).Measure(VfsNodeExtensions.GetMountSource(node)));
    }

    public virtual long Measure(NodePath path)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return ((IVfsProvider)Provider).Measure(realPath);
        });
    }

    public virtual NodeAttributes Describe(VfsNode node)
    {
        ThrowIfDisposed();
        return Guard(() => ((IVfsProvider)Provider).Describe(VfsNodeExtensions.GetMountSource(node)));
    }

    public virtual NodeAttributes Describe(NodePath path)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return ((IVfsProvider)Provider).Describe(realPath);
        });
    }

    public virtual FileTimes Inspect(VfsNode node)
    {
        ThrowIfDisposed();
        return Guard(() => ((IVfsProvider)Provider).Inspect(VfsNodeExtensions.GetMountSource(node)));
    }

    public virtual FileTimes Inspect(NodePath path)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return ((IVfsProvider)Provider).Inspect(realPath);
        });
    }

    public virtual VfsNode Apply(VfsNode node, FileTimes times)
    {
        ThrowIfDisposed();
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).Apply(VfsNodeExtensions.GetMountSource(node), times)));
    }

    public virtual VfsNode Apply(NodePath path, FileTimes times)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return MapResult(() => ((IVfsProvider)Provider).Apply(realPath, times));
        });
    }

    public virtual IEnumerable<T> Scan<T>(VfsNode node, NodeKind kind = NodeKind.All) where T : class, VfsNode
    {
        ThrowIfDisposed();
        // The result is deferred. Each child is mapped when the caller enumerates it, and the cast
        // throws InvalidCastException if the mapped node is not a T.
        return Guard(() => ((IVfsProvider)Provider).Scan<T>(VfsNodeExtensions.GetMountSource(node), kind)
            .Select(child => (T)MapResult(() => child)));
    }

    public virtual IEnumerable<T> Scan<T>(NodePath path, NodeKind kind = NodeKind.All) where T : class, VfsNode
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return ((IVfsProvider)Provider).Scan<T>(realPath, kind)
                .Select(child => (T)MapResult(() => child));
        });
    }

    public virtual NodePath GetPath(VfsNode node)
    {
        ThrowIfDisposed();
        // The inner provider returns a real-side path, which is rewritten so callers never see the
        // real location.
        return Guard(() => ToAliasPath(Provider.GetPath(VfsNodeExtensions.GetMountSource(node))));
    }

    public event EventHandler<ActivatableHolder<object>> NodeChanged
    {
        add
        {
            ThrowIfDisposed();
            // Registers the caller's handler under this key. The lambda attaches this instance's
            // forwarder to the inner provider; the registry decides when it runs. The same key is
            // used by the raise path and by the dispose-time detach.
            handlers.AddHandler(SentinelKeys.LookupKey01, value, () => Provider.NodeChanged += ForwardNodeChanged);
        }

        remove
        {
            ThrowIfDisposed();
            // Must pass the same key and forwarder method as add, or the inner subscription is
            // left behind.
            handlers.RemoveHandler(SentinelKeys.LookupKey01, value, () => Provider.NodeChanged -= ForwardNodeChanged);
        }
    }

    public event EventHandler<ChangeArgs<Attachment>> ContainerResolving
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey03, value, () => Provider.ContainerResolving += ForwardContainerResolving);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey03, value, () => Provider.ContainerResolving -= ForwardContainerResolving);
        }
    }

    public event EventHandler<ChangeArgs<Attachment>> ContainerResolved
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey02, value, () => Provider.ContainerResolved += ForwardContainerResolved);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey02, value, () => Provider.ContainerResolved -= ForwardContainerResolved);
        }
    }

    public event EventHandler<ActivatableHolder<IEnumerable<NodePath>>> ChildrenListing
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey04, value, () => Provider.ChildrenListing += ForwardChildrenListing);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey04, value, () => Provider.ChildrenListing -= ForwardChildrenListing);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> ChildrenListed
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey05, value, () => Provider.ChildrenListed += ForwardChildrenListed);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey05, value, () => Provider.ChildrenListed -= ForwardChildrenListed);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> ChildrenLoaded
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey06, value, () => Provider.ChildrenLoaded += ForwardChildrenLoaded);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey06, value, () => Provider.ChildrenLoaded -= ForwardChildrenLoaded);
        }
    }

    public event EventHandler<ActivatableHolder<NodePath>> NodeCreating
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey07, value, () => Provider.NodeCreating += ForwardNodeCreating);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey07, value, () => Provider.NodeCreating -= ForwardNodeCreating);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> NodeCreated
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey08, value, () => Provider.NodeCreated += ForwardNodeCreated);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey08, value, () => Provider.NodeCreated -= ForwardNodeCreated);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> NodeCreatedAsync
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey09, value, () => Provider.NodeCreatedAsync += ForwardNodeCreatedAsync);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey09, value, () => Provider.NodeCreatedAsync -= ForwardNodeCreatedAsync);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> NodeRemoving
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey10, value, () => Provider.NodeRemoving += ForwardNodeRemoving);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey10, value, () => Provider.NodeRemoving -= ForwardNodeRemoving);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> NodeMoving
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey11, value, () => Provider.NodeMoving += ForwardNodeMoving);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey11, value, () => Provider.NodeMoving -= ForwardNodeMoving);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> NodeMoved
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey12, value, () => Provider.NodeMoved += ForwardNodeMoved);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey12, value, () => Provider.NodeMoved -= ForwardNodeMoved);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> NodeRenaming
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey13, value, () => Provider.NodeRenaming += ForwardNodeRenaming);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey13, value, () => Provider.NodeRenaming -= ForwardNodeRenaming);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> NodeRenamed
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey14, value, () => Provider.NodeRenamed += ForwardNodeRenamed);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey14, value, () => Provider.NodeRenamed -= ForwardNodeRenamed);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> NodeCopying
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey15, value, () => Provider.NodeCopying += ForwardNodeCopying);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey15, value, () => Provider.NodeCopying -= ForwardNodeCopying);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> NodeCopied
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey16, value, () => Provider.NodeCopied += ForwardNodeCopied);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey16, value, () => Provider.NodeCopied -= ForwardNodeCopied);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<string, VfsNode>>> NodeLinking
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey17, value, () => Provider.NodeLinking += ForwardNodeLinking);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey17, value, () => Provider.NodeLinking -= ForwardNodeLinking);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> NodeLinked
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey18, value, () => Provider.NodeLinked += ForwardNodeLinked);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey18, value, () => Provider.NodeLinked -= ForwardNodeLinked);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> NodeDeleting
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey19, value, () => Provider.NodeDeleting += ForwardNodeDeleting);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey19, value, () => Provider.NodeDeleting -= ForwardNodeDeleting);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> NodeDeleted
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey20, value, () => Provider.NodeDeleted += ForwardNodeDeleted);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey20, value, () => Provider.NodeDeleted -= ForwardNodeDeleted);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> NodeUpdating
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey21, value, () => Provider.NodeUpdating += ForwardNodeUpdating);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey21, value, () => Provider.NodeUpdating -= ForwardNodeUpdating);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> NodeUpdated
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey22, value, () => Provider.NodeUpdated += ForwardNodeUpdated);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey22, value, () => Provider.NodeUpdated -= ForwardNodeUpdated);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> NodeReading
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey23, value, () => Provider.NodeReading += ForwardNodeReading);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey23, value, () => Provider.NodeReading -= ForwardNodeReading);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> NodeRead
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey24, value, () => Provider.NodeRead += ForwardNodeRead);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey24, value, () => Provider.NodeRead -= ForwardNodeRead);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> NodeWriting
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey25, value, () => Provider.NodeWriting += ForwardNodeWriting);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey25, value, () => Provider.NodeWriting -= ForwardNodeWriting);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> NodeWritten
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey26, value, () => Provider.NodeWritten += ForwardNodeWritten);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey26, value, () => Provider.NodeWritten -= ForwardNodeWritten);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> NodeOpening
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey27, value, () => Provider.NodeOpening += ForwardNodeOpening);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey27, value, () => Provider.NodeOpening -= ForwardNodeOpening);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> NodeOpened
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey28, value, () => Provider.NodeOpened += ForwardNodeOpened);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey28, value, () => Provider.NodeOpened -= ForwardNodeOpened);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> NodeClosing
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey29, value, () => Provider.NodeClosing += ForwardNodeClosing);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey29, value, () => Provider.NodeClosing -= ForwardNodeClosing);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> NodeClosed
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey30, value, () => Provider.NodeClosed += ForwardNodeClosed);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey30, value, () => Provider.NodeClosed -= ForwardNodeClosed);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> NodeLocking
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey31, value, () => Provider.NodeLocking += ForwardNodeLocking);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey31, value, () => Provider.NodeLocking -= ForwardNodeLocking);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> NodeLocked
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey33, value, () => Provider.NodeLocked += ForwardNodeLocked);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey33, value, () => Provider.NodeLocked -= ForwardNodeLocked);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> NodeUnlocking
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey35, value, () => Provider.NodeUnlocking += ForwardNodeUnlocking);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey35, value, () => Provider.NodeUnlocking -= ForwardNodeUnlocking);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>> NodeUnlocked
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey36, value, () => Provider.NodeUnlocked += ForwardNodeUnlocked);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey36, value, () => Provider.NodeUnlocked -= ForwardNodeUnlocked);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> NodeFlushing
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey37, value, () => Provider.NodeFlushing += ForwardNodeFlushing);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey37, value, () => Provider.NodeFlushing -= ForwardNodeFlushing);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> NodeFlushed
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey38, value, () => Provider.NodeFlushed += ForwardNodeFlushed);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey38, value, () => Provider.NodeFlushed -= ForwardNodeFlushed);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, string>>> NodeSearching
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey57, value, () => Provider.NodeSearching += ForwardNodeSearching);
        }

        remove
        {
            // Optional capability. When the inner provider does not implement IIdentified, the
            // Register, Unregister, Current, Filter and NewCollection methods become no-ops or
            // return null.
            ThrowIfDisposed();
            // Keeps the root node obtained at construction. GetRootNode and
            // ForwardContainerResolved compare by reference against it to decide when to
            // substitute the linked root.
            handlers.RemoveHandler(SentinelKeys.LookupKey57, value, () => Provider.NodeSearching -= ForwardNodeSearching);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> NodeSearched
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey58, value, () => Provider.NodeSearched += ForwardNodeSearched);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey58, value, () => Provider.NodeSearched -= ForwardNodeSearched);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> NodeSearchCompleted
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey59, value, () => Provider.NodeSearchCompleted += ForwardNodeSearchCompleted);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey59, value, () => Provider.NodeSearchCompleted -= ForwardNodeSearchCompleted);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>> NodeSeeking
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey60, value, () => Provider.NodeSeeking += ForwardNodeSeeking);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey60, value, () => Provider.NodeSeeking -= ForwardNodeSeeking);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> NodeSeeked
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey61, value, () => Provider.NodeSeeked += ForwardNodeSeeked);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey61, value, () => Provider.NodeSeeked -= ForwardNodeSeeked);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string>>> NodeAttributeChanging
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey62, value, () => Provider.NodeAttributeChanging += ForwardNodeAttributeChanging);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey62, value, () => Provider.NodeAttributeChanging -= ForwardNodeAttributeChanging);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, FileTimes>>> NodeSizing
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey39, value, () => Provider.NodeSizing += ForwardNodeSizing);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey39, value, () => Provider.NodeSizing -= ForwardNodeSizing);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> NodeSized
    {
        // Idempotent: a second call returns without disposing anything again.
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey40, value, () => Provider.NodeSized += ForwardNodeSized);
        }

        remove
        {
            // The flag is set last, so members called during Dispose(true) do not trip
            // ThrowIfDisposed. It also means the flag stays false if cleanup throws, and a later
            // Dispose retries.
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey40, value, () => Provider.NodeSized -= ForwardNodeSized);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> NodeExpanding
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey41, value, () => Provider.NodeExpanding += ForwardNodeExpanding);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey41, value, () => Provider.NodeExpanding -= ForwardNodeExpanding);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> NodeExpanded
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey42, value, () => Provider.NodeExpanded += ForwardNodeExpanded);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey42, value, () => Provider.NodeExpanded -= ForwardNodeExpanded);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> NodeTruncating
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey43, value, () => Provider.NodeTruncating += ForwardNodeTruncating);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey43, value, () => Provider.NodeTruncating -= ForwardNodeTruncating);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> NodeTruncated
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey44, value, () => Provider.NodeTruncated += ForwardNodeTruncated);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey44, value, () => Provider.NodeTruncated -= ForwardNodeTruncated);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> NodeWatching
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey45, value, () => Provider.NodeWatching += ForwardNodeWatching);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey45, value, () => Provider.NodeWatching -= ForwardNodeWatching);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> NodeSetting
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey46, value, () => Provider.NodeSetting += ForwardNodeSetting);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey46, value, () => Provider.NodeSetting -= ForwardNodeSetting);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> NodeSet
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey47, value, () => Provider.NodeSet += ForwardNodeSet);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey47, value, () => Provider.NodeSet -= ForwardNodeSet);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> NodeReset
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey48, value, () => Provider.NodeReset += ForwardNodeReset);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey48, value, () => Provider.NodeReset -= ForwardNodeReset);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> NodeMounting
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey49, value, () => Provider.NodeMounting += ForwardNodeMounting);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey49, value, () => Provider.NodeMounting -= ForwardNodeMounting);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> NodeMounted
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey50, value, () => Provider.NodeMounted += ForwardNodeMounted);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey50, value, () => Provider.NodeMounted -= ForwardNodeMounted);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> NodeUnmounting
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey51, value, () => Provider.NodeUnmounting += ForwardNodeUnmounting);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey51, value, () => Provider.NodeUnmounting -= ForwardNodeUnmounting);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> NodeTransferring
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey52, value, () => Provider.NodeTransferring += ForwardNodeTransferring);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey52, value, () => Provider.NodeTransferring -= ForwardNodeTransferring);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> NodeTransferred
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey53, value, () => Provider.NodeTransferred += ForwardNodeTransferred);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey53, value, () => Provider.NodeTransferred -= ForwardNodeTransferred);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, AccessOptions>>> NodeRefreshing
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey54, value, () => Provider.NodeRefreshing += ForwardNodeRefreshing);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey54, value, () => Provider.NodeRefreshing -= ForwardNodeRefreshing);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> NodeValidating
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey55, value, () => Provider.NodeValidating += ForwardNodeValidating);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey55, value, () => Provider.NodeValidating -= ForwardNodeValidating);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> NodeValidated
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey56, value, () => Provider.NodeValidated += ForwardNodeValidated);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey56, value, () => Provider.NodeValidated -= ForwardNodeValidated);
        }
    }

    public IEventHost EventHost
    {
        // Null when the inner provider does not implement IEventHost.
        get { return Provider as IEventHost; }
    }

    /// <summary>
    /// Deliberately empty here. Derived classes may override it.
    /// </summary>
    public virtual void Refresh()
    {
    }

    public virtual void Register(IFilterStage stage)
    {
        if (identified != null)
            identified.Register(stage);
    }

    public virtual void Unregister(IFilterStage stage)
    {
        if (identified != null)
            identified.Unregister(stage);
    }

    /// <summary>
    /// Returns null rather than throwing when no IIdentified is available, so callers must handle
    /// null.
    /// </summary>
    public virtual IFilterStage Current()
    {
        if (identified == null)
            return null;
        return identified.Current();
    }

    public virtual void Filter(Func<IFilterStage, IFilterStage> filter)
    {
        if (identified != null)
            identified.Filter(filter);
    }

    /// <summary>
    /// Returns null rather than throwing when the inner provider lacks IIdentified.
    /// </summary>
    public virtual NodeRegistry2 NewCollection()
    {
        if (identified == null)
            return null;
        return identified.NewCollection();
    }

    public override string ToString()
    {
        // Reads Protocol and PathMapping, both of which throw ObjectDisposedException once the
        // instance is disposed.
        return StringFormatter.Format(
            "Vfs(AliasPath)Provider: {0} Protocol: {1}, AliasProtocol: {2}, PathMapping: {3}",
            new object[] { GetType().Name, Protocol, AliasProtocol, PathMapping });
    }

    /// <summary>
    /// Order matters. DetachForwarders reads the registered keys from handlers, so handlers must
    /// still be alive when it runs and is disposed only after it.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // A finalizer-path call has nothing to release, since the counter, registry and inner
        // subscriptions are all managed objects.
        if (!disposing)
            return;

        callDepth.Dispose();
        DetachForwarders();
        handlers.Dispose();
    }

    /// <summary>
    /// Tracks how deeply calls through this wrapper are nested. The finally block restores the
    /// count even when the inner provider throws, so a failed call cannot leave events switched on.
    /// Nested calls stack: two nested Guard calls give a depth of 2, and events are forwarded until
    /// both have returned.
    /// </summary>
    protected T Guard<T>(Func<T> func)
    {
        try
        {
            callDepth.Value++;
            return func();
        }
        finally
        {
            callDepth.Value--;
        }
    }

    /// <summary>
    /// Children opened under an alias parent are re-parented to that parent, with the alias path
    /// plus the child's name. Children of a non-alias parent are returned as the inner provider
    /// made them.
    /// </summary>
    protected virtual VfsNode MapChild(VfsNode node, Attachment parent)
    {
        // The test is on the parent's path, so a parent located exactly at the alias path also
        // counts.
        if (IsAliasPath(parent.Path))
            return VfsNodeExtensions.ResolveChild(node, parent.Path.Append(node.Name), parent);
        return node;
    }

    protected virtual Attachment GetLinkedRoot()
    {
        return linkedRoot;
    }

    protected void ThrowIfDisposed()
    {
        if (disposed)
            throw new ObjectDisposedException(GetType().FullName);
    }

    /// <summary>
    /// The value is captured as it is. The Lazy only defers the hand-off, so a sync built on it
    /// copies a value back onto the same object.
    /// </summary>
    protected virtual Lazy<T> ToLazy<T>(T value)
    {
        return new Lazy<T>(() => value);
    }

    /// <summary>
    /// Activation is one-way: if any handler activated the mapped holder, the original is activated
    /// too. An inactive mapped holder never deactivates the original.
    /// </summary>
    protected static Action CreateActivationSync<T>(ActivatableHolder<T> original, Lazy<ActivatableHolder<T>> mapped)
    {
        return () =>
        {
            if (!mapped.IsValueCreated)
                return;
            if (mapped.Value.IsActive)
                original.Activate();
        };
    }

    /// <summary>
    /// Rewrites a real-side path to the alias side. Paths outside the real path are returned as
    /// they are. Example: with real path "/data" and alias path "/pub", "/data/a/b" drops the 5
    /// characters of "/data", giving "/a/b", then the leading slash, giving "a/b", and is rebuilt
    /// as "/pub" + "a/b" under the alias protocol.
    /// </summary>
    protected virtual NodePath ToAliasPath(NodePath path)
    {
        if (!IsRealPath(path))
            return path;
        // The real root itself maps to the alias path object, not a rebuilt copy, so callers get
        // PathMapping.AliasPath back by identity.
        if (IsRealRoot(path))
            return PathMapping.AliasPath;

        // Character-based removal is correct only because IsRealPath has already established that
        // FullPath starts with the real path.
        string relativePath = PathHelpers.TrimLeadingSlash(path.FullPath.Remove(0, PathMapping.RealPath.FullPath.Length));
        return NodePath.Create(AliasProtocol, new string[] { PathMapping.AliasPath.GetLocalPath(), relativePath });
    }

    /// <summary>
    /// Exact equality. Deeper paths under the real path go through the relative rewrite instead.
    /// </summary>
    protected virtual bool IsRealRoot(NodePath path)
    {
        return path.Equals(PathMapping.RealPath);
    }

    protected bool IsRealPath(NodePath path)
    {
        // IsWithin is assumed to include the path itself, which is why IsRealRoot is tested
        // separately after this check.
        return path.IsWithin(PathMapping.RealPath);
    }

    /// <summary>
    /// Copies a value a handler replaced on the alias-side arguments back to the inner provider's
    /// arguments. When the mapped arguments were never created (no handler), nothing is copied and
    /// the original value stands.
    /// </summary>
    protected static Action CreateValueSync<T>(ChangeArgs<T> original, Lazy<ChangeArgs<T>> mapped)
    {
        return () =>
        {
            if (!mapped.IsValueCreated)
                return;
            // The replacement is copied as given. A node set by a handler is not translated back
            // to a real-side node.
            if (mapped.Value.IsChanged)
                original.Value = mapped.Value.Value;
        };
    }

    /// <summary>
    /// The alias-side holder wraps the mapped node. Activation by any handler is carried back to
    /// the inner provider's holder.
    /// </summary>
    protected virtual void RaiseNodeActivation(object key, ActivatableHolder<VfsNode> e)
    {
        var args = new Lazy<ActivatableHolder<VfsNode>>(() => new ActivatableHolder<VfsNode>(ToAliasNode(e.Value)));
        RaiseEvent(key, args, CreateActivationSync(e, args));
    }

    protected virtual VfsNode ToAliasNode(VfsNode node)
    {
        return MapResult(() => node);
    }

    /// <summary>
    /// An optional transform can adjust the mapped arguments before handlers see them. Null means
    /// the identity transform. Only the node item is mapped; the second item is passed as it is.
    /// </summary>
    protected virtual void RaiseNodeTupleChange<TValue>(object key, ChangeArgs<Tuple<VfsNode, TValue>> e,
        Func<ChangeArgs<Tuple<VfsNode, TValue>>, ChangeArgs<Tuple<VfsNode, TValue>>> transform = null)
    {
        if (transform == null)
            transform = args => args;

        var mapped = new Lazy<ChangeArgs<Tuple<VfsNode, TValue>>>(() =>
            transform(new ChangeArgs<Tuple<VfsNode, TValue>>(Tuple.Create(ToAliasNode(e.Value.Item1), e.Value.Item2))));
        RaiseEvent(key, mapped, CreateValueSync(e, mapped));
    }

    /// <summary>
    /// Both nodes are read from the arguments when the event arrives, but mapped only if a handler
    /// is present.
    /// </summary>
    protected virtual void RaiseNodePairChange(object key, ChangeArgs<Tuple<VfsNode, VfsNode>> e)
    {
        VfsNode first = e.Value.Item1;
        VfsNode second = e.Value.Item2;
        var args = new Lazy<ChangeArgs<Tuple<VfsNode, VfsNode>>>(() =>
        {
            VfsNode mappedFirst = ToAliasNode(first);
            VfsNode mappedSecond = ToAliasNode(second);
            return new ChangeArgs<Tuple<VfsNode, VfsNode>>(Tuple.Create(mappedFirst, mappedSecond));
        });
        RaiseEvent(key, args, CreateValueSync(e, args));
    }

    protected virtual void RaiseNodeChange(object key, ChangeArgs<VfsNode> e)
    {
        var args = new Lazy<ChangeArgs<VfsNode>>(() => new ChangeArgs<VfsNode>(ToAliasNode(e.Value)));
        RaiseEvent(key, args, CreateValueSync(e, args));
    }

    protected virtual void RaiseNodeTupleActivation<TValue>(object key, ActivatableHolder<Tuple<VfsNode, TValue>> e)
    {
        var args = new Lazy<ActivatableHolder<Tuple<VfsNode, TValue>>>(() =>
            new ActivatableHolder<Tuple<VfsNode, TValue>>(Tuple.Create(ToAliasNode(e.Value.Item1), e.Value.Item2)));
        RaiseEvent(key, args, CreateActivationSync(e, args));
    }

    protected virtual void RaiseNodeTripleChange<TFirst, TSecond>(object key, ChangeArgs<Tuple<VfsNode, TFirst, TSecond>> e)
    {
        var args = new Lazy<ChangeArgs<Tuple<VfsNode, TFirst, TSecond>>>(() =>
            new ChangeArgs<Tuple<VfsNode, TFirst, TSecond>>(Tuple.Create(ToAliasNode(e.Value.Item1), e.Value.Item2, e.Value.Item3)));
        RaiseEvent(key, args, CreateValueSync(e, args));
    }

    protected virtual void RaiseNodeTripleActivation<TFirst, TSecond>(object key, ActivatableHolder<Tuple<VfsNode, TFirst, TSecond>> e)
    {
        var args = new Lazy<ActivatableHolder<Tuple<VfsNode, TFirst, TSecond>>>(() =>
            new ActivatableHolder<Tuple<VfsNode, TFirst, TSecond>>(Tuple.Create(ToAliasNode(e.Value.Item1), e.Value.Item2, e.Value.Item3)));
        RaiseEvent(key, args, CreateActivationSync(e, args));
    }

    /// <summary>
    /// Translates a node returned by the inner provider into its alias form. Null and detached
    /// nodes come back unchanged. A node whose path is already outside the real path also comes
    /// back as the same instance, so MapNode only sees nodes that actually move.
    /// </summary>
    protected virtual VfsNode MapResult(Func<VfsNode> factory)
    {
        VfsNode node = factory();
        // The null test must come first, because IsDetached reads node.Provider.
        if (node == null || IsDetached(node))
            return node;

        NodePath aliasPath = ToAliasPath(node.Path);
        // Uses ==, so whether an unchanged path is caught depends on how NodePath defines that
        // operator. When it is not caught, MapNode is called with a path equal to the node's own.
        if (aliasPath == node.Path)
            return node;
        return MapNode(node, aliasPath);
    }

    /// <summary>
    /// Forwards only while a Guard-wrapped call is in progress on this instance. Events the inner
    /// provider raises outside such a call are dropped. The mapped arguments are built lazily, so
    /// path and node translation costs nothing when no handler is registered for the key.
    /// </summary>
    protected virtual void RaiseEvent<TArgs>(object key, Lazy<TArgs> args, Action afterRaise = null) where TArgs : EventArgs
    {
        Action callback = afterRaise ?? (() => { });
        // Checked before the handler lookup, so an event raised outside any call never touches the
        // registry.
        if (!IsInsideCall())
            return;

        EventHandler<TArgs> handler = handlers.GetHandler<EventHandler<TArgs>>(key);
        if (handler == null)
            return;

        // Reading args.Value here creates the mapped arguments. The sync callback that follows
        // relies on IsValueCreated being true only from this point on.
        handler(this, args.Value);
        // Runs only after every handler has returned, so changes a handler made to the mapped
        // arguments are copied back to the inner provider's arguments in one step.
        callback();
    }

    protected virtual bool IsAliasPath(NodePath path)
    {
        return path.IsWithin(PathMapping.AliasPath);
    }

    /// <summary>
    /// Rewrites an alias-side path to the real side. Null and the root both give NodePath.Root, and
    /// paths outside the alias path pass through unchanged. Under the alias, the leading segments
    /// that make up the alias path are dropped and the rest are appended to the real path. Example:
    /// "/pub/a/b" with alias "/pub" keeps "a", "b" and yields "/data/a/b".
    /// </summary>
    protected virtual NodePath ToRealPath(NodePath path)
    {
        // Equals(path, null) is used rather than path == null, so this test never depends on an
        // overloaded operator.
        if (Equals(path, null) || path.Equals(NodePath.Root))
            return NodePath.Root;
        if (!IsAliasPath(path))
            return path;
        // Skip uses GetDepth of the alias path, so the segment count and the depth must be
        // measured the same way for the prefix to be removed exactly.
        return NodePath.Combine(PathMapping.RealPath, path.Segments.Skip(PathMapping.AliasPath.GetDepth()).ToArray());
    }

    /// <summary>
    /// Unsubscribes from the inner provider every forwarder whose key still has a handler. New
    /// delegates are built for this. Removal works because delegates to the same instance method on
    /// the same target compare equal.
    /// </summary>
    private void DetachForwarders()
    {
        IEnumerable<KeyValuePair<object, Delegate>> forwarders = handlers.GetHandlers()
            .Where(pair => pair.Value != null)
            .Select(pair => pair.Key)
            .Select(key => new KeyValuePair<object, Delegate>(key, CreateForwarder(key)));
        // Uses the field rather than the Provider property, so this keeps working after the
        // disposed flag is set.
        VfsProviderExtensions.DetachEventHandlers(provider, forwarders);
    }

    /// <summary>
    /// Every key passed to AddHandler in an event accessor must have an entry in
    /// forwarderFactories. A missing key makes the dictionary indexer throw KeyNotFoundException
    /// during Dispose.
    /// </summary>
    private Delegate CreateForwarder(object key)
    {
        return forwarderFactories[key](this);
    }

    /// <summary>
    /// An alias parent is swapped for its mount target before the inner provider sees it. Non-alias
    /// parents are passed through. The as-cast yields null when the mount target is not an
    /// Attachment.
    /// </summary>
    private Attachment ResolveTarget(Attachment parent)
    {
        if (!IsAliasPath(parent.Path))
            return parent;
        return VfsNodeExtensions.GetMountTarget(parent) as Attachment;
    }

    /// <summary>
    /// Each alias path is translated once and the array is fixed, so the query receives a stable
    /// sequence. Result nodes are mapped lazily as they are enumerated.
    /// </summary>
    private IEnumerable<VfsNode> MapNodes<T>(IEnumerable<NodePath> paths, Func<IEnumerable<NodePath>, IEnumerable<T>> query) where T : VfsNode
    {
        PathPair<NodePath, NodePath>[] pairs = paths.Select(path => new PathPair<NodePath, NodePath>(path, ToRealPath(path))).ToArray();
        return query(pairs.Select(pair => pair.RealPath)).Select(node => MapResult(() => node));
    }

    /// <summary>
    /// The inner query sees only real-side paths. Its result is mapped back to the alias side. The
    /// as-cast returns null, rather than throwing, when the mapped node is not a T.
    /// </summary>
    private T ResolveNode<T>(NodePath path, Func<NodePath, VfsNode> query) where T : class, VfsNode
    {
        NodePath realPath = ToRealPath(path);
        VfsNode node = query(realPath);
        return MapResult(() => node) as T;
    }

    private bool IsInsideCall()
    {
        // A depth of zero means no call through this wrapper is in progress on the current
        // counter, so events are not forwarded.
        return callDepth.Value > 0;
    }

    /// <summary>
    /// Guards operations that would create, link, connect or detach at the root. Only the path
    /// given by the caller is checked, before any mapping to the real side. The Rebex
    /// FileSystemException type is thrown so callers see the library's usual file system error.
    /// </summary>
    private void ThrowIfRoot(NodePath path)
    {
        if (path.IsRoot)
            throw new Rebex.IO.FileSystem.FileSystemException("Operation is not supported on the root node.");
    }

    /// <summary>
    /// Passes the inner arguments object itself. Handlers change it directly, and the sync copies
    /// it onto itself.
    /// </summary>
    private void ForwardContainerResolving(object sender, ChangeArgs<Attachment> e)
    {
        Lazy<ChangeArgs<Attachment>> args = ToLazy(e);
        RaiseEvent(SentinelKeys.LookupKey03, args, CreateValueSync(e, args));
    }

    private void ForwardContainerResolved(object sender, ChangeArgs<Attachment> e)
    {
        var args = new Lazy<ChangeArgs<Attachment>>(() =>
        {
            // Only the captured inner root is swapped for the linked root. Any other container,
            // and null, is forwarded in the original arguments.
            if (e.Value != null && ReferenceEquals(e.Value, AliasRootNode))
                return new ChangeArgs<Attachment>(GetLinkedRoot());
            return e;
        });
        RaiseEvent(SentinelKeys.LookupKey02, args, CreateValueSync(e, args));
    }

    private void ForwardChildrenListing(object sender, ActivatableHolder<IEnumerable<NodePath>> e)
    {
        // Paths are translated when the event arrives, even if no handler is registered, because
        // this happens outside the lazy factory.
        NodePath[] paths = e.Value.Select(ToAliasPath).ToArray();
        var args = new Lazy<ActivatableHolder<IEnumerable<NodePath>>>(() => new ActivatableHolder<IEnumerable<NodePath>>(paths));
        RaiseEvent(SentinelKeys.LookupKey04, args, CreateActivationSync(e, args));
    }

    private void ForwardChildrenListed(object sender, ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>> e)
    {
        ForwardListing(SentinelKeys.LookupKey05, e);
    }

    private void ForwardListing(object key, ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>> e)
    {
        // These Select calls are deferred. Translation happens each time a handler enumerates the
        // sequences, against the path mapping as it stands then. A null node list stays null.
        IEnumerable<NodePath> paths = e.Value.Item1.Select(ToAliasPath);
        IEnumerable<VfsNode> nodes = e.Value.Item2 == null ? null : e.Value.Item2.Select(ToAliasNode);
        var args = new Lazy<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>>(() =>
            new ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>(Tuple.Create(paths, nodes)));
        RaiseEvent(key, args, CreateValueSync(e, args));
    }

    private void ForwardChildrenLoaded(object sender, ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>> e)
    {
        ForwardListing(SentinelKeys.LookupKey06, e);
    }

    private void ForwardNodeCreating(object sender, ActivatableHolder<NodePath> e)
    {
        var args = new Lazy<ActivatableHolder<NodePath>>(() => new ActivatableHolder<NodePath>(ToAliasPath(e.Value)));
        RaiseEvent(SentinelKeys.LookupKey07, args, CreateActivationSync(e, args));
    }

    private void ForwardNodeCreated(object sender, ChangeArgs<Tuple<NodePath, VfsNode>> e)
    {
        ForwardCreation(SentinelKeys.LookupKey08, e);
    }

    private void ForwardCreation(object key, ChangeArgs<Tuple<NodePath, VfsNode>> e)
    {
        // Both the path and the node are translated. The same code serves the synchronous and
        // asynchronous creation events under different keys.
        var args = new Lazy<ChangeArgs<Tuple<NodePath, VfsNode>>>(() =>
            new ChangeArgs<Tuple<NodePath, VfsNode>>(Tuple.Create(ToAliasPath(e.Value.Item1), ToAliasNode(e.Value.Item2))));
        RaiseEvent(key, args, CreateValueSync(e, args));
    }

    private void ForwardNodeCreatedAsync(object sender, ChangeArgs<Tuple<NodePath, VfsNode>> e)
    {
        ForwardCreation(SentinelKeys.LookupKey09, e);
    }

    private void ForwardNodeRemoving(object sender, ActivatableHolder<VfsNode> e)
    {
        RaiseNodeActivation(SentinelKeys.LookupKey10, e);
    }

    private void ForwardNodeMoving(object sender, ChangeArgs<Tuple<VfsNode, bool>> e)
    {
        ForwardFlaggedNode(SentinelKeys.LookupKey11, e);
    }

    private void ForwardFlaggedNode(object key, ChangeArgs<Tuple<VfsNode, bool>> e)
    {
        var args = new Lazy<ChangeArgs<Tuple<VfsNode, bool>>>(() =>
            new ChangeArgs<Tuple<VfsNode, bool>>(Tuple.Create(ToAliasNode(e.Value.Item1), e.Value.Item2)));
        RaiseEvent(key, args, CreateValueSync(e, args));
    }

    private void ForwardNodeMoved(object sender, ChangeArgs<Tuple<VfsNode, bool>> e)
    {
        ForwardFlaggedNode(SentinelKeys.LookupKey12, e);
    }

    private void ForwardNodeRenaming(object sender, ActivatableHolder<VfsNode> e)
    {
        RaiseNodeActivation(SentinelKeys.LookupKey13, e);
    }

    private void ForwardNodeRenamed(object sender, ChangeArgs<VfsNode> e)
    {
        ForwardNodeChange(SentinelKeys.LookupKey14, e);
    }

    private void ForwardNodeChange(object key, ChangeArgs<VfsNode> e)
    {
        var args = new Lazy<ChangeArgs<VfsNode>>(() => new ChangeArgs<VfsNode>(ToAliasNode(e.Value)));
        RaiseEvent(key, args, CreateValueSync(e, args));
    }

    private void ForwardNodeCopying(object sender, ChangeArgs<VfsNode> e)
    {
        ForwardNodeChange(SentinelKeys.LookupKey15, e);
    }

    private void ForwardNodeCopied(object sender, ActivatableHolder<Tuple<string, VfsNode>> e)
    {
        // The string item is passed through untranslated. Only the node is mapped.
        var args = new Lazy<ActivatableHolder<Tuple<string, VfsNode>>>(() =>
        {
            VfsNode node = ToAliasNode(e.Value.Item2);
            return new ActivatableHolder<Tuple<string, VfsNode>>(Tuple.Create(e.Value.Item1, node));
        });
        RaiseEvent(SentinelKeys.LookupKey16, args, CreateActivationSync(e, args));
    }

    private void ForwardNodeLinking(object sender, ChangeArgs<Tuple<string, VfsNode>> e)
    {
        var args = new Lazy<ChangeArgs<Tuple<string, VfsNode>>>(() =>
        {
            VfsNode node = ToAliasNode(e.Value.Item2);
            return new ChangeArgs<Tuple<string, VfsNode>>(Tuple.Create(e.Value.Item1, node));
        });
        RaiseEvent(SentinelKeys.LookupKey17, args, CreateValueSync(e, args));
    }

    private void ForwardNodeLinked(object sender, ChangeArgs<Tuple<VfsNode, VfsNode>> e)
    {
        RaiseNodePairChange(SentinelKeys.LookupKey18, e);
    }

    private void ForwardNodeDeleting(object sender, ActivatableHolder<VfsNode> e)
    {
        RaiseNodeActivation(SentinelKeys.LookupKey19, e);
    }

    private void ForwardNodeDeleted(object sender, ChangeArgs<Tuple<VfsNode, NodePath>> e)
    {
        // The original arguments are handed on unchanged, with no path or node translation and no
        // sync callback.
        Lazy<ChangeArgs<Tuple<VfsNode, NodePath>>> args = ToLazy(e);
        RaiseEvent(SentinelKeys.LookupKey20, args, null);
    }

    private void ForwardNodeUpdating(object sender, ChangeArgs<Tuple<VfsNode, NodePath>> e)
    {
        // The node is forwarded as it is. Only the path is rewritten to the alias side.
        var args = new Lazy<ChangeArgs<Tuple<VfsNode, NodePath>>>(() =>
            new ChangeArgs<Tuple<VfsNode, NodePath>>(Tuple.Create(e.Value.Item1, ToAliasPath(e.Value.Item2))));
        RaiseEvent(SentinelKeys.LookupKey21, args, CreateValueSync(e, args));
    }

    private void ForwardNodeUpdated(object sender, ActivatableHolder<Tuple<VfsNode, VfsNode>> e)
    {
        ForwardNodePair(SentinelKeys.LookupKey22, e);
    }

    /// <summary>
    /// Same mapping as RaiseNodePairChange, but for holders. Activation is synced instead of value
    /// changes.
    /// </summary>
    private void ForwardNodePair(object key, ActivatableHolder<Tuple<VfsNode, VfsNode>> e)
    {
        VfsNode first = e.Value.Item1;
        VfsNode second = e.Value.Item2;
        var args = new Lazy<ActivatableHolder<Tuple<VfsNode, VfsNode>>>(() =>
        {
            VfsNode mappedFirst = ToAliasNode(first);
            VfsNode mappedSecond = ToAliasNode(second);
            return new ActivatableHolder<Tuple<VfsNode, VfsNode>>(Tuple.Create(mappedFirst, mappedSecond));
        });
        RaiseEvent(key, args, CreateActivationSync(e, args));
    }

    private void ForwardNodeReading(object sender, ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>> e)
    {
        // All three items are read before the lazy factory runs. The path and both nodes are then
        // translated together.
        NodePath path = e.Value.Item1;
        VfsNode source = e.Value.Item2;
        VfsNode target = e.Value.Item3;
        var args = new Lazy<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>>(() =>
        {
            VfsNode mappedSource = ToAliasNode(source);
            VfsNode mappedTarget = ToAliasNode(target);
            return new ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>(Tuple.Create(ToAliasPath(path), mappedSource, mappedTarget));
        });
        RaiseEvent(SentinelKeys.LookupKey23, args, CreateValueSync(e, args));
    }

    private void ForwardNodeRead(object sender, ChangeArgs<Tuple<VfsNode, VfsNode>> e)
    {
        RaiseNodePairChange(SentinelKeys.LookupKey24, e);
    }

    private void ForwardNodeWriting(object sender, ActivatableHolder<Tuple<VfsNode, VfsNode>> e)
    {
        ForwardNodePair(SentinelKeys.LookupKey25, e);
    }

    private void ForwardNodeWritten(object sender, ChangeArgs<Tuple<VfsNode, VfsNode>> e)
    {
        RaiseNodePairChange(SentinelKeys.LookupKey26, e);
    }

    private void ForwardNodeOpening(object sender, ChangeArgs<Tuple<VfsNode, VfsNode>> e)
    {
        RaiseNodePairChange(SentinelKeys.LookupKey27, e);
    }

    private void ForwardNodeOpened(object sender, ActivatableHolder<VfsNode> e)
    {
        RaiseNodeActivation(SentinelKeys.LookupKey28, e);
    }

    private void ForwardNodeClosing(object sender, ChangeArgs<VfsNode> e)
    {
        RaiseNodeChange(SentinelKeys.LookupKey29, e);
    }

    private void ForwardNodeClosed(object sender, ChangeArgs<VfsNode> e)
    {
        RaiseNodeChange(SentinelKeys.LookupKey30, e);
    }

    private void ForwardNodeLocking(object sender, ActivatableHolder<Tuple<VfsNode, FileContent>> e)
    {
        RaiseNodeTupleActivation(SentinelKeys.LookupKey31, e);
    }

    private void ForwardNodeLocked(object sender, ChangeArgs<Tuple<VfsNode, FileContent>> e)
    {
        RaiseNodeTupleChange(SentinelKeys.LookupKey33, e, null);
    }

    private void ForwardNodeUnlocking(object sender, ChangeArgs<VfsNode> e)
    {
        RaiseNodeChange(SentinelKeys.LookupKey35, e);
    }

    private void ForwardNodeUnlocked(object sender, ActivatableHolder<Tuple<VfsNode, NodeAttributes>> e)
    {
        RaiseNodeTupleActivation(SentinelKeys.LookupKey36, e);
    }

    private void ForwardNodeFlushing(object sender, ChangeArgs<Tuple<VfsNode, NodeAttributes>> e)
    {
        RaiseNodeTupleChange(SentinelKeys.LookupKey37, e, null);
    }

    private void ForwardNodeFlushed(object sender, ChangeArgs<VfsNode> e)
    {
        RaiseNodeChange(SentinelKeys.LookupKey38, e);
    }

    private void ForwardNodeSearching(object sender, ActivatableHolder<Tuple<VfsNode, string>> e)
    {
        RaiseNodeTupleActivation(SentinelKeys.LookupKey57, e);
    }

    private void ForwardNodeSearched(object sender, ChangeArgs<Tuple<VfsNode, string, object>> e)
    {
        RaiseNodeTripleChange(SentinelKeys.LookupKey58, e);
    }

    private void ForwardNodeSearchCompleted(object sender, ChangeArgs<Tuple<VfsNode, string, object>> e)
    {
        RaiseNodeTripleChange(SentinelKeys.LookupKey59, e);
    }

    private void ForwardNodeSeeking(object sender, ActivatableHolder<Tuple<VfsNode, string, object>> e)
    {
        RaiseNodeTripleActivation(SentinelKeys.LookupKey60, e);
    }

    private void ForwardNodeSeeked(object sender, ChangeArgs<Tuple<VfsNode, string, object>> e)
    {
        RaiseNodeTripleChange(SentinelKeys.LookupKey61, e);
    }

    private void ForwardNodeAttributeChanging(object sender, ChangeArgs<Tuple<VfsNode, string>> e)
    {
        RaiseNodeTupleChange(SentinelKeys.LookupKey62, e, null);
    }

    private void ForwardNodeSizing(object sender, ActivatableHolder<Tuple<VfsNode, FileTimes>> e)
    {
        RaiseNodeTupleActivation(SentinelKeys.LookupKey39, e);
    }

    private void ForwardNodeSized(object sender, ChangeArgs<Tuple<VfsNode, FileTimes>> e)
    {
        RaiseNodeTupleChange(SentinelKeys.LookupKey40, e, null);
    }

    private void ForwardNodeExpanding(object sender, ChangeArgs<VfsNode> e)
    {
        RaiseNodeChange(SentinelKeys.LookupKey41, e);
    }

    private void ForwardNodeExpanded(object sender, ActivatableHolder<VfsNode> e)
    {
        RaiseNodeActivation(SentinelKeys.LookupKey42, e);
    }

    private void ForwardNodeTruncating(object sender, ChangeArgs<Tuple<VfsNode, long>> e)
    {
        RaiseNodeTupleChange(SentinelKeys.LookupKey43, e, null);
    }

    private void ForwardNodeTruncated(object sender, ChangeArgs<Tuple<VfsNode, long>> e)
    {
        RaiseNodeTupleChange(SentinelKeys.LookupKey44, e, null);
    }

    private void ForwardNodeWatching(object sender, ActivatableHolder<VfsNode> e)
    {
        RaiseNodeActivation(SentinelKeys.LookupKey45, e);
    }

    private void ForwardNodeSetting(object sender, ChangeArgs<Tuple<VfsNode, NodeAttributes>> e)
    {
        RaiseNodeTupleChange(SentinelKeys.LookupKey46, e, null);
    }

    private void ForwardNodeSet(object sender, ChangeArgs<Tuple<VfsNode, NodeAttributes>> e)
    {
        RaiseNodeTupleChange(SentinelKeys.LookupKey47, e, null);
    }

    private void ForwardNodeReset(object sender, ActivatableHolder<VfsNode> e)
    {
        RaiseNodeActivation(SentinelKeys.LookupKey48, e);
    }

    private void ForwardNodeMounting(object sender, ChangeArgs<Tuple<VfsNode, FileTimes>> e)
    {
        RaiseNodeTupleChange(SentinelKeys.LookupKey49, e, null);
    }

    private void ForwardNodeMounted(object sender, ChangeArgs<Tuple<VfsNode, FileTimes>> e)
    {
        RaiseNodeTupleChange(SentinelKeys.LookupKey50, e, null);
    }

    private void ForwardNodeUnmounting(object sender, ActivatableHolder<VfsNode> e)
    {
        RaiseNodeActivation(SentinelKeys.LookupKey51, e);
    }

    private void ForwardNodeTransferring(object sender, ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>> e)
    {
        ForwardTransfer(SentinelKeys.LookupKey52, e);
    }

    /// <summary>
    /// The child list is materialized with ToArray, so each child is mapped once, however often
    /// handlers enumerate it. A null child list stays null.
    /// </summary>
    private void ForwardTransfer(object key, ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>> e)
    {
        var args = new Lazy<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>>(() =>
        {
            VfsNode node = ToAliasNode(e.Value.Item1);
            IEnumerable<VfsNode> children = e.Value.Item3 == null ? null : e.Value.Item3.Select(ToAliasNode).ToArray();
            return new ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>(Tuple.Create(node, e.Value.Item2, children));
        });
        RaiseEvent(key, args, CreateValueSync(e, args));
    }

    private void ForwardNodeTransferred(object sender, ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>> e)
    {
        ForwardTransfer(SentinelKeys.LookupKey53, e);
    }

    private void ForwardNodeRefreshing(object sender, ActivatableHolder<Tuple<VfsNode, AccessOptions>> e)
    {
        RaiseNodeTupleActivation(SentinelKeys.LookupKey54, e);
    }

    private void ForwardNodeValidating(object sender, ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>> e)
    {
        RaiseNodeTripleChange(SentinelKeys.LookupKey55, e);
    }

    private void ForwardNodeValidated(object sender, ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>> e)
    {
        RaiseNodeTripleChange(SentinelKeys.LookupKey56, e);
    }

    /// <summary>
    /// A node counts as detached when its provider reports this exact protocol string. MapResult
    /// then leaves it unmapped.
    /// </summary>
    private static bool IsDetached(VfsNode node)
    {
        return node.Provider.Protocol == "!!DETACHED!!";
    }

    /// <summary>
    /// The inner arguments are passed through untouched. The payload is an object, so there is no
    /// node to translate.
    /// </summary>
    private void ForwardNodeChanged(object sender, ActivatableHolder<object> e)
    {
        RaiseEvent(SentinelKeys.LookupKey01, new Lazy<ActivatableHolder<object>>(() => e), null);
    }
}
