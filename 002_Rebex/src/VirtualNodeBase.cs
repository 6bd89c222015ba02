using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Rebex;
using Rebex.IO.FileSystem;

/// <summary>
/// Represents an abstract node in implementation of the Rebex.IO.FileSystem.
/// </summary>
internal abstract class VirtualNodeBase : INode, IEnumerable<INode>, IPipeline, INodeBuilder
{
	/// <summary>
	/// Exception message used for ArgumentException when an invalid node type is passed to the constructor.
	/// </summary>
	public const string InvalidNodeTypeMessage = "Invalid node type";

	/// <summary>
	/// Empty provider binding, used for reading the current binding.
	/// </summary>
	private static readonly ProviderBinding emptyBinding = new ProviderBinding();

	/// <summary>
	/// Accessor which stores values on the node itself.
	/// </summary>
	private static readonly IGenericMutator cachedAccessor = new CachedAccessor();

	/// <summary>
	/// Accessor which delegates all functionality to the node's provider.
	/// </summary>
	private static readonly IGenericMutator passThroughAccessor = new PassThroughAccessor();

	/// <summary>
	/// Holder of the node's attributes.
	/// </summary>
	private readonly ValueHolder<NodeAttributes> attributesHolder;

	/// <summary>
	/// Indicates whether the node is content detached.
	/// </summary>
	private readonly bool isContentDetached;

	/// <summary>
	/// Node name.
	/// </summary>
	private readonly string name;

	/// <summary>
	/// Node path container.
	/// </summary>
	private readonly ValueHolder<INodePath> pathHolder;

	/// <summary>
	/// Holder of the node's date and time information.
	/// </summary>
	private readonly ValueHolder<FileTimes> timesHolder;

	/// <summary>
	/// Type of the node.
	/// </summary>
	private readonly SearchScope kind;

	/// <summary>
	/// Current accessor.
	/// </summary>
	private IGenericMutator accessor;

	/// <summary>
	/// Indicates whether the accessor has to be updated.
	/// </summary>
	private bool accessorOutdated;

	/// <summary>
	/// Indicates whether the node has been flushed.
	/// </summary>
	private bool isFlushed;

	/// <summary>
	/// Provider binding of the node.
	/// </summary>
	private ProviderBinding binding;

	/// <summary>
	/// Extra meta information of the node.
	/// </summary>
	private NodeAttributeStore extras;

	/// <summary>
	/// User defined node context.
	/// </summary>
	private object cacheValue;

	/// <summary>
	/// When overridden in a derived class, resolves a node for the specified group.
	/// </summary>
	/// <param name="group">Group node to resolve the node for.</param>
	/// <returns>New instance of node</returns>
	protected abstract INode ResolveNode(IGroupNode group);

	/// <summary>
	/// Constructor where info is supplied as parameters.
	/// </summary>
	/// <param name="nodeName">Name of the node</param>
	/// <param name="nodeType">Specifies type of node</param>
	/// <param name="parent">Parent node - if this one is, for example, directory</param>
	/// <param name="vfs">Provider instance injected to path's operations</param>
	/// <param name="attrs">Attributes of the node. If not specified, new instance of it will be created.</param>
	/// <param name="isContentDetached">Whether it should be content detached.</param>
	/// <param name="dateTimeInfo">Time informations to be set to the node.</param>
	/// <param name="context">User defined node context.</param>
	protected VirtualNodeBase(string nodeName, SearchScope nodeType, INode parent, IDocument vfs, NodeAttributes attrs = null, bool isContentDetached = false, FileTimes dateTimeInfo = null, object context = null)
	{
		// The default value of the type is rejected, so every node has at least one type flag.
		if (nodeType == default(SearchScope))
			throw new ArgumentException( InvalidNodeTypeMessage, "nodeType" );

		// A null provider name is checked as an empty name; the name must be a simple name or the
		// constructor throws with the name as the message.
		if (!PathUtil.IsSimpleName( nodeName, ((vfs != null)?
			vfs.DetachedName2:
			null) ?? string.Empty )) throw new ArgumentException( nodeName, "nodeName" );

		INode parentNode = parent ?? DetachedNode.Instance;
		INode linkTarget = VfsNodeExtensions.GetPrimaryLinkTarget( parentNode );

		// Provider precedence: the given one, then the provider of the parent's primary link
		// target, then a new detached provider; without a parent the link target comes from the
		// detached instance.
		vfs = vfs ?? ((parent != null)? linkTarget.Provider : null) ?? new DetachedNode2();

		attrs =	attrs ?? new NodeAttributes( FileAttributes.Normal );
		this.attributesHolder = new ValueHolder<NodeAttributes>( attrs );
		this.name = nodeName;
		this.kind = nodeType;
		this.isContentDetached = isContentDetached;
		this.CacheValue = context;
		if (isContentDetached)
		{
			// A content detached node is always treated as a directory, whatever type was passed,
			// and is not linked to the parent's target.
			this.kind = SearchScope.tmz;
			linkTarget = null;
		}

		// The initial binding is installed with null as the expected value, so it succeeds only on
		// a fresh node.
		TrySwapBinding( new ProviderBinding( vfs, linkTarget ), null );

		dateTimeInfo = dateTimeInfo ?? new FileTimes( new Nullable<DateTime>(),
			new Nullable<DateTime>(),
			new Nullable<DateTime>() );

		this.timesHolder = new ValueHolder<FileTimes>( dateTimeInfo );
		// The path starts unresolved and is filled from the provider on the first read of
		// FullPath.
		this.pathHolder = new ValueHolder<INodePath>( INodePath.ess );
		// The accessor is chosen lazily on first access, because the provider decides whether the
		// node exists.
		this.accessorOutdated = true;
		this.isFlushed = false;

		this.Extras = new NodeAttributeStore();
	}

