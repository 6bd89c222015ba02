using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Base of nodes that stand for another node under their own alias path.
/// </summary>
internal abstract class VfsNodeBase : INode, IEnumerable<INode>, IEnumerable, IPipeline, INodeBuilder, IEquatable<VfsNodeBase>
{
    /// <summary>
    /// Can be null; the provider then must come from the fileSystem argument or the constructor
    /// throws.
    /// </summary>
    private readonly INode parent;             // parent node
    private readonly IPipeline pipeline;       // virtual behavior of referenced node
    /// <summary>
    /// Null when the inner node has no link behavior; GetTargetNode then returns the inner node.
    /// </summary>
    private readonly INodeBuilder builder;     // link of referenced node (maybe null)
    private readonly INode node;               // referenced node
    private readonly IDocument provider;       // target file system
    /// <summary>
    /// Set by Commit; FullPath then asks the provider once and stores the result.
    /// </summary>
    private bool pathDirty;            // whether aliasPath needs recalculation
    private INodePath aliasPath;             // path alias

    /// <summary>
    /// Not set by the constructor, so it starts null.
    /// </summary>
    private object cacheValue;            // custom property of the object

    // factories of wrapper nodes by node kind
    private static readonly Dictionary<SearchScope, Func<INode, INodePath, INode, IDocument, INode>> factories =
        new Dictionary<SearchScope, Func<INode, INodePath, INode, IDocument, INode>>()
        {
            { SearchScope.Directory, (node, path, parent, fileSystem) => new WrappedNode(node as IGroupNode, path, parent, fileSystem) },
            { SearchScope.File, (node, path, parent, fileSystem) => new WrappedAttribute(node as FileHandle, path, parent, fileSystem) },
            { SearchScope.Link, (node, path, parent, fileSystem) => new NodeWrapper(node as IParentNode, path, parent, fileSystem) }
        };

    #region constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="VfsNodeBase"/> class.
    /// </summary>
    /// <param name="node">A reference to a node.</param>
    /// <param name="path">A path for a new reference link</param>
    /// <param name="parent">Parent of a node.</param>
    /// <param name="fileSystem">File system object.</param>
    protected VfsNodeBase(INode node, INodePath path, INode parent, IDocument fileSystem)
    {
        // The argument name given here differs from the parameter name.
        if (node == null) throw new ArgumentNullException("vfsNode");

        if (path == null) throw new ArgumentNullException("aliasPath");

        this.node = node;
        this.AliasPath = path;
        this.parent = parent;
        // A null fileSystem with a null parent throws NullReferenceException.
        this.provider = fileSystem ?? parent.Provider;

        // Nodes without a pipeline get a no-op sink, so Flush, Reset, Apply and Commit never need
        // a null check.
        this.pipeline = node as IPipeline ?? NoOpSink.Instance;
        this.pathDirty = false;

        this.builder = node as INodeBuilder;
    }

    #endregion


    /// <inheritdoc/>
    public INodePath AliasPath
    {
        // Returns the stored path even while it is marked dirty; only FullPath recalculates.
        get => this.aliasPath;
        private set => this.aliasPath = value;
    }

    /// <inheritdoc/>
    public INode ContextNode => this.parent;

    /// <inheritdoc/>
    public bool Equals(VfsNodeBase other)
    {
        if (other == null)
            return false;

        // Same object is equal even if both paths are null.
        if (ReferenceEquals(this, other))
            return true;

        // Two wrappers of different inner nodes are equal when they share a path.
        return object.Equals(this.AliasPath, other.AliasPath);
    }

    /// <inheritdoc/>
    public void Flush() => this.pipeline.Flush();

    /// <inheritdoc/>
    public void Reset() => this.pipeline.Reset();

    /// <inheritdoc/>
    public void Apply(IDocument fileSystem) => this.pipeline.Apply(fileSystem);

