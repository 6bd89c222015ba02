/*
 * Routes each provider operation to a backing provider chosen from a path. The constructor takes a
 * path cache and a resolver from the wrapped provider, building new ones when either is null.
 * FindProviderWithIndex rewrites the path through the cache until no further rewrite applies.
 * FindProvider then asks the resolver for the provider of that rewritten path, or falls back to
 * Inner when the path came back as the same object. All calls except MoveNodeToPath forward the
 * caller's original arguments unchanged to the chosen provider.
 */
using System;
using System.Collections.Generic;

class PathRoutingProvider : FileSystemProxy
{
    /// <summary>
    /// Message of the ArgumentException the constructor throws when the wrapped provider does not
    /// implement IScriptContext.
    /// </summary>
    private const string EXPECTED_VFS_PROVIDER_WITH_I_VFS_PROVIDER_LIFECYCLE_SERVICES = "Expected vfs provider with IVfsProviderLifecycleServices support";

    /// <summary>
    /// Path cache read by FindProviderWithIndex; set once in the constructor.
    /// </summary>
    private readonly NodeCache m_VfsProviderLifecycleServices;

    /// <summary>
    /// Maps a rewritten path to a provider. It is not readonly because AttachResolver replaces it
    /// and ApplyResolver combines into it.
    /// </summary>
    private INodeQuery m_LifecycleContext;

    public PathRoutingProvider(IDocumentEvents vfsProvider)
        : base(vfsProvider)
    {
        // A provider lacking IScriptContext is rejected here. Reparent goes through this
        // constructor, so it rejects such providers the same way.
        if(!(vfsProvider is IScriptContext efsProvider)) {
            throw new ArgumentException(EXPECTED_VFS_PROVIDER_WITH_I_VFS_PROVIDER_LIFECYCLE_SERVICES);
        }

        // Null from either getter is replaced with a new instance, so FindProvider and
        // FindProviderWithIndex use both fields without null checks.
        this.m_VfsProviderLifecycleServices = efsProvider.GetExtents() ??
                                       new NodeCache();
        this.m_LifecycleContext = efsProvider.GetResolver() ?? new ProviderResolver();
    }
    
    public override INode SelectNode(INodePath vfsPath)
    {
        this.EnsureNotDisposed();
        // The explicit cast throws InvalidCastException if the chosen provider does not implement
        // INodeResolver.
        return ((INodeResolver)this.FindProvider(vfsPath)).SelectNode(vfsPath);
    }

    public override T SelectNode<T>(INodePath vfsPath)
    {
        this.EnsureNotDisposed();
        return ((INodeResolver)this.FindProvider(vfsPath)).SelectNode<T>(vfsPath);
    }

    /// <summary>
    /// The rewritten path only picks the provider; callers still pass their own path to it. The !=
    /// here compares interface references. If /a is rewritten to /b, Item2 is a different object
    /// and the resolver's provider for /b is used. If the cache hands back the same object, the
    /// call goes to Inner.
    /// </summary>
    private IDocument FindProvider(INodePath vfsPath)
    {
        var resultWithIndex = this.FindProviderWithIndex(vfsPath);

        if (resultWithIndex.Item2 != vfsPath)
        {
            return this.m_LifecycleContext.FindProviderForPath(resultWithIndex.Item2);
        }

        return this.Inner;
    }

    /// <summary>
    /// The loop runs at least once and feeds each returned path back into TryResolvePath, stopping
    /// at the first reply whose flag is false. The returned flag is therefore always false. For
    /// example, if /a comes back as /b with the flag set, the next call gets /b, and its
    /// flag-cleared reply is the result.
    /// </summary>
    private Tuple<bool, INodePath> FindProviderWithIndex(INodePath vfsPath)
    {
        var result = Tuple.Create(false, vfsPath);

        do
        {
            result = this.m_VfsProviderLifecycleServices.TryResolvePath(result.Item2);
        } while (result.Item1);

        return result;
    }

    public override bool HasPath(INodePath vfsPath)
    {
        this.EnsureNotDisposed();
        return ((INodeResolver)this.FindProvider(vfsPath)).HasPath(vfsPath);
    }

    public override bool HasNode(INode vfsNode)
    {
        this.EnsureNotDisposed();
        // Node overloads route by the path GetNodePath derives from the node.
        return ((INodeResolver)this.FindProvider(VfsNodeExtensions.GetNodePath(vfsNode))).HasNode(vfsNode);
    }