	/// <summary>
	/// Gets current accessor.
	/// </summary>
	protected IGenericMutator Accessor
	{
		get
		{
			// Every read updates the accessor while it is marked outdated, so callers always get
			// the one that matches the node's current state.
			if (this.accessorOutdated)
				UpdateAccessor();

			return this.accessor;
		}
	}

	/// <summary>
	/// Manages node's metadata
	/// </summary>
	public NodeAttributeStore Extras
	{
		get => this.extras;
		set => this.extras = value;
	}

	/// <summary>
	/// Flushes the node and updates its accessor.
	/// </summary>
	void IPipeline.Flush()
	{
		Flush();
		// The flag is set before the update so the update picks the pass-through accessor for a
		// node that is not content detached.
		this.isFlushed = true;
		UpdateAccessor();
	}

	/// <summary>
	/// Resets the node and updates its accessor.
	/// </summary>
	void IPipeline.Reset()
	{
		Reset();
		UpdateAccessor();
	}

	/// <summary>
	/// Binds the node to the specified provider.
	/// </summary>
	/// <param name="provider">Provider to bind the node to.</param>
	void IPipeline.Apply(IDocument provider) => Apply(provider);

	/// <summary>
	/// Commits the node and resets its path.
	/// </summary>
	void IPipeline.Commit()
	{
		Commit();
		// After a commit the stored path is reset, so the next FullPath read asks the provider
		// again.
		this.pathHolder.xkz( INodePath.ess );
	}

	/// <summary>
	/// Gets the provider of the node.
	/// </summary>
	public IDocument Provider => GetProvider();

	/// <summary>
	/// Gets attributes of the node.
	/// </summary>
	public NodeAttributes Attributes => ((IGenericAccessor)this.Accessor).GetValue< NodeAttributes >( this, "___Rebex.Vfs_Attributes___" );

	/// <summary>
	/// Gets a String representing the full path to node.
	/// </summary>
	public string Alias => this.FullPath.vbu;
	
	/// <summary>
	/// Gets the full path to node.
	/// </summary>
	public INodePath FullPath
	{
		get
		{
			// A resolved path is returned as stored; only an unresolved one triggers a provider
			// lookup, which is then cached.
			if (!this.pathHolder.rtt.vbw)
				return this.pathHolder.rtt;

			INodePath path = this.Provider.GetPath( this );
			SetPath( path );
			return this.pathHolder.rtt;
		}
	}

	/// <summary>
	/// Gets a boolean value that is the negation of IsEmpty.
	/// </summary>
	public bool IsDirty => !Exists();

	/// <summary>
	/// Returns true if the node is Directory, otherwise false.
	/// </summary>
	public bool IsDirectory => (this.Kind & SearchScope.tmz) != 0;

	/// <summary>
	/// Returns true if the node is File, otherwise false.
	/// </summary>
	public bool IsFile => (this.Kind & SearchScope.tmy) != 0;