    /// <inheritdoc/>
    public void Commit()
    {
        // Marked before the inner commit, so a commit that throws still leaves the path to be
        // recalculated.
        this.pathDirty = true;
        this.pipeline.Commit();
    }

    /// <inheritdoc/>
    public IEnumerator<INode> GetEnumerator() => this.node.GetEnumerator();

    /// <inheritdoc/>
    IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)this.node).GetEnumerator();

    /// <inheritdoc/>
    public IDocument Provider => this.provider;

    /// <inheritdoc/>
    public string DisplayName => this.provider.DetachedName2;

    /// <inheritdoc/>
    public string FileName => this.AliasPath.Name;

    /// <inheritdoc/>
    public string Alias => this.AliasPath.ShortName;

    /// <inheritdoc/>
    public INodePath FullPath
    {
        // Not locked; two threads can both recalculate, and the last write is kept.
        get
        {
            // return a member variable if it need no recalculation
            if (!this.pathDirty)
                return this.AliasPath;

            // clear the flag before the calculation
            this.pathDirty = false;

            // otherwise deduce a new alias path
            // based on Path in the parent, and VirtualPath in this object
            this.AliasPath = this.Provider.GetPath(this);

            // return actual
            return this.AliasPath;
        }
    }

    /// <inheritdoc/>
    public SearchScope Kind => this.node.Kind;

    /// <inheritdoc/>
    public INode Parent => ContextNode;

    /// <inheritdoc/>
    public bool IsDirectory => this.node.IsDirectory;

    /// <inheritdoc/>
    public bool IsLoaded => this.AliasPath.IsAbsolute;

    /// <inheritdoc/>
    public bool IsFile => this.node.IsFile;

    /// <inheritdoc/>
    public bool IsMountPoint => this.node.IsMountPoint;

    /// <inheritdoc/>
    public long Size => this.Provider.GetSize(this);

    /// <inheritdoc/>
    public NodeAttributes Attributes => this.Provider.GetProperty(this);

    /// <inheritdoc/>
    public FileTimes Timestamps => this.Provider.GetAttribute(this);

    /// <inheritdoc/>
    public bool IsDirty => !this.Exists();

    /// <inheritdoc/>
    public object CacheValue
    {
        get => this.cacheValue;
        set => this.cacheValue = value;
    }

    /// <inheritdoc/>
    public IEnumerable<INode> GetChildren() => this.Provider.GetChildren<INode>(this, SearchScope.Default2);

    /// <inheritdoc/>
    public IEnumerable<INode> GetChildrenOfKind(SearchScope scope) => this.Provider.GetChildren<INode>(this, scope);

    /// <inheritdoc/>
    public NodeInfo OpenStream(AccessOptions options) => this.Provider.GetNodeEntry(this, options);

    /// <inheritdoc/>
    public INode Create() => this.Provider.Create(ContextNode, this);

    /// <inheritdoc/>
    public INode Clone() => this.Provider.RemoveNode(this);

    /// <inheritdoc/>
    public INode Rename(string name) => this.Provider.FindChild(this, name);

    /// <inheritdoc/>
    public INode MoveTo(INode target) => this.Provider.MoveNode(this, target);

    /// <inheritdoc/>
    public INode CopyTo(INode target) => this.Provider.AddChild(this, target);

    /// <inheritdoc/>
    public INode CreateFromStream(NodeInfo info) => this.Provider.SetNodeEntry(this, info);

    /// <inheritdoc/>
    public INode SetAttributes(NodeAttributes attributes) => this.Provider.SetProperty(this, attributes);

    /// <inheritdoc/>
    public INode SetTimestamps(FileTimes times) => this.Provider.SetAttribute(this, times);

    /// <inheritdoc/>
    public bool Exists() => ((INodeResolver)this.Provider).HasNode(this);

    /// <inheritdoc/>
    public INode Mount(IGroupNode group) => this;

    /// <inheritdoc/>
    public bool Search(Func<INode, bool> predicate) => this.node.Search(predicate);

    /// <inheritdoc/>
    public INodePath ResolveFullPath() => NodePathExtensions.GetNodePath(this);

    /// <summary>
    /// Gets the resolver.
    /// </summary>
    public IGenericAccessor LinkTarget => this.builder?.LinkTarget;

    /// <summary>
    /// Returns a referenced node. If a node is already a reference - returns the same node.
    /// </summary>
    /// <returns>Virtual node itself if not a link, or another node in a chain of linked nodes.</returns>
    public INode GetTargetNode() => this.builder != null ? this.builder.GetTargetNode() : this.node;

    /// <summary>
    /// Returns a prime (testing) node referencing the zeroth node in a chain.
    /// </summary>
    /// <returns>Effectively a node itself.</returns>
    public INode GetBaseNode() => this.node;

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        if (ReferenceEquals(this, obj))
            return true;

        // Wrappers of different kinds are never equal even with the same path.
        if (obj.GetType() != GetType())
            return false;

        return Equals((VfsNodeBase)obj);
    }

    /// <inheritdoc />
    public override string ToString() =>
        StringFormatter.Format("Path: {0}, Type: {1}", this.AliasPath, this.Kind);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // The hash depends only on the path, matching Equals; a path change during Commit changes
        // the hash of a node already kept in a hashed set.
        if (this.AliasPath == null)
            return 0;

        return this.AliasPath.GetHashCode();
    }
    /// <summary>
    /// Compare two <see cref="VfsNodeBase"/> objects based on <see cref="AliasPath"/>.
    /// </summary>
    /// <param name="left">First object to compare.</param>
    /// <param name="right">Second object to compare.</param>
    /// <returns>True if equals, false otherwise.</returns>
    public static bool operator ==(VfsNodeBase left, VfsNodeBase right) => object.Equals(left, right);


    /// <summary>
    /// Compare two <see cref="VfsNodeBase"/> objects based on <see cref="AliasPath"/>.
    /// </summary>
    /// <param name="left">First object to compare.</param>
    /// <param name="right">Second object to compare.</param>
    /// <returns>True if <i>left</i> and <i>right</i> differ; <c>false</c> otherwise.</returns>
    public static bool operator !=(VfsNodeBase left, VfsNodeBase right) => !object.Equals(left, right);

    #region creating a suitable reference object

    /// <summary>
    /// Creates a wrapper node of the kind of the given node under the given path.
    /// </summary>
    /// <param name="node">Node to wrap.</param>
    /// <param name="path">Path of the node to pass on to creation of a new replacement node.</param>
    /// <param name="parent">Parent of the node to pass on to creation of a new replacement node.</param>
    /// <param name="fileSystem">File system of the replacement node.</param>
    /// <param name="cloneLink">If clonning a virtual node is required.</param>
    /// <returns>The node itself if it already stands at the path and no cloning is required, a new wrapper node otherwise.</returns>
    public static INode CreateChecked(INode node, INodePath path, INode parent, IDocument fileSystem, bool cloneLink = false)
    {
        if (node == null)
            throw new ArgumentNullException("node");

        if (path == null) throw new ArgumentNullException("aliasPath");

        // A wrapper can never stand for the root path.
        if (path == INodePath.Root)
            throw new ArgumentException("aliasPath");

        // no copy required
        if (!cloneLink)
        {
            // Without cloning, a node already at the path is returned as is rather than wrapped.
            if (node.FullPath == path)
                return node;
        }

        // virtual nodes
        var refNode = node as INodeBuilder;
        // Link behavior is followed once so the wrapper holds the resolved node, not the builder.
        var referenced = refNode == null ? node : refNode.GetTargetNode();

        // we have a 'resolved' node, we're done here.
        return VfsNodeBase.factories[node.Kind](referenced, path, parent, fileSystem);
    }

    /// <inheritdoc />
    public NodeAttributeStore Extras => this.node.Extras;
    #endregion
}
