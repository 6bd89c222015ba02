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
        aliasRootNode = vfsProvider.Root();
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

    public virtual T ReadExtendedProperty<T>(object target, string name)
    {
        ThrowIfDisposed();
        // Mount-source translation is applied before the store sees the target. A target that is
        // not a VfsNode reaches the store as null.
        VfsNode source = VfsNodeExtensions.GetMountSource(target as VfsNode);
        // The cast throws InvalidCastException when the inner provider does not implement
        // IPropertyStore.
        return Guard(() => ((IPropertyStore)Provider).ReadExtendedProperty<T>(source, name));
    }

    public virtual void WriteExtendedProperty<T>(object target, string name, T value)
    {
        ThrowIfDisposed();
        VfsNode source = VfsNodeExtensions.GetMountSource(target as VfsNode);
        // ToFunc turns the void call into a function so it can pass through Guard.
        Guard(FuncUtils.ToFunc(() => ((IPropertyStore)Provider).WriteExtendedProperty<T>(source, name, value)));
    }

    public virtual DirectoryNode CreateDirectoryNode(string name, Attachment parent, PropertyStore properties)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            // The parent is translated to its mount target before the inner call. MapChild still
            // receives the original alias parent so the result is re-parented on the alias side.
            Attachment target = ResolveTarget(parent);
            DirectoryNode node = Provider.CreateDirectoryNode(name, target, properties);
            return (DirectoryNode)MapChild(node, parent);
        });
    }

    public virtual DirectoryHandle CreateFileNode(string name, Attachment parent, PropertyStore properties)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            Attachment target = ResolveTarget(parent);
            DirectoryHandle node = Provider.CreateFileNode(name, target, properties);
            return (DirectoryHandle)MapChild(node, parent);
        });
    }

    public virtual Attachment CreateFolderEntry(string name, Attachment parent, PropertyStore properties)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            Attachment target = ResolveTarget(parent);
            Attachment node = Provider.CreateFolderEntry(name, target, properties);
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

    public virtual IEnumerable<VfsNode> GetChildren(IEnumerable<NodePath> paths)
    {
        ThrowIfDisposed();
        // ToArray forces the query and the node mapping, so the caller gets a fixed snapshot
        // instead of a sequence that re-runs against the inner provider.
        return Guard(() => MapNodes<VfsNode>(paths, ((INodeQuery)Provider).GetChildren)).ToArray();
    }

    public IEnumerable<T> GetChildren<T>(IEnumerable<NodePath> paths) where T : class, VfsNode
    {
        ThrowIfDisposed();
        // Cast<T> throws InvalidCastException if MapNode returns a node that is not a T.
        return Guard(() => MapNodes<T>(paths, ((INodeQuery)Provider).GetChildren<T>)).Cast<T>().ToArray();
    }

    public virtual VfsNode ExtractNode(NodePath path)
    {
        ThrowIfDisposed();
        return Guard(() => ResolveNode<VfsNode>(path, ((INodeQuery)Provider).ExtractNode));
    }

    public T ExtractNode<T>(NodePath path) where T : class, VfsNode
    {
        ThrowIfDisposed();
        return Guard(() => ResolveNode<T>(path, ((INodeQuery)Provider).ExtractNode<T>));
    }

    public virtual bool CanAdoptPath(NodePath path)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            // Only the translated path reaches the inner provider, which knows nothing of the
            // alias.
            NodePath realPath = ToRealPath(path);
            return ((INodeQuery)Provider).CanAdoptPath(realPath);
        });
    }

    public virtual bool CanAdoptNode(VfsNode node)
    {
        ThrowIfDisposed();
        return Guard(() => ((INodeQuery)Provider).CanAdoptNode(VfsNodeExtensions.GetMountSource(node)));
    }

    public virtual Attachment Root()
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            Attachment root = Provider.Root();
            return ReferenceEquals(root, AliasRootNode) ? GetLinkedRoot() : root;
        });
    }

    public virtual string Description
    {
        get
        {
            ThrowIfDisposed();
            return AliasProtocol;
        }
    }

    public virtual INodeInfo Children
    {
        get
        {
            ThrowIfDisposed();
            return Provider.Children;
        }
    }

    public virtual object Tag
    {
        get
        {
            ThrowIfDisposed();
            return Provider.Tag;
        }
        set
        {
            ThrowIfDisposed();
            Provider.Tag = value;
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

    public virtual VfsNode Child(VfsNode parentNode, string name)
    {
        ThrowIfDisposed();
        // Here the parent's path is tested, so naming a new node directly under the root is
        // refused.
        ThrowIfRoot(parentNode.Path);
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).Child(VfsNodeExtensions.GetMountSource(parentNode), name)));
    }

    public virtual VfsNode Child(NodePath parentPath, string name)
    {
        ThrowIfDisposed();
        ThrowIfRoot(parentPath);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(parentPath);
            return MapResult(() => ((IVfsProvider)Provider).Child(realPath, name));
        });
    }

    public virtual VfsNode Join(VfsNode node, VfsNode target)
    {
        ThrowIfDisposed();
        ThrowIfRoot(node.Path);
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).Join(
            VfsNodeExtensions.GetMountSource(node), VfsNodeExtensions.GetMountSource(target))));
    }

    public virtual VfsNode Join(VfsNode node, NodePath targetPath)
    {
        ThrowIfRoot(node.Path);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(targetPath);
            return MapResult(() => ((IVfsProvider)Provider).Join(VfsNodeExtensions.GetMountSource(node), realPath));
        });
    }

    public virtual VfsNode Join(NodePath path, VfsNode target)
    {
        ThrowIfDisposed();
        ThrowIfRoot(path);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return MapResult(() => ((IVfsProvider)Provider).Join(realPath, VfsNodeExtensions.GetMountSource(target)));
        });
    }

    public virtual VfsNode Move(VfsNode node, VfsNode target)
    {
        ThrowIfDisposed();
        ThrowIfRoot(node.Path);
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).Move(
            VfsNodeExtensions.GetMountSource(node), VfsNodeExtensions.GetMountSource(target))));
    }

    public virtual VfsNode Move(NodePath path, NodePath targetPath)
    {
        ThrowIfDisposed();
        ThrowIfRoot(path);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            // Both ends are translated independently. Either may lie outside the alias and pass
            // through unchanged.
            NodePath realTargetPath = ToRealPath(targetPath);
            return MapResult(() => ((IVfsProvider)Provider).Move(realPath, realTargetPath));
        });
    }

    public virtual VfsNode Move(NodePath path, VfsNode target)
    {
        ThrowIfDisposed();
        ThrowIfRoot(path);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return MapResult(() => ((IVfsProvider)Provider).Move(realPath, VfsNodeExtensions.GetMountSource(target)));
        });
    }

    public virtual VfsNode Move(VfsNode node, NodePath targetPath)
    {
        ThrowIfDisposed();
        ThrowIfRoot(node.Path);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(targetPath);
            return MapResult(() => ((IVfsProvider)Provider).Move(VfsNodeExtensions.GetMountSource(node), realPath));
        });
    }

    public virtual VfsNode DetachNode(VfsNode node)
    {
        ThrowIfDisposed();
        ThrowIfRoot(node.Path);
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).DetachNode(VfsNodeExtensions.GetMountSource(node))));
    }

    public virtual VfsNode DetachByPath(NodePath path)
    {
        ThrowIfDisposed();
        ThrowIfRoot(path);
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return MapResult(() => ((IVfsProvider)Provider).DetachByPath(realPath));
        });
    }

    /// <summary>
    /// The content handle comes back from the inner provider as it is, with no node mapping.
    /// </summary>
    public virtual FileContent Lookup(NodePath path, AccessOptions options)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return ((IVfsProvider)Provider).Lookup(realPath, options);
        });
    }

    public virtual FileContent Lookup(VfsNode node, AccessOptions options)
    {
        ThrowIfDisposed();
        return Guard(() => ((IVfsProvider)Provider).Lookup(VfsNodeExtensions.GetMountSource(node), options));
    }

    public virtual VfsNode SetContent(NodePath path, FileContent content)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return MapResult(() => ((IVfsProvider)Provider).SetContent(realPath, content));
        });
    }

    public virtual VfsNode SetContent(VfsNode node, FileContent content)
    {
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).SetContent(VfsNodeExtensions.GetMountSource(node), content)));
    }

    public virtual VfsNode Insert(VfsNode node, NodeAttributes attributes)
    {
        ThrowIfDisposed();
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).Insert(VfsNodeExtensions.GetMountSource(node), attributes)));
    }

    public virtual VfsNode Insert(NodePath path, NodeAttributes attributes)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return MapResult(() => ((IVfsProvider)Provider).Insert(realPath, attributes));
        });
    }

    public virtual long GetLength(VfsNode node)
    {
        ThrowIfDisposed();
        return Guard(() => ((IVfsProvider)Provider).GetLength(VfsNodeExtensions.GetMountSource(node)));
    }

    public virtual long GetLengthByPath(NodePath path)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return ((IVfsProvider)Provider).GetLengthByPath(realPath);
        });
    }

    public virtual NodeAttributes GetAttributes(VfsNode node)
    {
        ThrowIfDisposed();
        return Guard(() => ((IVfsProvider)Provider).GetAttributes(VfsNodeExtensions.GetMountSource(node)));
    }

    public virtual NodeAttributes GetAttributesByPath(NodePath path)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return ((IVfsProvider)Provider).GetAttributesByPath(realPath);
        });
    }

    public virtual FileTimes Resolve(VfsNode node)
    {
        ThrowIfDisposed();
        return Guard(() => ((IVfsProvider)Provider).Resolve(VfsNodeExtensions.GetMountSource(node)));
    }

    public virtual FileTimes Resolve(NodePath path)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return ((IVfsProvider)Provider).Resolve(realPath);
        });
    }

    public virtual VfsNode Attach(VfsNode node, FileTimes times)
    {
        ThrowIfDisposed();
        return Guard(() => MapResult(() => ((IVfsProvider)Provider).Attach(VfsNodeExtensions.GetMountSource(node), times)));
    }

    public virtual VfsNode Attach(NodePath path, FileTimes times)
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return MapResult(() => ((IVfsProvider)Provider).Attach(realPath, times));
        });
    }

    public virtual IEnumerable<T> GetChildren<T>(VfsNode node, NodeKind kind = NodeKind.All) where T : class, VfsNode
    {
        ThrowIfDisposed();
        // The result is deferred. Each child is mapped when the caller enumerates it, and the cast
        // throws InvalidCastException if the mapped node is not a T.
        return Guard(() => ((IVfsProvider)Provider).GetChildren<T>(VfsNodeExtensions.GetMountSource(node), kind)
            .Select(child => (T)MapResult(() => child)));
    }

    public virtual IEnumerable<T> GetChildrenByPath<T>(NodePath path, NodeKind kind = NodeKind.All) where T : class, VfsNode
    {
        ThrowIfDisposed();
        return Guard(() =>
        {
            NodePath realPath = ToRealPath(path);
            return ((IVfsProvider)Provider).GetChildrenByPath<T>(realPath, kind)
                .Select(child => (T)MapResult(() => child));
        });
    }

    public virtual NodePath ToNode(VfsNode node)
    {
        ThrowIfDisposed();
        // The inner provider returns a real-side path, which is rewritten so callers never see the
        // real location.
        return Guard(() => ToAliasPath(Provider.ToNode(VfsNodeExtensions.GetMountSource(node))));
    }

    public event EventHandler<ActivatableHolder<object>> Changed
    {
        add
        {
            ThrowIfDisposed();
            // Registers the caller's handler under this key. The lambda attaches this instance's
            // forwarder to the inner provider; the registry decides when it runs. The same key is
            // used by the raise path and by the dispose-time detach.
            handlers.AddHandler(SentinelKeys.LookupKey01, value, () => Provider.Changed += ForwardNodeChanged);
        }

        remove
        {
            ThrowIfDisposed();
            // Must pass the same key and forwarder method as add, or the inner subscription is
            // left behind.
            handlers.RemoveHandler(SentinelKeys.LookupKey01, value, () => Provider.Changed -= ForwardNodeChanged);
        }
    }

    public event EventHandler<ChangeArgs<Attachment>> Resolving
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey03, value, () => Provider.Resolving += ForwardContainerResolving);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey03, value, () => Provider.Resolving -= ForwardContainerResolving);
        }
    }

    public event EventHandler<ChangeArgs<Attachment>> Resolved
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey02, value, () => Provider.Resolved += ForwardContainerResolved);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey02, value, () => Provider.Resolved -= ForwardContainerResolved);
        }
    }

    public event EventHandler<ActivatableHolder<IEnumerable<NodePath>>> ChildrenListed
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey04, value, () => Provider.ChildrenListed += ForwardChildrenListing);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey04, value, () => Provider.ChildrenListed -= ForwardChildrenListing);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> ChildrenSorted
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey05, value, () => Provider.ChildrenSorted += ForwardChildrenListed);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey05, value, () => Provider.ChildrenSorted -= ForwardChildrenListed);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> BatchChanged
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey06, value, () => Provider.BatchChanged += ForwardChildrenLoaded);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey06, value, () => Provider.BatchChanged -= ForwardChildrenLoaded);
        }
    }

    public event EventHandler<ActivatableHolder<NodePath>> KeyAdded
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey07, value, () => Provider.KeyAdded += ForwardNodeCreating);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey07, value, () => Provider.KeyAdded -= ForwardNodeCreating);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> EntryAdded
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey08, value, () => Provider.EntryAdded += ForwardNodeCreated);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey08, value, () => Provider.EntryAdded -= ForwardNodeCreated);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> EntryRemoved
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey09, value, () => Provider.EntryRemoved += ForwardNodeCreatedAsync);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey09, value, () => Provider.EntryRemoved -= ForwardNodeCreatedAsync);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ValueAdded
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey10, value, () => Provider.ValueAdded += ForwardNodeRemoving);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey10, value, () => Provider.ValueAdded -= ForwardNodeRemoving);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> ValueChanging
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey11, value, () => Provider.ValueChanging += ForwardNodeMoving);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey11, value, () => Provider.ValueChanging -= ForwardNodeMoving);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> ValueChanged
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey12, value, () => Provider.ValueChanged += ForwardNodeMoved);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey12, value, () => Provider.ValueChanged -= ForwardNodeMoved);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ValueRemoved
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey13, value, () => Provider.ValueRemoved += ForwardNodeRenaming);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey13, value, () => Provider.ValueRemoved -= ForwardNodeRenaming);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ValuesReset
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey14, value, () => Provider.ValuesReset += ForwardNodeRenamed);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey14, value, () => Provider.ValuesReset -= ForwardNodeRenamed);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemAdded
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey15, value, () => Provider.ItemAdded += ForwardNodeCopying);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey15, value, () => Provider.ItemAdded -= ForwardNodeCopying);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> EntryChanged
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey16, value, () => Provider.EntryChanged += ForwardNodeCopied);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey16, value, () => Provider.EntryChanged -= ForwardNodeCopied);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<string, VfsNode>>> EntryRenamed
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey17, value, () => Provider.EntryRenamed += ForwardNodeLinking);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey17, value, () => Provider.EntryRenamed -= ForwardNodeLinking);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairAdded
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey18, value, () => Provider.PairAdded += ForwardNodeLinked);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey18, value, () => Provider.PairAdded -= ForwardNodeLinked);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ItemRemoved
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey19, value, () => Provider.ItemRemoved += ForwardNodeDeleting);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey19, value, () => Provider.ItemRemoved -= ForwardNodeDeleting);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> RecordUpdated
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey20, value, () => Provider.RecordUpdated += ForwardNodeDeleted);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey20, value, () => Provider.RecordUpdated -= ForwardNodeDeleted);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> RecordDeleted
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey21, value, () => Provider.RecordDeleted += ForwardNodeUpdating);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey21, value, () => Provider.RecordDeleted -= ForwardNodeUpdating);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> PairChanged
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey22, value, () => Provider.PairChanged += ForwardNodeUpdated);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey22, value, () => Provider.PairChanged -= ForwardNodeUpdated);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> TripleChanged
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey23, value, () => Provider.TripleChanged += ForwardNodeReading);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey23, value, () => Provider.TripleChanged -= ForwardNodeReading);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairAdded2
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey24, value, () => Provider.PairAdded2 += ForwardNodeRead);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey24, value, () => Provider.PairAdded2 -= ForwardNodeRead);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> PairRemoved
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey25, value, () => Provider.PairRemoved += ForwardNodeWriting);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey25, value, () => Provider.PairRemoved -= ForwardNodeWriting);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairReplaced
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey26, value, () => Provider.PairReplaced += ForwardNodeWritten);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey26, value, () => Provider.PairReplaced -= ForwardNodeWritten);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairCleared
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey27, value, () => Provider.PairCleared += ForwardNodeOpening);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey27, value, () => Provider.PairCleared -= ForwardNodeOpening);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ItemAdded2
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey28, value, () => Provider.ItemAdded2 += ForwardNodeOpened);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey28, value, () => Provider.ItemAdded2 -= ForwardNodeOpened);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemRemoved2
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey29, value, () => Provider.ItemRemoved2 += ForwardNodeClosing);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey29, value, () => Provider.ItemRemoved2 -= ForwardNodeClosing);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemChanged
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey30, value, () => Provider.ItemChanged += ForwardNodeClosed);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey30, value, () => Provider.ItemChanged -= ForwardNodeClosed);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> EntryAdded2
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey31, value, () => Provider.EntryAdded2 += ForwardNodeLocking);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey31, value, () => Provider.EntryAdded2 -= ForwardNodeLocking);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> EntryRemoved2
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey33, value, () => Provider.EntryRemoved2 += ForwardNodeLocked);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey33, value, () => Provider.EntryRemoved2 -= ForwardNodeLocked);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> StateChanged
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey35, value, () => Provider.StateChanged += ForwardNodeUnlocking);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey35, value, () => Provider.StateChanged -= ForwardNodeUnlocking);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>> Completed
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey36, value, () => Provider.Completed += ForwardNodeUnlocked);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey36, value, () => Provider.Completed -= ForwardNodeUnlocked);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> Progressed
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey37, value, () => Provider.Progressed += ForwardNodeFlushing);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey37, value, () => Provider.Progressed -= ForwardNodeFlushing);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> Started
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey38, value, () => Provider.Started += ForwardNodeFlushed);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey38, value, () => Provider.Started -= ForwardNodeFlushed);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, string>>> Failed
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey57, value, () => Provider.Failed += ForwardNodeSearching);
        }

        remove
        {
            // Optional capability. When the inner provider does not implement IIdentified, the
            // SetOwner, ReleaseOwner, GetOwner, TransformOwner and GetBackend methods become no-ops or
            // return null.
            ThrowIfDisposed();
            // Keeps the root node obtained at construction. Root and
            // ForwardContainerResolved compare by reference against it to decide when to
            // substitute the linked root.
            handlers.RemoveHandler(SentinelKeys.LookupKey57, value, () => Provider.Failed -= ForwardNodeSearching);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> ValueSet
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey58, value, () => Provider.ValueSet += ForwardNodeSearched);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey58, value, () => Provider.ValueSet -= ForwardNodeSearched);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> ValueUpdated
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey59, value, () => Provider.ValueUpdated += ForwardNodeSearchCompleted);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey59, value, () => Provider.ValueUpdated -= ForwardNodeSearchCompleted);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>> Rejected
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey60, value, () => Provider.Rejected += ForwardNodeSeeking);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey60, value, () => Provider.Rejected -= ForwardNodeSeeking);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> Cancelled
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey61, value, () => Provider.Cancelled += ForwardNodeSeeked);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey61, value, () => Provider.Cancelled -= ForwardNodeSeeked);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string>>> MessageReceived
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey62, value, () => Provider.MessageReceived += ForwardNodeAttributeChanging);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey62, value, () => Provider.MessageReceived -= ForwardNodeAttributeChanging);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, FileTimes>>> ItemAdded3
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey39, value, () => Provider.ItemAdded3 += ForwardNodeSizing);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey39, value, () => Provider.ItemAdded3 -= ForwardNodeSizing);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> ItemUpdated
    {
        // Idempotent: a second call returns without disposing anything again.
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey40, value, () => Provider.ItemUpdated += ForwardNodeSized);
        }

        remove
        {
            // The flag is set last, so members called during Dispose(true) do not trip
            // ThrowIfDisposed. It also means the flag stays false if cleanup throws, and a later
            // Dispose retries.
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey40, value, () => Provider.ItemUpdated -= ForwardNodeSized);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemRemoved3
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey41, value, () => Provider.ItemRemoved3 += ForwardNodeExpanding);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey41, value, () => Provider.ItemRemoved3 -= ForwardNodeExpanding);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> BatchCompleted
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey42, value, () => Provider.BatchCompleted += ForwardNodeExpanded);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey42, value, () => Provider.BatchCompleted -= ForwardNodeExpanded);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> ProgressChanged
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey43, value, () => Provider.ProgressChanged += ForwardNodeTruncating);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey43, value, () => Provider.ProgressChanged -= ForwardNodeTruncating);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> CountChanged
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey44, value, () => Provider.CountChanged += ForwardNodeTruncated);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey44, value, () => Provider.CountChanged -= ForwardNodeTruncated);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> Faulted
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey45, value, () => Provider.Faulted += ForwardNodeWatching);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey45, value, () => Provider.Faulted -= ForwardNodeWatching);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> StateChanged2
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey46, value, () => Provider.StateChanged2 += ForwardNodeSetting);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey46, value, () => Provider.StateChanged2 -= ForwardNodeSetting);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> Opened
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey47, value, () => Provider.Opened += ForwardNodeSet);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey47, value, () => Provider.Opened -= ForwardNodeSet);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> Closed
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey48, value, () => Provider.Closed += ForwardNodeReset);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey48, value, () => Provider.Closed -= ForwardNodeReset);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> Renamed
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey49, value, () => Provider.Renamed += ForwardNodeMounting);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey49, value, () => Provider.Renamed -= ForwardNodeMounting);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> Moved
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey50, value, () => Provider.Moved += ForwardNodeMounted);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey50, value, () => Provider.Moved -= ForwardNodeMounted);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> Deleted
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey51, value, () => Provider.Deleted += ForwardNodeUnmounting);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey51, value, () => Provider.Deleted -= ForwardNodeUnmounting);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> Copied
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey52, value, () => Provider.Copied += ForwardNodeTransferring);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey52, value, () => Provider.Copied -= ForwardNodeTransferring);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> Shared
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey53, value, () => Provider.Shared += ForwardNodeTransferred);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey53, value, () => Provider.Shared -= ForwardNodeTransferred);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, AccessOptions>>> Flagged
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey54, value, () => Provider.Flagged += ForwardNodeRefreshing);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey54, value, () => Provider.Flagged -= ForwardNodeRefreshing);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> NodeAdded
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey55, value, () => Provider.NodeAdded += ForwardNodeValidating);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey55, value, () => Provider.NodeAdded -= ForwardNodeValidating);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> NodeRemoved
    {
        add
        {
            ThrowIfDisposed();
            handlers.AddHandler(SentinelKeys.LookupKey56, value, () => Provider.NodeRemoved += ForwardNodeValidated);
        }

        remove
        {
            ThrowIfDisposed();
            handlers.RemoveHandler(SentinelKeys.LookupKey56, value, () => Provider.NodeRemoved -= ForwardNodeValidated);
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
    public virtual void MarkDisposed()
    {
    }

    public virtual void SetOwner(IFilterStage stage)
    {
        if (identified != null)
            identified.SetOwner(stage);
    }

    public virtual void ReleaseOwner(IFilterStage stage)
    {
        if (identified != null)
            identified.ReleaseOwner(stage);
    }

    /// <summary>
    /// Returns null rather than throwing when no IIdentified is available, so callers must handle
    /// null.
    /// </summary>
    public virtual IFilterStage GetOwner()
    {
        if (identified == null)
            return null;
        return identified.GetOwner();
    }

    public virtual void TransformOwner(Func<IFilterStage, IFilterStage> filter)
    {
        if (identified != null)
            identified.TransformOwner(filter);
    }

    /// <summary>
    /// Returns null rather than throwing when the inner provider lacks IIdentified.
    /// </summary>
    public virtual NodeRegistry2 GetBackend()
    {
        if (identified == null)
            return null;
        return identified.GetBackend();
    }

    public override string ToString()
    {
        // Reads Protocol and PathMapping, both of which throw ObjectDisposedException once the
        // instance is disposed.
        return StringFormatter.Format(
            "Vfs(AliasPath)Provider: {0} Protocol: {1}, AliasProtocol: {2}, PathMapping: {3}",
            new object[] { GetType().Name, Description, AliasProtocol, PathMapping });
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
        return path.IsUnder(PathMapping.RealPath);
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
        return path.IsUnder(PathMapping.AliasPath);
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
        return NodePath.Combine(PathMapping.RealPath, path.Parts.Skip(PathMapping.AliasPath.PartCount()).ToArray());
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
        return node.Provider.Description == "!!DETACHED!!";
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