	/// <summary>
	/// Returns true if the node type contains the mount point flag, otherwise false.
	/// </summary>
	public bool IsMountPoint => (this.Kind & SearchScope.tna) != 0;

	/// <summary>
	/// Gets a boolean value indicating whether current node is content detached.
	/// </summary>
	public bool IsLoaded => this.isContentDetached;

	/// <summary>
	/// Gets the length of the specified node.
	/// </summary>
	public long Size => this.Provider.GetSize( this );

	/// <summary>
	/// Gets the name of the node.
	/// </summary>
	public string FileName => this.name;

	/// <summary>
	/// Gets node creation and modification time.
	/// </summary>
	public FileTimes Timestamps => ((IGenericAccessor)this.Accessor).GetValue< FileTimes >( this, "___Rebex.Vfs____DateTimeInfo" );

	/// <summary>
	/// Gets the node the current node is bound to.
	/// </summary>
	public INode Parent => GetBinding().Node;

	/// <summary>
	/// Gets a String containing the provider's name.
	/// </summary>
	public string DisplayName => this.Provider.DetachedName2;

	/// <summary>
	/// Gets type of the node.
	/// </summary>
	public SearchScope Kind => this.kind;

	/// <summary>
	/// User defined node content.
	/// </summary>
	public object CacheValue
	{
		get => this.cacheValue;

		set => this.cacheValue = value;
	}

	/// <summary>
	/// Create node in local file system.
	/// </summary>
	/// <returns>The node returned by the provider.</returns>
	public INode Create() {
		// Creating needs a real binding target, so a node still bound to the detached node is
		// rejected.
		if( IsDetached() ) throw new FileSystemException("Operation on detached (lazy) node is not valid.");

		INode result = this.Provider.Create( this.Parent, this );
		UpdateAccessor();
		return result;
	}

	/// <summary>
	/// Returns the node obtained from the provider for this node.
	/// </summary>
	/// <returns>Node returned by the provider.</returns>
	public INode Clone() => this.Provider.RemoveNode( this );

	/// <summary>
	/// Returns a value indicating whether the node exists.
	/// </summary>
	/// <returns>False if node is detached, true if node is content detached, otherwise the provider's answer.</returns>
	public bool Exists()
	{
		// A detached node never exists; a content detached node always does, which makes
		// IsDirty false for it.
		if (IsDetached()) return false;
		else if (this.IsLoaded) return true;
		else return ((INodeResolver)this.Provider).HasNode( this );
	}

	/// <summary>
	/// Attaches the node to the specified group or resolves a node for it.
	/// </summary>
	/// <param name="group">Group node to attach to.</param>
	/// <returns>Currently selected node.</returns>
	public INode Mount(IGroupNode group)
	{
		if (TryAttach(group))
		{
			// After attaching, the cached path no longer matches the new location and is cleared.
			InvalidatePath();
			return this;
		}
		else return ResolveNode(group) as VirtualNodeBase;
	}

	/// <summary>
	/// Gets the provider's entry for the node.
	/// </summary>
	/// <param name="options">Access options.</param>
	public NodeInfo OpenStream(AccessOptions options) => this.Provider.GetNodeEntry( this, options );

	/// <summary>
	/// Moves node to another place.
	/// </summary>
	/// <param name="target">Target location of node.</param>
	/// <returns>Node with updated information and reflecting the changes in the underlying file system.</returns>
	public INode MoveTo(INode target) => this.Provider.MoveNode( this, target );

	/// <summary>
	/// Adds the node to the specified target.
	/// </summary>
	/// <param name="target">Target location of node.</param>
	/// <returns>Node returned by the provider.</returns>
	public INode CopyTo(INode target) => this.Provider.AddChild( this, target );

	/// <summary>
	/// Gets node with the specified name from the provider.
	/// </summary>
	/// <param name="newName">New name of the node.</param>
	/// <returns>Node with new name.</returns>
	public INode Rename(string newName) => this.Provider.FindChild( this, newName );

	/// <summary>
	/// Sets attributes to the node.
	/// </summary>
	/// <param name="attrs">New attributes of the node.</param>
	/// <returns>The node returned by the current accessor.</returns>
	public INode SetAttributes(NodeAttributes attrs)
	{
		// Reading Accessor may update the accessor field, so this compares the field before and
		// after the update; when it did not change, the value is also stored on the node before
		// the current accessor writes it.
		if (IsAccessorCurrent()) cachedAccessor.SetValue< NodeAttributes >( this, "___Rebex.Vfs_Attributes___", attrs );
		return this.Accessor.SetValue< NodeAttributes >( this, "___Rebex.Vfs_Attributes___", attrs );
	}