    public override INode Create(INode parentNode, INode childNode)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(parentNode)).Create(parentNode, childNode);
    }

    public override INode Create(INodePath parentPath, INode childNode)
    {
        return this.FindProvider(parentPath).Create(parentPath, childNode);
    }

    public override INode FindChild(INode vfsParent, string childName)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(vfsParent)).FindChild(vfsParent, childName);
    }

    public override INode FindChildByPath(INodePath vfsParentPath, string childName)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(vfsParentPath).FindChildByPath(vfsParentPath, childName);
    }

    public override INode AddChild(INode sourceNode, INode destinationNode)
    {
        this.EnsureNotDisposed();
        // Adding routes by the destination node's path, not the source's.
        return this.FindProvider(VfsNodeExtensions.GetNodePath(destinationNode)).AddChild(sourceNode, destinationNode);
    }

    public override INode AddChildPath(INode sourceNode, INodePath destPath)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(destPath).AddChildPath(sourceNode, destPath);
    }

    public override INode AddChildByPath(INodePath sourcePath, INode destinationNode)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(destinationNode)).AddChildByPath(sourcePath, destinationNode);
    }

    public override INode MoveNode(INode sourceNode, INode destinationNode)
    {
        this.EnsureNotDisposed();
        // Moves route by where the node would end up. Moving node x into /d routes by /d/x, so the
        // provider picked for the destination performs the move.
        return this.FindProvider(destinationNode.FullPath.Append(sourceNode.FileName)).MoveNode(sourceNode, destinationNode);
    }

    public override INode MoveNodePath(INodePath sourcePath, INodePath destPath)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(destPath.Append(sourcePath.Name)).MoveNodePath(sourcePath, destPath);
    }

    public override INode MoveNodeFromPath(INodePath sourcePath, INode destinationNode)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(destinationNode.FullPath.Append(sourcePath.Name)).MoveNodeFromPath(sourcePath, destinationNode);
    }

    public override INode MoveNodeToPath(INode sourceNode, INodePath destPath)
    {
        this.EnsureNotDisposed();
        // Unlike the other moves, the chosen provider receives GetPrimaryLinkTarget(sourceNode) in
        // place of the node; routing still uses the node's own FileName.
        return this.FindProvider(destPath.Append(sourceNode.FileName)).MoveNodeToPath(VfsNodeExtensions.GetPrimaryLinkTarget(sourceNode), destPath);
    }

    public override INode RemoveNode(INode vfsNode)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(vfsNode)).RemoveNode(vfsNode);
    }

    public override INode RemoveNodePath(INodePath vfsPath)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(vfsPath).RemoveNodePath(vfsPath);
    }

    public override NodeInfo GetEntry(INodePath vfsPath, AccessOptions options)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(vfsPath).GetEntry(vfsPath, options);
    }

    public override NodeInfo GetNodeEntry(INode vfsNode, AccessOptions options)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(vfsNode)).GetNodeEntry(vfsNode, options);
    }

    public override INode SetEntry(INodePath vfsPath, NodeInfo info)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(vfsPath).SetEntry(vfsPath, info);
    }

    public override INode SetNodeEntry(INode vfsNode, NodeInfo info)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(vfsNode)).SetNodeEntry(vfsNode, info);
    }

    public override INode SetProperty(INode vfsNode, NodeAttributes attributes)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(vfsNode)).SetProperty(vfsNode, attributes);
    }

    public override INode SetPropertyByPath(INodePath vfsPath, NodeAttributes attributes)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(vfsPath).SetPropertyByPath(vfsPath, attributes);
    }

    public override long GetSize(INode vfsNode)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(vfsNode)).GetSize(vfsNode);
    }

    public override long GetSizeByPath(INodePath vfsPath)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(vfsPath).GetSizeByPath(vfsPath);
    }

    public override NodeAttributes GetProperty(INode vfsNode)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(vfsNode)).GetProperty(vfsNode);
    }

    public override NodeAttributes GetPropertyByPath(INodePath vfsPath)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(vfsPath).GetPropertyByPath(vfsPath);
    }

    public override FileTimes GetAttribute(INode vfsNode)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(vfsNode)).GetAttribute(vfsNode);
    }

    public override FileTimes GetAttributeByPath(INodePath vfsPath)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(vfsPath).GetAttributeByPath(vfsPath);
    }

    public override INode SetAttribute(INode vfsNode, FileTimes times)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(vfsNode)).SetAttribute(vfsNode, times);
    }

    public override INode SetAttributeByPath(INodePath vfsPath, FileTimes times)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(vfsPath).SetAttributeByPath(vfsPath, times);
    }

    public override IEnumerable<T> GetChildren<T>(INode vfsParent, SearchScope entryTypeFilter = SearchScope.Default2)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(vfsParent)).GetChildren<T>(vfsParent, entryTypeFilter);
    }

    public override IEnumerable<T> GetChildrenByPath<T>(INodePath vfsPath, SearchScope entryTypeFilter = SearchScope.Default2)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(vfsPath).GetChildrenByPath<T>(vfsPath, entryTypeFilter);
    }

    public override INodePath GetPath(INode vfsNode)
    {
        this.EnsureNotDisposed();
        return this.FindProvider(VfsNodeExtensions.GetNodePath(vfsNode)).GetPath(vfsNode);
    }

    public override void AttachResolver(INodeQuery lifecycleContext)
    {
        this.EnsureNotDisposed();
        // Replaces the resolver outright, so later routing ignores the previous one, including the
        // default set in the constructor.
        this.m_LifecycleContext = lifecycleContext;
        base.AttachResolver(lifecycleContext);
    }

    public override void ApplyResolver(INodeQuery lifecycleContext)
    {
        this.EnsureNotDisposed();
        // The combined resolver is kept here, while the base receives only the new one.
        this.m_LifecycleContext = this.m_LifecycleContext.Combine(lifecycleContext);
        base.ApplyResolver(lifecycleContext);
    }

    public override IDocumentEvents Reparent(IDocumentEvents vfsProvider)
    {
        this.EnsureNotDisposed();
        // The new instance takes its cache and resolver from the given provider; resolvers applied
        // to this instance are not carried over.
        return new PathRoutingProvider(vfsProvider);
    }
}
