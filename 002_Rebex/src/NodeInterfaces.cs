/*
 * Contracts for a tree of nodes served by documents. INode describes one item (names, path, kind,
 * parent, size, attributes, times) and offers operations that return an INode. IGroupNode and
 * IParentNode add container and link-target members. IDocument acts as the provider: most of its
 * operations come in pairs taking either an INode or an INodePath, and it also creates nodes
 * through INodeFactory and finds them through INodeResolver. INodeQuery maps protocol strings to
 * IDocument providers, and IScriptContext holds a current query. IGenericAccessor and
 * IGenericMutator read and write named values of any type.
 */
using System;
using System.Collections;
using System.Collections.Generic;

internal interface IGenericAccessor
{
    T GetValue<T>(object target, string name);
    void SetValue<T>(object target, string name, T value);
}

/// <summary>
/// When SetValue is called with an INode target through this interface, the INode overload is
/// chosen because it is more specific than the inherited object overload, so the call returns a
/// node. Through a plain IGenericAccessor reference, the void object overload runs instead.
/// </summary>
internal interface IGenericMutator : IGenericAccessor
{
    INode SetValue<T>(INode node, string name, T value);
}

internal interface IClientProvider
{
    ISessionClient RootNode
    {
        get;
    }
}

internal interface IPropertyBagProvider
{
    IPropertyBag2 PropertyBag
    {
        get;
    }
}

internal interface IDocument : IGenericAccessor, INodeFactory, IDisposable, INodeResolver
{
    string DetachedName2
    {
        get;
    }
    ChildCollection Document
    {
        get;
    }
    object Tag
    {
        get;
        set;
    }
    /// <summary>
    /// The operations below each have node and INodePath forms; for example, MoveNode,
    /// MoveNodePath, MoveNodeFromPath and MoveNodeToPath cover every mix of source and target.
    /// </summary>
    INode Create(INode parentNode, INode childNode);
    INode Create(INodePath parentPath, INode childNode);
    INode FindChild(INode parent, string name);
    INode FindChildByPath(INodePath parentPath, string name);
    INode AddChild(INode parent, INode child);
    INode AddChildPath(INode parent, INodePath childPath);
    INode AddChildByPath(INodePath parentPath, INode child);
    INode MoveNode(INode source, INode target);
    INode MoveNodePath(INodePath sourcePath, INodePath targetPath);
    INode MoveNodeFromPath(INodePath sourcePath, INode target);
    INode MoveNodeToPath(INode source, INodePath targetPath);
    INode RemoveNode(INode node);
    INode RemoveNodePath(INodePath path);
    NodeInfo GetEntry(INodePath path, AccessOptions options);
    NodeInfo GetNodeEntry(INode node, AccessOptions options);
    INode SetEntry(INodePath path, NodeInfo info);
    INode SetNodeEntry(INode node, NodeInfo info);
    INode SetProperty(INode node, NodeAttributes attributes);
    INode SetPropertyByPath(INodePath path, NodeAttributes attributes);
    long GetSize(INode node);
    long GetSizeByPath(INodePath path);
    NodeAttributes GetProperty(INode node);
    NodeAttributes GetPropertyByPath(INodePath path);
    FileTimes GetAttribute(INode node);
    FileTimes GetAttributeByPath(INodePath path);
    INode SetAttribute(INode node, FileTimes times);
    INode SetAttributeByPath(INodePath path, FileTimes times);
    /// <summary>
    /// The scope defaults to SearchScope.Default2 (-1, all bits set), and the class constraint
    /// limits TNode to reference types that implement INode.
    /// </summary>
    IEnumerable<TNode> GetChildren<TNode>(INode node, SearchScope scope = SearchScope.Default2) where TNode : class, INode;
    IEnumerable<TNode> GetChildrenByPath<TNode>(INodePath path, SearchScope scope = SearchScope.Default2) where TNode : class, INode;
    INodePath GetPath(INode node);
}

internal interface IGroupNode : INode, IEnumerable<INode>, IEnumerable
{
    IEnumerable<IGroupNode> GetNodes();
    IEnumerable<FileHandle> GetLinks();
    INode ReplaceChild(INode child);
    IDocument GetOwnerKind();
}

/// <summary>
/// Adds a TargetNode and ResolveTarget; TryResolve and GetLinkState report through a LookupResult
/// instead of returning a node.
/// </summary>
internal interface IParentNode : INode, IEnumerable<INode>, IEnumerable
{
    INode TargetNode
    {
        get;
    }
    INode ResolveTarget();
    LookupResult TryResolve();
    LookupResult GetLinkState();
}