	/// <summary>
	/// Sets the provider's entry for the node.
	/// </summary>
	/// <param name="info">Entry information.</param>
	/// <returns>The node returned by the provider.</returns>
	public INode CreateFromStream(NodeInfo info) => this.Provider.SetNodeEntry( this, info );

	/// <summary>
	/// Sets new date and time meta-information of a created node.
	/// </summary>
	/// <param name="value">New data and time meta-informations.</param>
	/// <returns>The node returned by the current accessor.</returns>
	public INode SetTimestamps( FileTimes value )
	{
		// Same order as in SetAttributes: the value goes onto the node first when the accessor is
		// unchanged, then through the current accessor.
		if( IsAccessorCurrent() ) cachedAccessor.SetValue< FileTimes >( this, "___Rebex.Vfs____DateTimeInfo", value );
		return this.Accessor.SetValue< FileTimes >( this, "___Rebex.Vfs____DateTimeInfo", value );
	}

	/// <summary>
	/// Determines whether the current node and all nodes it contains meet the conditions of the specified visitor.
	/// </summary>
	/// <param name="visitor">The visitor delegate that defines the conditions to meet.</param>
	/// <returns>True, if the current node and every node it contains meet the conditions of the specified visitor, otherwise false.</returns>
	public bool Search( Func<INode, bool> visitor )
	{
		// A null visitor is rejected before any node is visited.
		if (visitor == null) throw new ArgumentNullException("visitor");

		if (!visitor( this )) return false;

		// Each child is checked the same way, depth first, and the search stops at the first node
		// the visitor rejects.
		return GetChildren().All( child => child.Search( visitor ) );
	}

	/// <summary>
	/// Returns an enumerator that iterates through all stored nodes.
	/// </summary>
	/// <returns>An IEnumerable that can be used to iterate through all child nodes.</returns>
	public IEnumerable<INode> GetChildren() => 
		this.Provider.GetChildren< INode >( this, SearchScope.Default2 );

	/// <summary>
	/// Returns an enumerator that iterates through all stored nodes.
	/// </summary>
	/// <param name="scope">Specifies the type of node to enumerate.</param>
	/// <returns>An IEnumerable that can be used to iterate through all child nodes that satisfy the query.</returns>
	public IEnumerable< INode > GetChildrenOfKind( SearchScope scope ) => this.Provider.GetChildren< INode >( this, scope );

	/// <summary>
	/// Returns an enumerator that iterates through child nodes.
	/// </summary>
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

	/// <summary>
	/// Returns an enumerator that iterates through child nodes.
	/// </summary>
	public IEnumerator< INode > GetEnumerator() => GetChildren().GetEnumerator();

	/// <summary>
	/// Retrieves node's path.
	/// </summary>
	/// <returns>Node path.</returns>
	INodePath INodeBuilder.ResolveFullPath()
	{
		INodePath path = this.pathHolder.rtt;
		if (!path.vbw)
			return path;

		return NodePathExtensions.GetNodePath( this );
	}

	/// <summary>
	/// Retrieves the accessor storing values on the node itself.
	/// </summary>
	IGenericAccessor INodeBuilder.LinkTarget => (IGenericAccessor)cachedAccessor;

	/// <summary>
	/// Retrieves the node itself.
	/// </summary>
	/// <returns>The node itself.</returns>
	INode INodeBuilder.GetTargetNode() => this;

	/// <summary>
	/// Retrieves the node itself.
	/// </summary>
	/// <returns>The node itself.</returns>
	INode INodeBuilder.GetBaseNode() => this;

	/// <summary>
	/// Try to compare node instances.
	/// </summary>
	/// <param name="obj">Instance to be compared with current one.</param>
	/// <returns>True if instances are equal, otherwise false.</returns>
	public override bool Equals( Object obj )
	{
		if (obj == null) return false;

		VirtualNodeBase current = this;
		Object candidate = obj;

		// Identity is checked first, which skips the path, attribute and time comparison for the
		// same instance.
		if (ReferenceEquals( current, candidate ))
			return true;

		VirtualNodeBase node = obj as VirtualNodeBase;

		if (node != null) return IsSameEntry( node );
		return false;
	}

	/// <summary>
	/// Gets the hash code of current node.
	/// </summary>
	public override int GetHashCode() => this.FullPath.GetHashCode();

	/// <summary>
	/// Returns the human readable string-representation of the node.
	/// </summary>
	/// <returns>The human readable API-specific string-representation of the node.</returns>
	public override string ToString() => StringFormatter.Format("Path: {0}, Type: {1}", new object[] { this.FullPath, this.Kind });

	/// <summary>
	/// Called when the node is committed. Does nothing by default.
	/// </summary>
	protected virtual void Commit() {}

	/// <summary>
	/// Called when the node is flushed. Does nothing by default.
	/// </summary>
	protected virtual void Flush() {}

	/// <summary>
	/// Binds the node to the specified provider and invalidates its path.
	/// </summary>
	/// <param name="provider">Provider to bind the node to.</param>
	protected virtual void Apply(IDocument provider)
	{
		ProviderBinding current = GetBinding();
		ProviderBinding replacement = new ProviderBinding(provider, current.Node);
		// The swap expects the binding read just before it, so it does nothing if another thread
		// changed the binding in between; the path is cleared either way.
		TrySwapBinding( replacement, current );

		InvalidatePath();
	}

	/// <summary>
	/// Tries to bind the node to the specified target node.
	/// </summary>
	/// <param name="target">Target node.</param>
	/// <returns>True if the node is or became bound to the target, otherwise false.</returns>
	protected virtual bool TryAttach(INode target)
	{
		ProviderBinding current = GetBinding();

		// Comparison is by reference to the shared detached instance, not by Equals.
		if (current.Node != null && !ReferenceEquals( current.Node, DetachedNode.Instance ))
			return current.Node.Equals( target );

		// Only a node still bound to the detached node, or a content detached node bound to no
		// node, can take a new target; a node already bound elsewhere just reports whether that
		// binding equals the target.
		ProviderBinding newContainer = new ProviderBinding( target.Provider, target );
		bool result = TrySwapBinding( newContainer, current );

		// The previous provider is disposed only when this call's swap won, so a concurrent attach
		// that lost never disposes a provider still in use.
		if (result)
			current.Provider.Dispose();

		return result;
	}

	/// <summary>
	/// Compares this impl of node with another node impl.
	/// </summary>
	/// <param name="node">Target node test.</param>
	/// <returns>Value evaluating to true if node is same as this one, otherwise false.</returns>
	protected bool IsSameEntry( VirtualNodeBase node )
	{
		// Nodes are equal only when path, attributes and timestamps all match, while GetHashCode
		// uses only the path, so equal nodes always share a hash code.
		bool isSame = this.FullPath.Equals( node.FullPath );
		if (isSame)
			if (this.Attributes.Equals( node.Attributes ))
				return this.Timestamps.Equals( node.Timestamps );

		return false;
	}

	/// <summary>
	/// Called when the node is reset. Does nothing by default.
	/// </summary>
	protected virtual void Reset() {}

	/// <summary>
	/// Updates path in this node.
	/// </summary>
	/// <param name="path">Path to be updated.</param>
	private void SetPath( INodePath path ) => this.pathHolder.xla( path );

	/// <summary>
	/// Checks whether the current accessor is up to date.
	/// </summary>
	/// <returns>Returns true if the accessor did not change, otherwise false.</returns>
	private bool IsAccessorCurrent() => this.Accessor == this.accessor;

	/// <summary>
	/// Replaces binding, but only if it matches the expected one.
	/// </summary>
	/// <param name="replacement">Binding which should be applied.</param>
	/// <param name="expected">Binding which is expected to be current.</param>
	/// <returns>True if change has occured, otherwise false.</returns>
	private bool TrySwapBinding( ProviderBinding replacement, ProviderBinding expected ) => Interlocked.CompareExchange( ref this.binding, replacement, expected ) == expected;

	/// <summary>
	/// Gets current binding.
	/// </summary>
	/// <returns>Current node binding.</returns>
	private ProviderBinding GetBinding() => Interlocked.CompareExchange( ref this.binding, emptyBinding, emptyBinding );