internal interface INode : IEnumerable<INode>, IEnumerable
{
    IDocument Provider
    {
        get;
    }
    string DisplayName
    {
        get;
    }
    string FileName
    {
        get;
    }
    string Alias
    {
        get;
    }
    INodePath FullPath
    {
        get;
    }
    /// <summary>
    /// Kind is a SearchScope, so a node's kind can be tested against a scope mask with &amp;.
    /// </summary>
    SearchScope Kind
    {
        get;
    }
    INode Parent
    {
        get;
    }
    bool IsDirectory
    {
        get;
    }
    bool IsLoaded
    {
        get;
    }
    bool IsFile
    {
        get;
    }
    bool IsMountPoint
    {
        get;
    }
    long Size
    {
        get;
    }
    NodeAttributes Attributes
    {
        get;
    }
    FileTimes Timestamps
    {
        get;
    }
    bool IsDirty
    {
        get;
    }
    object CacheValue
    {
        get;
        set;
    }
    NodeAttributeStore Extras
    {
        get;
    }
    IEnumerable<INode> GetChildren();
    IEnumerable<INode> GetChildrenOfKind(SearchScope scope);
    NodeInfo OpenStream(AccessOptions options);
    /// <summary>
    /// The mutating operations return an INode. Whether that is the same instance as the receiver
    /// is left to the implementation, so callers should keep the returned reference.
    /// </summary>
    INode Create();
    INode Clone();
    INode Rename(string newName);
    INode MoveTo(INode target);
    INode CopyTo(INode target);
    INode CreateFromStream(NodeInfo info);
    INode SetAttributes(NodeAttributes attributes);
    INode SetTimestamps(FileTimes times);
    bool Exists();
    INode Mount(IGroupNode group);
    bool Search(Func<INode, bool> predicate);
}

internal interface INodeFactory
{
    IParentNode CreateTextNode(string name, IGroupNode parent, NodeAttributeStore extras);
    FileHandle CreateAttributeNode(string name, IGroupNode parent, NodeAttributeStore extras);
    IGroupNode CreateElementNode(string name, IGroupNode parent, NodeAttributeStore extras);
}

internal interface INodeResolver
{
    IEnumerable<INode> SelectNodes(IEnumerable<INodePath> paths);
    IEnumerable<TNode> SelectNodes<TNode>(IEnumerable<INodePath> paths) where TNode : class, INode;
    INode SelectNode(INodePath path);
    TNode SelectNode<TNode>(INodePath path) where TNode : class, INode;
    bool HasPath(INodePath path);
    bool HasNode(INode node);
    IGroupNode GetRoot();
}

internal interface IPipeline
{
    void Flush();
    void Reset();
    void Apply(IDocument document);
    void Commit();
}

internal interface ITextFormatter2
{
    string GenerateName<T>(T value);
}

internal interface INodeBuilder
{
    INodePath ResolveFullPath();
    IGenericAccessor LinkTarget
    {
        get;
    }
    INode GetTargetNode();
    INode GetBaseNode();
}

internal interface IDisposableNode : IDisposable
{
    IDisposableNode ProviderAsSource
    {
        get;
    }
}

internal interface IDocumentVisitor
{
    void Attach(IDocumentEvents document);
}

internal interface IScriptContext
{
    void Refresh();
    void AttachResolver(INodeQuery query);
    void ApplyResolver(INodeQuery query);
    INodeQuery GetResolver();
    /// <summary>
    /// TransformResolver takes the same query-to-query function type as INodeQuery.Transform.
    /// </summary>
    void TransformResolver(Func<INodeQuery, INodeQuery> transform);
    NodeCache GetExtents();
}

internal interface INodeQuery
{
    bool IsAvailable
    {
        get;
    }
    IDocument FindProvider(string protocol);
    IDocument FindProvider(string protocol, IDocument fallback);
    IDocument FindProviderForNode(INode node);
    IDocument FindProviderForNode(INode node, IDocument fallback);
    IDocument FindProviderForPath(INodePath path);
    IDocument FindProviderForPath(INodePath path, IDocument fallback);
    IEnumerable<string> GetProtocols();
    IEnumerable<IDocument> GetProviders();
    /// <summary>
    /// WithProvider, WithoutProtocol, Combine and Transform return an INodeQuery instead of void;
    /// whether that is a new query or the receiver is not fixed by this interface.
    /// </summary>
    INodeQuery WithProvider(string protocol, IDocument provider);
    INodeQuery WithoutProtocol(string protocol);
    INodeQuery Combine(INodeQuery other);
    INodeQuery Transform(Func<INodeQuery, INodeQuery> transform);
}