	/// <summary>
	/// Updates the current accessor.
	/// </summary>
	private void UpdateAccessor()
	{
		IGenericMutator current = this.accessor;

		// A content detached node always uses the cached accessor and returns before the outdated
		// flag is cleared, so every read of Accessor updates it again.
		if (this.IsLoaded)
		{
			SwapAccessor( cachedAccessor, current );
			return;
		}

		// Pass-through is final for a node that is not content detached: once reached, later
		// updates leave it in place and the outdated flag stays as it was.
		if (ReferenceEquals( current, passThroughAccessor ))
			return;

		// A node that is neither flushed nor existing keeps its values on itself; once flushed, or
		// once it exists, reads and writes go through the provider.
		IGenericMutator replacement = (!this.isFlushed && !Exists())? cachedAccessor: passThroughAccessor;
		SwapAccessor( replacement, current );
		// The flag is cleared only after a swap attempt, so a failed compare-exchange is not
		// retried until the flag is set again.
		this.accessorOutdated = false;
	}

	/// <summary>
	/// Sets new accessor (atomically).
	/// </summary>
	/// <param name="replacementEntry">Accessor to be placed if the current one matches.</param>
	/// <param name="entryTarget">Only if the current accessor is same as this value, new one will be placed.</param>
	private void SwapAccessor( IGenericMutator replacementEntry, IGenericMutator entryTarget ) => Interlocked.CompareExchange( ref this.accessor, replacementEntry, entryTarget );

	/// <summary>
	/// Gets the provider of the current binding.
	/// </summary>
	private IDocument GetProvider() => GetBinding().Provider;

	/// <summary>
	/// Tests whether node is detached or not.
	/// </summary>
	/// <returns>False if the node is content detached, otherwise true if it is bound to the detached node.</returns>
	private bool IsDetached()
	{
		// A content detached node is never treated as detached, even when its binding points at
		// the detached node.
		if (this.IsLoaded) return false;

		return this.Parent.Equals( DetachedNode.Instance );
	}

	/// <summary>
	/// Invalidates node with invalid path.
	/// </summary>
	private void InvalidatePath() => this.pathHolder.xkz( (INodePath)String.Empty );

	/// <summary>
	/// Holds the provider and the node the current node is bound to.
	/// </summary>
	private class ProviderBinding
	{
		private IDocument provider;

		private INode node;

		public ProviderBinding( IDocument provider, INode node )
		{
			this.Provider = provider;
			this.Node = node;
		}

		public ProviderBinding() : this( null, null ) {}

		public IDocument Provider
		{
			get => provider;

			private set => provider = value;
		}
		
		public INode Node
		{
			get => node;

			private set => node = value;
		}
	}

	/// <summary>
	/// Provides attached node entry.
	/// </summary>
	private class PassThroughAccessor : IGenericMutator, IGenericAccessor
	{
		/// <summary>
		/// Gets a value of the node from its provider.
		/// </summary>
		/// <typeparam name="T">Type to be retrieved from node.</typeparam>
		/// <returns>Value for node.</returns>
		public T GetValue<T>(Object source, String identifier) => (T)GetNodeValue<T>( source as VirtualNodeBase, identifier );

		/// <summary>
		/// Sets a value of the node through its provider.
		/// </summary>
		/// <typeparam name="T">Type if value to be bound.</typeparam>
		/// <param name="source">Node, which value should be bound to.</param>
		/// <param name="identifier">Identifier of value to be stored.</param>
		/// <param name="value">Value to be assigned.</param>
		public void SetValue<T>(Object source, String identifier, T value) => SetNodeValue( source as INode, identifier, value );

		/// <summary>
		/// Sets a value of the node through its provider.
		/// </summary>
		/// <typeparam name="T">Type to be bound.</typeparam>
		/// <param name="source">Node, which value should be bound to.</param>
		/// <param name="identifier">Identifier of value to be stored.</param>
		/// <param name="value">Value to be assigned.</param>
		/// <returns>Node returned by the provider.</returns>
		public INode SetValue<T>(INode source, String identifier, T value) => SetNodeValue( source, identifier, value );

		/// <summary>
		/// Gets a value of the node from its provider.
		/// </summary>
		/// <typeparam name="T">Type to be retrieved from node.</typeparam>
		/// <returns>Value for node.</returns>
		private static object GetNodeValue<T>(INode node, String identifier)
		{
			IDocument provider = node.Provider;
			switch (identifier)
			{
				case "___Rebex.Vfs_Attributes___":
					return provider.GetProperty( node );

				case "___Rebex.Vfs____DateTimeInfo":
					return provider.GetAttribute( node );

				default:
					// Any other identifier is passed to the provider's own generic accessor.
					return ((IGenericAccessor)provider).GetValue<T>( node, identifier );
			}
		}

		/// <summary>
		/// Sets a value of the node through its provider.
		/// </summary>
		/// <param name="node">Node, which value should be bound to.</param>
		/// <param name="identifier">Identifier of value to be stored.</param>
		/// <param name="value">Value to be assigned.</param>
		/// <returns>Node returned by the provider, or null for extra values.</returns>
		private INode SetNodeValue(INode node, String identifier, object value)
		{
			IDocument provider = (node as VirtualNodeBase).Provider;
			switch (identifier)
			{
				case "___Rebex.Vfs_Attributes___":
					return provider.SetProperty( node, (NodeAttributes)value );

				case "___Rebex.Vfs____DateTimeInfo":
					return provider.SetAttribute( node, (FileTimes)value );

				default:
					{
						((IGenericAccessor)provider).SetValue<object>( node, identifier, value );
						// Extra values give no node back, so SetAttributes and SetTimestamps are
						// the only calls that return a provider node.
						return null;
					}
			}
		}
	}

	/// <summary>
	/// Detached node part entry point.
	/// </summary>
	private class CachedAccessor : IGenericMutator, IGenericAccessor
	{
		/// <summary>
		/// Provides information about node, except computed attributes.
		/// </summary>
		/// <typeparam name="T">Type to be retrieved from node.</typeparam>
		/// <returns>Value of node, stored in dictionary.</returns>
		public T GetValue<T>(Object source, String identifier)
		{
			INode node = source as INode;
			// Attributes and timestamps are read from the primary link target's holders, while
			// extras come from the node itself.
			VirtualNodeBase target = VfsNodeExtensions.GetPrimaryLinkTarget(node) as VirtualNodeBase;
			object value;
			switch (identifier)
			{
				case "___Rebex.Vfs_Attributes___":
					value = target.attributesHolder.rtt;
					break;

				case "___Rebex.Vfs____DateTimeInfo":
					value = target.timesHolder.rtt;
					break;

				default:
					{
						Tuple< bool, object > entry = node.Extras.TryGet( identifier );
						// A missing extra gives the default of T instead of throwing.
						value = entry.Item1? entry.Item2: default(T);
						break;
					}
			}

			return (T)value;
		}

		/// <summary>
		/// Sets information to node - stores it to dictionary, except computed attributes.
		/// </summary>
		/// <typeparam name="T">Type if value to be bound.</typeparam>
		/// <param name="source">Node, which value should be bound to.</param>
		/// <param name="identifier">Identifier of value to be stored.</param>
		/// <param name="value">Value to be assigned.</param>
		public void SetValue<T>(Object source, String identifier, T value) => StoreValue( source, identifier, value );

		/// <summary>
		/// Sets information to node - stores it to dictionary, except computed attributes.
		/// </summary>
		/// <typeparam name="T">Type to be bound.</typeparam>
		/// <param name="source">Node, which value should be bound to.</param>
		/// <param name="identifier">Identifier of value to be stored.</param>
		/// <param name="value">Value to be assigned.</param>
		/// <returns>Node, to make simple chaining.</returns>
		public INode SetValue<T>(INode source, String identifier, T value)
		{
			StoreValue( source, identifier, value );
			return source;
		}

		/// <summary>
		/// Sets information to node - stores it to dictionary, except computed attributes.
		/// </summary>
		/// <param name="source">Node, which value should be bound to.</param>
		/// <param name="identifier">Identifier of value to be stored.</param>
		/// <param name="value">Value to be assigned.</param>
		private void StoreValue( object source, String identifier, object value )
		{
			INode node = source as INode;
			// Writes follow the same split as reads: attributes and timestamps go to the link
			// target, extras to the node.
			VirtualNodeBase target = VfsNodeExtensions.GetPrimaryLinkTarget(node) as VirtualNodeBase;
			switch (identifier)
			{
				case "___Rebex.Vfs_Attributes___":
					target.attributesHolder.xla( (NodeAttributes)value );
					break;

				case "___Rebex.Vfs____DateTimeInfo":
					target.timesHolder.xla( (FileTimes)value );
					break;

				default:
					node.Extras.Set( identifier, value );
					break;
			}
		}
	}
}
