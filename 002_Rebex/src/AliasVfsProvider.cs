/*
 * Exposes a source provider's tree under an alias path. Alias paths passed in are rewritten to
 * real paths before each call is handed to the source, and nodes and paths that come back are
 * rewritten from the real path into the alias path. Nodes passed in are unwrapped with
 * GetPrimaryLinkTarget. Results pass through ExecuteNode, which asks the subclass's ResolveNode
 * for an alias-side node whenever MapPath changes the node's path. Every delegated call runs
 * inside Track, which raises a per-thread counter, and source events reach this wrapper's
 * subscribers only while that counter is above zero on the raising thread. Subscriptions are kept
 * in a HandlerRegistry keyed by sentinel ids, and each OnSource handler builds remapped args
 * lazily and afterwards copies completion or a changed value back to the source's args.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

/// <summary>
/// Implements a file system provider that exposes a source provider under an alias path.
/// </summary>
internal abstract class AliasVfsProvider : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver, IScriptContext, IDisposableNode
{
	#region Static Fields and Constants

	/// <summary>
	/// Maps each sentinel event id to a factory that builds, for a given instance, a new delegate
	/// of the matching EventHandler type bound to that instance's OnSource handler. .NET delegates
	/// compare equal when their target and method match, so a delegate built here can remove the
	/// subscription an Attach method added. Only DetachEventHandlers reads this table, through
	/// Adapt. Every id used by the event accessors below has an entry, and a lookup of any other id
	/// throws KeyNotFoundException.
	/// </summary>
	private static readonly Dictionary<object, Func<AliasVfsProvider, Delegate>> sm_eventAdapter;

	#endregion

	#region Fields

	/// <summary>
	/// Holds this wrapper's subscribers per sentinel id. The event accessors add and remove
	/// handlers through it, RaiseEvent fetches the combined handler from it, and
	/// DetachEventHandlers enumerates its entries during disposal.
	/// </summary>
	private readonly HandlerRegistry m_eventManager;

	/// <summary>
	/// Per-thread nesting depth of Track calls, starting at 0 on each thread. IsTracking reads it
	/// to decide whether a source event raised on the current thread is forwarded. Nested calls
	/// through the wrapper push it to 2, 3 and so on, and the finally block in Track lowers it
	/// again even when the operation throws.
	/// </summary>
	private readonly PerThreadValue<int> m_emittingEventsCounter;

	/// <summary>
	/// Pairs the real path inside the source with the alias path it is exposed under. MapPath
	/// converts from real to alias, and MapToSource converts from alias to real.
	/// </summary>
	private readonly PathAliasPair m_pathMapping;

	/// <summary>
	/// The source root, read once at construction. GetRootCore and OnSourceNodeRemoved compare
	/// other roots against this reference to decide when to substitute m_rootNode.
	/// </summary>
	private readonly IGroupNode m_logicalRootNode;

	/// <summary>
	/// The provider every node and path operation is delegated to. It is also the object
	/// DetachEventHandlers removes subscriptions from.
	/// </summary>
	private readonly IDocumentEvents m_underlyingProvider;

	/// <summary>
	/// WrappedNode built around the source root and named after the alias path. GetRootNode returns
	/// it whenever the source's own root would otherwise be handed out.
	/// </summary>
	private readonly IGroupNode m_rootNode;

	/// <summary>
	/// The source cast to IScriptContext, or null when the source does not implement that
	/// interface. When it is null, the resolver methods do nothing or return null.
	/// </summary>
	private readonly IScriptContext m_helperDecoratorProvider;

	/// <summary>
	/// Set by Dispose only after cleanup has finished. From then on, EnsureNotDisposed throws.
	/// </summary>
	private bool m_disposed;

	#endregion

	#region Constructors/Destructors

	/// <summary>
	/// Both arguments are required, and either one being null throws ArgumentNullException. No
	/// subscription to the source is made here; the event accessors handle that later through the
	/// registry.
	/// </summary>
	protected AliasVfsProvider(IDocumentEvents vfsProvider, PathAliasPair pathMapping)
	{
		if(vfsProvider == null)
		{
			throw new ArgumentNullException(nameof(vfsProvider));
		}
		if(pathMapping == null)
		{
			throw new ArgumentNullException(nameof(pathMapping));
		}

		m_underlyingProvider = vfsProvider;
		m_pathMapping = pathMapping;
		// The 'as' cast yields null instead of throwing when the source lacks IScriptContext,
		// which the resolver methods test for.
		m_helperDecoratorProvider = m_underlyingProvider as IScriptContext;
		// Captured once. Later checks compare references against it, so a source that hands out a
		// new root object on each GetRoot call never matches this value.
		m_logicalRootNode = vfsProvider.GetRoot();
		// Built from the source root and the alias path's Name, with null and this wrapper as the
		// remaining arguments. GetRootNode returns this node.
		m_rootNode = new WrappedNode(m_logicalRootNode, pathMapping.AliasPath.Name, null, this);

		// Each thread's counter starts at 0, so no event is forwarded on a thread until a Track
		// call runs there.
		m_emittingEventsCounter = new PerThreadValue<int>(() => 0);
		m_eventManager = new HandlerRegistry();
		m_disposed = false;
	}

	/// <summary>
	/// Runs once per type. Each entry must use the same sentinel id as the matching event accessor
	/// and OnSource method, and its delegate type must match the source event's type; otherwise the
	/// removal in DetachEventHandlers would not find the subscription that Attach created.
	/// </summary>
	static AliasVfsProvider()
	{
		sm_eventAdapter = new Dictionary<object, Func<AliasVfsProvider, Delegate>>()
		{
			{ SentinelRegistry.Sentinel01, x => new EventHandler<CompletableItem<object>>(x.OnSourceValueChanged) },
			{ SentinelRegistry.Sentinel03, x => new EventHandler<ValueChangedEventArgs<IGroupNode>>(x.OnSourceNodeAdded) },
			{ SentinelRegistry.Sentinel02, x => new EventHandler<ValueChangedEventArgs<IGroupNode>>(x.OnSourceNodeRemoved) },
			{ SentinelRegistry.Sentinel04, x => new EventHandler<CompletableItem<IEnumerable<INodePath>>>(x.OnSourcePathsChanged) },
			{ SentinelRegistry.Sentinel05, x => new EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>>(x.OnSourceMappingsChanged) },
			{ SentinelRegistry.Sentinel06, x => new EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>>(x.OnSourceMappingsUpdated) },
			{ SentinelRegistry.Sentinel07, x => new EventHandler<CompletableItem<INodePath>>(x.OnSourcePathChanged) },
			{ SentinelRegistry.Sentinel08, x => new EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>>(x.OnSourcePathNodeAdded) },
			{ SentinelRegistry.Sentinel09, x => new EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>>(x.OnSourcePathNodeRemoved) },
			{ SentinelRegistry.Sentinel10, x => new EventHandler<CompletableItem<INode>>(x.OnSourceNodeChanged) },
			{ SentinelRegistry.Sentinel11, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>>(x.OnSourceNodeFlagChanged) },
			{ SentinelRegistry.Sentinel12, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>>(x.OnSourceNodeFlagUpdated) },
			{ SentinelRegistry.Sentinel13, x => new EventHandler<CompletableItem<INode>>(x.OnSourceNodeCreated) },
			{ SentinelRegistry.Sentinel14, x => new EventHandler<ValueChangedEventArgs<INode>>(x.OnSourceNodeDeleted) },
			{ SentinelRegistry.Sentinel15, x => new EventHandler<ValueChangedEventArgs<INode>>(x.OnSourceNodeRenamed) },
			{ SentinelRegistry.Sentinel16, x => new EventHandler<CompletableItem<Tuple<string, INode>>>(x.OnSourceNamedNodeAdded) },
			{ SentinelRegistry.Sentinel17, x => new EventHandler<ValueChangedEventArgs<Tuple<string, INode>>>(x.OnSourceNamedNodeRemoved) },
			{ SentinelRegistry.Sentinel18, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>(x.OnSourceNodeLinked) },
			{ SentinelRegistry.Sentinel19, x => new EventHandler<CompletableItem<INode>>(x.OnSourceNodeMoved) },
			{ SentinelRegistry.Sentinel20, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>>(x.OnSourceNodePathLinked) },
			{ SentinelRegistry.Sentinel21, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>>(x.OnSourceNodePathUnlinked) },
			{ SentinelRegistry.Sentinel22, x => new EventHandler<CompletableItem<Tuple<INode, INode>>>(x.OnSourceNodeTargetsChanged) },
			{ SentinelRegistry.Sentinel23, x => new EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode, INode>>>(x.OnSourceLinkChanged) },
			{ SentinelRegistry.Sentinel24, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>(x.OnSourceLinkAdded) },
			{ SentinelRegistry.Sentinel25, x => new EventHandler<CompletableItem<Tuple<INode, INode>>>(x.OnSourceLinkUpdated) },
			{ SentinelRegistry.Sentinel26, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>(x.OnSourceLinkRemoved) },
			{ SentinelRegistry.Sentinel27, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>(x.OnSourceLinkSet) },
			{ SentinelRegistry.Sentinel28, x => new EventHandler<CompletableItem<INode>>(x.OnSourceNodeStateChanged) },
			{ SentinelRegistry.Sentinel29, x => new EventHandler<ValueChangedEventArgs<INode>>(x.OnSourceNodeUpdated) },
			{ SentinelRegistry.Sentinel30, x => new EventHandler<ValueChangedEventArgs<INode>>(x.OnSourceNodeRefreshed) },
			{ SentinelRegistry.Sentinel31, x => new EventHandler<CompletableItem<Tuple<INode, NodeInfo>>>(x.OnSourceEntryChanged) },
			{ SentinelRegistry.Sentinel33, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>>(x.OnSourceEntryUpdated) },
			{ SentinelRegistry.Sentinel35, x => new EventHandler<ValueChangedEventArgs<INode>>(x.OnSourceNodeStored) },
			{ SentinelRegistry.Sentinel36, x => new EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>>(x.OnSourcePropertyStored) },
			{ SentinelRegistry.Sentinel37, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>(x.OnSourcePropertyUpdated) },
			{ SentinelRegistry.Sentinel38, x => new EventHandler<ValueChangedEventArgs<INode>>(x.OnSourceNodeLoaded) },
			{ SentinelRegistry.Sentinel39, x => new EventHandler<CompletableItem<Tuple<INode, FileTimes>>>(x.OnSourceExtentChanged) },
			{ SentinelRegistry.Sentinel40, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>(x.OnSourceExtentUpdated) },
			{ SentinelRegistry.Sentinel41, x => new EventHandler<ValueChangedEventArgs<INode>>(x.OnSourceNodeSynced) },
			{ SentinelRegistry.Sentinel42, x => new EventHandler<CompletableItem<INode>>(x.OnSourceNodeImported) },
			{ SentinelRegistry.Sentinel43, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, long>>>(x.OnSourceSizeChanged) },
			{ SentinelRegistry.Sentinel44, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, long>>>(x.OnSourceSizeUpdated) },
			{ SentinelRegistry.Sentinel45, x => new EventHandler<CompletableItem<INode>>(x.OnSourceNodeExported) },
			{ SentinelRegistry.Sentinel46, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>(x.OnSourceTimeChanged) },
			{ SentinelRegistry.Sentinel47, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>(x.OnSourceTimeUpdated) },
			{ SentinelRegistry.Sentinel48, x => new EventHandler<CompletableItem<INode>>(x.OnSourceNodeReset) },
			{ SentinelRegistry.Sentinel49, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>(x.OnSourceAttributeChanged) },
			{ SentinelRegistry.Sentinel50, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>(x.OnSourceAttributeUpdated) },
			{ SentinelRegistry.Sentinel51, x => new EventHandler<CompletableItem<INode>>(x.OnSourceNodeRenewed) },
			{ SentinelRegistry.Sentinel52, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>>(x.OnSourceChildrenChanged) },
			{ SentinelRegistry.Sentinel53, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>>(x.OnSourceChildrenUpdated) },
			{ SentinelRegistry.Sentinel54, x => new EventHandler<CompletableItem<Tuple<INode, AccessOptions>>>(x.OnSourceOwnerChanged) },
			{ SentinelRegistry.Sentinel55, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>>(x.OnSourceOwnerDetailsChanged) },
			{ SentinelRegistry.Sentinel56, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>>(x.OnSourceOwnerDetailsUpdated) },
			{ SentinelRegistry.Sentinel57, x => new EventHandler<CompletableItem<Tuple<INode, string>>>(x.OnSourceNameChanged) },
			{ SentinelRegistry.Sentinel58, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>(x.OnSourceNamedValueChanged) },
			{ SentinelRegistry.Sentinel59, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>(x.OnSourceNamedValueUpdated) },
			{ SentinelRegistry.Sentinel60, x => new EventHandler<CompletableItem<Tuple<INode, string, object>>>(x.OnSourceNamedValueSet) },
			{ SentinelRegistry.Sentinel61, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>(x.OnSourceNamedValueStored) },
			{ SentinelRegistry.Sentinel62, x => new EventHandler<ValueChangedEventArgs<Tuple<INode, string>>>(x.OnSourceNameUpdated) },
		};
	}

	#endregion

	#region Properties

	/// <summary>
	/// Gets the pair of the real path and the alias path under which the source provider is exposed.
	/// </summary>
	public virtual PathAliasPair PathMapping
	{
		// The property is virtual, and MapPath, MapToSource, IsUnderMount, IsAliasRoot and
		// IsMountRoot all read the mapping through it. That means an override changes every
		// conversion, and each read checks disposal.
		get
		{
			EnsureNotDisposed();

			return m_pathMapping;
		}
	}

	/// <summary>
	/// Gets the protocol of the alias path.
	/// </summary>
	public virtual string MountProtocol
	{
		get
		{
			EnsureNotDisposed();

			// The alias protocol. MapPath builds every rewritten path with it, and DetachedName2
			// and ToString report it.
			return this.PathMapping.AliasPath.Protocol;
		}
	}

	/// <summary>
	/// Gets the root node of the source provider.
	/// </summary>
	public virtual IGroupNode RootFolder
	{
		get
		{
			EnsureNotDisposed();

			// Returns the raw source root captured at construction, not the wrapped alias root
			// that GetRoot returns.
			return m_logicalRootNode;
		}
	}

	/// <summary>
	/// Gets the provider to which the operations are delegated.
	/// </summary>
	public virtual IDocumentEvents SourceProvider
	{
		get
		{
			// The delegated node and path operations reach the source through this getter, so
			// after Dispose they fail with ObjectDisposedException.
			EnsureNotDisposed();

			return m_underlyingProvider;
		}
	}

	/// <summary>
	/// Reports the alias protocol. IsDetached compares a node's provider's DetachedName2 with a
	/// fixed marker, so a node served by this wrapper counts as detached only when MountProtocol
	/// equals that marker.
	/// </summary>
	public virtual string DetachedName2
	{
		get
		{
			EnsureNotDisposed();

			return this.MountProtocol;
		}
	}

	public virtual ChildCollection Document
	{
		get
		{
			EnsureNotDisposed();

			// Passed straight through from the source, with no path or node mapping.
			return this.SourceProvider.Document;
		}
	}

	/// <summary>
	/// Reads and writes the source's Tag, so the wrapper and its source share a single value.
	/// </summary>
	public virtual object Tag
	{
		get
		{
			EnsureNotDisposed();

			return this.SourceProvider.Tag;
		}
		set
		{
			EnsureNotDisposed();

			this.SourceProvider.Tag = value;
		}
	}

	/// <summary>
	/// Null when the source does not implement IDisposableNode. Reading it after Dispose throws,
	/// because SourceProvider checks disposal.
	/// </summary>
	public IDisposableNode ProviderAsSource => this.SourceProvider as IDisposableNode;

	#endregion

	#region Events

	/// <summary>
	/// Every event accessor follows this pattern: it checks disposal, then registers or unregisters
	/// the handler with the registry under the event's sentinel id. It also passes the Attach or
	/// Detach method that subscribes or removes the matching OnSource handler on the source's event
	/// of the same name. The id must equal the one the OnSource handler raises with, or events
	/// would reach the wrong subscribers or none.
	/// </summary>
	public event EventHandler<CompletableItem<object>> ValueChanged
	{
		add
		{
			EnsureNotDisposed();
			// Subscribers to this event receive the source's own args object, unmapped; see
			// OnSourceValueChanged.
			m_eventManager.AddHandler(SentinelRegistry.Sentinel01, value, AttachValueChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel01, value, DetachValueChanged);
		}
	}

	/// <summary>
	/// Source NodeAdded args are forwarded as they are, and the group node is not remapped into the
	/// alias path.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<IGroupNode>> NodeAdded
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel03, value, AttachNodeAdded);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel03, value, DetachNodeAdded);
		}
	}

	/// <summary>
	/// In the forwarded args, the source root is replaced by the wrapped alias root; any other
	/// group passes through unchanged.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<IGroupNode>> NodeRemoved
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel02, value, AttachNodeRemoved);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel02, value, DetachNodeRemoved);
		}
	}

	/// <summary>
	/// Subscribers receive the paths rewritten by MapPath, and completing the forwarded item also
	/// completes the source's item.
	/// </summary>
	public event EventHandler<CompletableItem<IEnumerable<INodePath>>> PathsChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel04, value, AttachPathsChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel04, value, DetachPathsChanged);
		}
	}

	/// <summary>
	/// Shares RaiseMappingsEvent with MappingsUpdated; only the sentinel id differs between them.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> MappingsChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel05, value, AttachMappingsChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel05, value, DetachMappingsChanged);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> MappingsUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel06, value, AttachMappingsUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel06, value, DetachMappingsUpdated);
		}
	}

	/// <summary>
	/// The single path is rewritten by MapPath when the args are first read, and completion flows
	/// back to the source item.
	/// </summary>
	public event EventHandler<CompletableItem<INodePath>> PathChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel07, value, AttachPathChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel07, value, DetachPathChanged);
		}
	}

	/// <summary>
	/// Both the path and the node are remapped. PathNodeRemoved uses the same helper under its own
	/// id.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> PathNodeAdded
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel08, value, AttachPathNodeAdded);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel08, value, DetachPathNodeAdded);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> PathNodeRemoved
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel09, value, AttachPathNodeRemoved);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel09, value, DetachPathNodeRemoved);
		}
	}

	/// <summary>
	/// One of the CompletableItem&lt;INode&gt; events handled by RaiseNodeEvent. NodeCreated,
	/// NodeMoved, NodeStateChanged, NodeImported, NodeExported, NodeReset and NodeRenewed share
	/// that helper.
	/// </summary>
	public event EventHandler<CompletableItem<INode>> NodeChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel10, value, AttachNodeChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel10, value, DetachNodeChanged);
		}
	}

	/// <summary>
	/// Only the node is remapped; the bool is forwarded unchanged. NodeFlagUpdated uses the same
	/// helper.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> NodeFlagChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel11, value, AttachNodeFlagChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel11, value, DetachNodeFlagChanged);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> NodeFlagUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel12, value, AttachNodeFlagUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel12, value, DetachNodeFlagUpdated);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeCreated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel13, value, AttachNodeCreated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel13, value, DetachNodeCreated);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeDeleted
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel14, value, AttachNodeDeleted);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel14, value, DetachNodeDeleted);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeRenamed
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel15, value, AttachNodeRenamed);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel15, value, DetachNodeRenamed);
		}
	}

	/// <summary>
	/// The name string is kept and only the node is remapped. Completion flows back to the source
	/// item.
	/// </summary>
	public event EventHandler<CompletableItem<Tuple<string, INode>>> NamedNodeAdded
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel16, value, AttachNamedNodeAdded);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel16, value, DetachNamedNodeAdded);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<string, INode>>> NamedNodeRemoved
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel17, value, AttachNamedNodeRemoved);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel17, value, DetachNamedNodeRemoved);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> NodeLinked
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel18, value, AttachNodeLinked);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel18, value, DetachNodeLinked);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeMoved
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel19, value, AttachNodeMoved);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel19, value, DetachNodeMoved);
		}
	}

	/// <summary>
	/// Forwarded unchanged, with neither the node nor the path remapped, and no write-back action
	/// runs after subscribers return.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>> NodePathLinked
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel20, value, AttachNodePathLinked);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel20, value, DetachNodePathLinked);
		}
	}

	/// <summary>
	/// Only the path is remapped; the node in Item1 is forwarded as the source gave it.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>> NodePathUnlinked
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel21, value, AttachNodePathUnlinked);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel21, value, DetachNodePathUnlinked);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, INode>>> NodeTargetsChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel22, value, AttachNodeTargetsChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel22, value, DetachNodeTargetsChanged);
		}
	}

	/// <summary>
	/// The path and both nodes are remapped before subscribers see them.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode, INode>>> LinkChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel23, value, AttachLinkChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel23, value, DetachLinkChanged);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkAdded
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel24, value, AttachLinkAdded);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel24, value, DetachLinkAdded);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, INode>>> LinkUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel25, value, AttachLinkUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel25, value, DetachLinkUpdated);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkRemoved
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel26, value, AttachLinkRemoved);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel26, value, DetachLinkRemoved);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkSet
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel27, value, AttachLinkSet);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel27, value, DetachLinkSet);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeStateChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel28, value, AttachNodeStateChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel28, value, DetachNodeStateChanged);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel29, value, AttachNodeUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel29, value, DetachNodeUpdated);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeRefreshed
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel30, value, AttachNodeRefreshed);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel30, value, DetachNodeRefreshed);
		}
	}

	/// <summary>
	/// Uses RaiseValueListEvent: the node is remapped, the NodeInfo is kept, and completion flows
	/// back.
	/// </summary>
	public event EventHandler<CompletableItem<Tuple<INode, NodeInfo>>> EntryChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel31, value, AttachEntryChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel31, value, DetachEntryChanged);
		}
	}

	/// <summary>
	/// Registered under Sentinel33, which is also the id OnSourceEntryUpdated raises with.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>> EntryUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel33, value, AttachEntryUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel33, value, DetachEntryUpdated);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeStored
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel35, value, AttachNodeStored);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel35, value, DetachNodeStored);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>> PropertyStored
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel36, value, AttachPropertyStored);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel36, value, DetachPropertyStored);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> PropertyUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel37, value, AttachPropertyUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel37, value, DetachPropertyUpdated);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeLoaded
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel38, value, AttachNodeLoaded);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel38, value, DetachNodeLoaded);
		}
	}

	/// <summary>
	/// The string value is kept and only the node is remapped; completion flows back to the source
	/// item.
	/// </summary>
	public event EventHandler<CompletableItem<Tuple<INode, string>>> NameChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel57, value, AttachNameChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel57, value, DetachNameChanged);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> NamedValueChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel58, value, AttachNamedValueChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel58, value, DetachNamedValueChanged);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> NamedValueUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel59, value, AttachNamedValueUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel59, value, DetachNamedValueUpdated);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, string, object>>> NamedValueSet
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel60, value, AttachNamedValueSet);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel60, value, DetachNamedValueSet);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> NamedValueStored
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel61, value, AttachNamedValueStored);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel61, value, DetachNamedValueStored);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, string>>> NameUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel62, value, AttachNameUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel62, value, DetachNameUpdated);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, FileTimes>>> ExtentChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel39, value, AttachExtentChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel39, value, DetachExtentChanged);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> ExtentUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel40, value, AttachExtentUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel40, value, DetachExtentUpdated);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeSynced
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel41, value, AttachNodeSynced);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel41, value, DetachNodeSynced);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeImported
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel42, value, AttachNodeImported);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel42, value, DetachNodeImported);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, long>>> SizeChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel43, value, AttachSizeChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel43, value, DetachSizeChanged);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, long>>> SizeUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel44, value, AttachSizeUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel44, value, DetachSizeUpdated);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeExported
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel45, value, AttachNodeExported);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel45, value, DetachNodeExported);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> TimeChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel46, value, AttachTimeChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel46, value, DetachTimeChanged);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> TimeUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel47, value, AttachTimeUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel47, value, DetachTimeUpdated);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeReset
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel48, value, AttachNodeReset);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel48, value, DetachNodeReset);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> AttributeChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel49, value, AttachAttributeChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel49, value, DetachAttributeChanged);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> AttributeUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel50, value, AttachAttributeUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel50, value, DetachAttributeUpdated);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeRenewed
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel51, value, AttachNodeRenewed);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel51, value, DetachNodeRenewed);
		}
	}

	/// <summary>
	/// Both the parent node and every listed child are remapped, while the SearchScope passes
	/// through unchanged.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> ChildrenChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel52, value, AttachChildrenChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel52, value, DetachChildrenChanged);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> ChildrenUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel53, value, AttachChildrenUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel53, value, DetachChildrenUpdated);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, AccessOptions>>> OwnerChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel54, value, AttachOwnerChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel54, value, DetachOwnerChanged);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> OwnerDetailsChanged
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel55, value, AttachOwnerDetailsChanged);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel55, value, DetachOwnerDetailsChanged);
		}
	}

	/// <summary>
	/// RaiseTripleEvent remaps only the node; the AccessOptions and NodeInfo are forwarded as
	/// given.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> OwnerDetailsUpdated
	{
		add
		{
			EnsureNotDisposed();
			m_eventManager.AddHandler(SentinelRegistry.Sentinel56, value, AttachOwnerDetailsUpdated);
		}
		remove
		{
			EnsureNotDisposed();
			m_eventManager.RemoveHandler(SentinelRegistry.Sentinel56, value, DetachOwnerDetailsUpdated);
		}
	}

	#endregion

	#region Methods/Public

	/// <summary>
	/// Unwraps owner to its primary link target before asking the source. An owner that isn't an
	/// INode reaches GetPrimaryLinkTarget as null. The name is passed unchanged, and the returned
	/// value is not remapped. The cast to IGenericAccessor throws InvalidCastException if the
	/// source does not implement that interface.
	/// </summary>
	public virtual T GetValue<T>(object owner, string name)
	{
		EnsureNotDisposed();
		INode node = VfsNodeExtensions.GetPrimaryLinkTarget(owner as INode);

		return Track(() => ((IGenericAccessor)this.SourceProvider).GetValue<T>(node, name));
	}

	public virtual void SetValue<T>(object owner, string name, T value)
	{
		EnsureNotDisposed();
		INode node = VfsNodeExtensions.GetPrimaryLinkTarget(owner as INode);
		// The node is resolved before the lambda is built, so the write targets the unwrapped node
		// even if owner's link changes later.
		Action action = () => ((IGenericAccessor)this.SourceProvider).SetValue<T>(node, name, value);

		// FuncUtils.ToFunc turns the Action into a Func<Unit>, which lets the write run inside
		// Track like the other calls. As a result, events the source raises during the write are
		// forwarded.
		Track<Unit>(Rebex.Utils.Functional.FuncUtils.ToFunc(action));
	}

	/// <summary>
	/// The alias-side parent is converted to its source group, the source creates the node there,
	/// and MapNode rebuilds the result under the caller's parent. Example: parent at alias path
	/// A/docs and a source node named n gives a node at A/docs/n whose parent is the caller's
	/// group. Everything runs inside Track, so creation events reach subscribers.
	/// </summary>
	public virtual IParentNode CreateTextNode(string name, IGroupNode parent, NodeAttributeStore attributes)
	{
		EnsureNotDisposed();

		return Track(() =>
		{
			IGroupNode sourceParent = ToSourceGroup(parent);
			IParentNode node = this.SourceProvider.CreateTextNode(name, sourceParent, attributes);
			// MapNode receives the caller's parent, not sourceParent, so the rebuilt node's path
			// lies in the alias tree.
			return (IParentNode)MapNode((INode)node, parent);
		});
	}

	/// <summary>
	/// Follows the same steps as CreateTextNode, and the result of MapNode is cast back to
	/// FileHandle.
	/// </summary>
	public virtual FileHandle CreateAttributeNode(string name, IGroupNode parent, NodeAttributeStore attributes)
	{
		EnsureNotDisposed();

		return Track(() =>
		{
			IGroupNode sourceParent = ToSourceGroup(parent);
			FileHandle node = this.SourceProvider.CreateAttributeNode(name, sourceParent, attributes);
			return (FileHandle)MapNode((INode)node, parent);
		});
	}

	/// <summary>
	/// Follows the same steps as CreateTextNode, and the result of MapNode is cast back to
	/// IGroupNode.
	/// </summary>
	public virtual IGroupNode CreateElementNode(string name, IGroupNode parent, NodeAttributeStore attributes)
	{
		EnsureNotDisposed();

		return Track(() =>
		{
			IGroupNode sourceParent = ToSourceGroup(parent);
			IGroupNode node = this.SourceProvider.CreateElementNode(name, sourceParent, attributes);
			return (IGroupNode)MapNode((INode)node, parent);
		});
	}

	/// <summary>
	/// Releases all resources used by the <see cref="AliasVfsProvider"/> object.
	/// </summary>
	public void Dispose()
	{
		// The second and later calls return at once. The flag is set only after Dispose(true)
		// returns, so if cleanup throws, the flag stays false and a later call runs cleanup again.
		if(m_disposed)
		{
			return;
		}

		GC.SuppressFinalize(this);
		Dispose(true);
		m_disposed = true;
	}

	/// <summary>
	/// Each input path is mapped into the source, the source resolves all of them in one call, and
	/// each result goes through ExecuteNode to come back in alias form. ToArray materializes the
	/// mapped results, so callers get a fixed list.
	/// </summary>
	public virtual IEnumerable<INode> SelectNodes(IEnumerable<INodePath> paths)
	{
		EnsureNotDisposed();

		return Track(() => SelectMapped<INode>(paths, ((INodeResolver)this.SourceProvider).SelectNodes)).ToArray();
	}

	/// <summary>
	/// Same steps as the non-generic version, using the source's generic overload. Cast&lt;T&gt;
	/// restores the element type that SelectMapped widened to INode, and throws
	/// InvalidCastException if ResolveNode produced a node that is not a T.
	/// </summary>
	public IEnumerable<T> SelectNodes<T>(IEnumerable<INodePath> paths) where T : class, INode
	{
		EnsureNotDisposed();

		return Track(() => SelectMapped<T>(paths, ((INodeResolver)this.SourceProvider).SelectNodes<T>)).Cast<T>().ToArray();
	}

	public virtual INode SelectNode(INodePath path)
	{
		EnsureNotDisposed();

		// Maps the path, resolves it in the source and remaps the found node; a null from the
		// source stays null.
		return Track(() => SelectMappedNode<INode>(path, ((INodeResolver)this.SourceProvider).SelectNode));
	}

	public T SelectNode<T>(INodePath path) where T : class, INode
	{
		EnsureNotDisposed();

		// The 'as TNode' in SelectMappedNode turns a resolved node of another type into null
		// rather than throwing.
		return Track(() => SelectMappedNode<T>(path, ((INodeResolver)this.SourceProvider).SelectNode<T>));
	}

	/// <summary>
	/// Alias paths under the mount are tested at their real location. Paths outside the alias go to
	/// the source unchanged, and a null or empty path becomes INodePath.Empty.
	/// </summary>
	public virtual bool HasPath(INodePath path)
	{
		EnsureNotDisposed();

		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ((INodeResolver)this.SourceProvider).HasPath(sourcePath);
		});
	}

	public virtual bool HasNode(INode node)
	{
		EnsureNotDisposed();

		// Only unwraps the node; no path mapping is needed to test membership.
		return Track(() => ((INodeResolver)this.SourceProvider).HasNode(VfsNodeExtensions.GetPrimaryLinkTarget(node)));
	}

	/// <summary>
	/// Returns the wrapped alias root while the source still returns the root captured at
	/// construction. If the source returns any other root object, that object is returned
	/// unchanged.
	/// </summary>
	public virtual IGroupNode GetRoot()
	{
		EnsureNotDisposed();

		return Track<IGroupNode>(GetRootCore);
	}

	/// <summary>
	/// Refuses a child whose path is root, then unwraps both nodes to their primary link targets.
	/// The result goes through ExecuteNode, so a node created under the real path comes back in
	/// alias form.
	/// </summary>
	public virtual INode Create(INode parentNode, INode childNode)
	{
		EnsureNotRoot(childNode.FullPath);

		return Track(() => ExecuteNode(() => ((IDocument)this.SourceProvider).Create(VfsNodeExtensions.GetPrimaryLinkTarget(parentNode), VfsNodeExtensions.GetPrimaryLinkTarget(childNode))));
	}

	/// <summary>
	/// The parent path is mapped to the source, while the child node is unwrapped.
	/// </summary>
	public virtual INode Create(INodePath parentPath, INode childNode)
	{
		EnsureNotDisposed();
		EnsureNotRoot(childNode.FullPath);

		return Track(() =>
		{
			INodePath sourcePath = MapToSource(parentPath);
			return ExecuteNode(() => ((IDocument)this.SourceProvider).Create(sourcePath, VfsNodeExtensions.GetPrimaryLinkTarget(childNode)));
		});
	}

	/// <summary>
	/// A node whose path is root is refused with FileSystemException. Otherwise the node is
	/// unwrapped, the source searches by the unchanged name, and a found child is remapped; null is
	/// returned as is.
	/// </summary>
	public virtual INode FindChild(INode node, string name)
	{
		EnsureNotDisposed();
		EnsureNotRoot(node.FullPath);

		return Track(() => ExecuteNode(() => ((IDocument)this.SourceProvider).FindChild(VfsNodeExtensions.GetPrimaryLinkTarget(node), name)));
	}

	/// <summary>
	/// The root check runs on the path as passed, before MapToSource converts it.
	/// </summary>
	public virtual INode FindChildByPath(INodePath path, string name)
	{
		EnsureNotDisposed();
		EnsureNotRoot(path);

		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ExecuteNode(() => ((IDocument)this.SourceProvider).FindChildByPath(sourcePath, name));
		});
	}

	/// <summary>
	/// The root check applies only to the target node; the child is unwrapped without a root check.
	/// </summary>
	public virtual INode AddChild(INode node, INode child)
	{
		EnsureNotDisposed();
		EnsureNotRoot(node.FullPath);

		return Track(() => ExecuteNode(() => ((IDocument)this.SourceProvider).AddChild(VfsNodeExtensions.GetPrimaryLinkTarget(node), VfsNodeExtensions.GetPrimaryLinkTarget(child))));
	}

	/// <summary>
	/// The node is unwrapped, and the path is mapped to the source inside Track so that its events
	/// are forwarded.
	/// </summary>
	public virtual INode AddChildPath(INode node, INodePath path)
	{
		EnsureNotRoot(node.FullPath);

		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ExecuteNode(() => ((IDocument)this.SourceProvider).AddChildPath(VfsNodeExtensions.GetPrimaryLinkTarget(node), sourcePath));
		});
	}

	/// <summary>
	/// Maps the target path and unwraps the child; the root check applies to the path as given.
	/// </summary>
	public virtual INode AddChildByPath(INodePath path, INode child)
	{
		EnsureNotDisposed();
		EnsureNotRoot(path);

		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ExecuteNode(() => ((IDocument)this.SourceProvider).AddChildByPath(sourcePath, VfsNodeExtensions.GetPrimaryLinkTarget(child)));
		});
	}

	/// <summary>
	/// Only the source node is checked against root, and the destination is unwrapped without that
	/// check. The moved node is remapped by its new path, so moving a node from outside the real
	/// path into it returns an alias-side node.
	/// </summary>
	public virtual INode MoveNode(INode sourceNode, INode destinationNode)
	{
		EnsureNotDisposed();
		EnsureNotRoot(sourceNode.FullPath);

		return Track(() => ExecuteNode(() => ((IDocument)this.SourceProvider).MoveNode(VfsNodeExtensions.GetPrimaryLinkTarget(sourceNode), VfsNodeExtensions.GetPrimaryLinkTarget(destinationNode))));
	}

	/// <summary>
	/// Each path is mapped independently, so either one may lie inside or outside the alias.
	/// Example: with alias A over real path R, moving A/x to /other/y sends R/x and /other/y to the
	/// source.
	/// </summary>
	public virtual INode MoveNodePath(INodePath sourcePath, INodePath destinationPath)
	{
		EnsureNotDisposed();
		EnsureNotRoot(sourcePath);

		return Track(() =>
		{
			INodePath mappedSource = MapToSource(sourcePath);
			INodePath mappedDestination = MapToSource(destinationPath);
			return ExecuteNode(() => ((IDocument)this.SourceProvider).MoveNodePath(mappedSource, mappedDestination));
		});
	}

	/// <summary>
	/// The source path is mapped, the destination node is unwrapped, and the moved node is
	/// remapped.
	/// </summary>
	public virtual INode MoveNodeFromPath(INodePath sourcePath, INode destinationNode)
	{
		EnsureNotDisposed();
		EnsureNotRoot(sourcePath);

		return Track(() =>
		{
			INodePath mappedSource = MapToSource(sourcePath);
			return ExecuteNode(() => ((IDocument)this.SourceProvider).MoveNodeFromPath(mappedSource, VfsNodeExtensions.GetPrimaryLinkTarget(destinationNode)));
		});
	}

	/// <summary>
	/// The node is unwrapped and the destination path mapped; the result is remapped by the path it
	/// ends up at.
	/// </summary>
	public virtual INode MoveNodeToPath(INode sourceNode, INodePath destinationPath)
	{
		EnsureNotDisposed();
		EnsureNotRoot(sourceNode.FullPath);

		return Track(() =>
		{
			INodePath mappedDestination = MapToSource(destinationPath);
			return ExecuteNode(() => ((IDocument)this.SourceProvider).MoveNodeToPath(VfsNodeExtensions.GetPrimaryLinkTarget(sourceNode), mappedDestination));
		});
	}

	/// <summary>
	/// The returned node is remapped like other results, and a null from the source stays null.
	/// </summary>
	public virtual INode RemoveNode(INode node)
	{
		EnsureNotDisposed();
		EnsureNotRoot(node.FullPath);

		return Track(() => ExecuteNode(() => ((IDocument)this.SourceProvider).RemoveNode(VfsNodeExtensions.GetPrimaryLinkTarget(node))));
	}

	public virtual INode RemoveNodePath(INodePath path)
	{
		EnsureNotDisposed();
		EnsureNotRoot(path);

		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ExecuteNode(() => ((IDocument)this.SourceProvider).RemoveNodePath(sourcePath));
		});
	}

	/// <summary>
	/// Only the path is mapped. The NodeInfo comes back as the source built it, with no remapping.
	/// </summary>
	public virtual NodeInfo GetEntry(INodePath path, AccessOptions options)
	{
		EnsureNotDisposed();

		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ((IDocument)this.SourceProvider).GetEntry(sourcePath, options);
		});
	}

	public virtual NodeInfo GetNodeEntry(INode node, AccessOptions options)
	{
		EnsureNotDisposed();

		// Unwraps the node and returns the source's NodeInfo untouched.
		return Track(() => ((IDocument)this.SourceProvider).GetNodeEntry(VfsNodeExtensions.GetPrimaryLinkTarget(node), options));
	}

	/// <summary>
	/// The path is mapped to the source, and the node the source returns is remapped into alias
	/// form.
	/// </summary>
	public virtual INode SetEntry(INodePath path, NodeInfo info)
	{
		EnsureNotDisposed();

		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ExecuteNode(() => ((IDocument)this.SourceProvider).SetEntry(sourcePath, info));
		});
	}

	public virtual INode SetNodeEntry(INode node, NodeInfo info)
	{
		// Unwraps the node, and the info object is passed unchanged; the returned node is
		// remapped.
		return Track(() => ExecuteNode(() => ((IDocument)this.SourceProvider).SetNodeEntry(VfsNodeExtensions.GetPrimaryLinkTarget(node), info)));
	}

	public virtual INode SetProperty(INode node, NodeAttributes attributes)
	{
		EnsureNotDisposed();

		// The attributes pass through unchanged, and only the returned node is remapped.
		return Track(() => ExecuteNode(() => ((IDocument)this.SourceProvider).SetProperty(VfsNodeExtensions.GetPrimaryLinkTarget(node), attributes)));
	}

	public virtual INode SetPropertyByPath(INodePath path, NodeAttributes attributes)
	{
		EnsureNotDisposed();

		// Maps the path, then remaps the node the source returns.
		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ExecuteNode(() => ((IDocument)this.SourceProvider).SetPropertyByPath(sourcePath, attributes));
		});
	}

	public virtual long GetSize(INode node)
	{
		EnsureNotDisposed();

		// The size value passes through unchanged; only the node is unwrapped.
		return Track(() => ((IDocument)this.SourceProvider).GetSize(VfsNodeExtensions.GetPrimaryLinkTarget(node)));
	}

	public virtual long GetSizeByPath(INodePath path)
	{
		EnsureNotDisposed();

		// Only the path is translated, and the size is returned as the source reports it.
		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ((IDocument)this.SourceProvider).GetSizeByPath(sourcePath);
		});
	}

	public virtual NodeAttributes GetProperty(INode node)
	{
		EnsureNotDisposed();

		// Returns the source's attributes for the unwrapped node without changing them.
		return Track(() => ((IDocument)this.SourceProvider).GetProperty(VfsNodeExtensions.GetPrimaryLinkTarget(node)));
	}

	public virtual NodeAttributes GetPropertyByPath(INodePath path)
	{
		EnsureNotDisposed();

		// Maps the path and returns the source's attributes as they are.
		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ((IDocument)this.SourceProvider).GetPropertyByPath(sourcePath);
		});
	}

	public virtual FileTimes GetAttribute(INode node)
	{
		EnsureNotDisposed();

		// Returns the source's FileTimes for the unwrapped node as they are.
		return Track(() => ((IDocument)this.SourceProvider).GetAttribute(VfsNodeExtensions.GetPrimaryLinkTarget(node)));
	}

	public virtual FileTimes GetAttributeByPath(INodePath path)
	{
		EnsureNotDisposed();

		// Maps the path and returns the source's FileTimes unchanged.
		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ((IDocument)this.SourceProvider).GetAttributeByPath(sourcePath);
		});
	}

	public virtual INode SetAttribute(INode node, FileTimes times)
	{
		EnsureNotDisposed();

		// The times pass through unchanged, and the returned node is remapped.
		return Track(() => ExecuteNode(() => ((IDocument)this.SourceProvider).SetAttribute(VfsNodeExtensions.GetPrimaryLinkTarget(node), times)));
	}

	public virtual INode SetAttributeByPath(INodePath path, FileTimes times)
	{
		EnsureNotDisposed();

		// Maps the path, then remaps the node the source returns.
		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ExecuteNode(() => ((IDocument)this.SourceProvider).SetAttributeByPath(sourcePath, times));
		});
	}

	/// <summary>
	/// The source's sequence is wrapped in a lazy Select. Each child is remapped by ExecuteNode
	/// only when the caller enumerates, and that happens after Track has returned. The cast to T
	/// throws InvalidCastException if ResolveNode returns a node that is not a T.
	/// </summary>
	public virtual IEnumerable<T> GetChildren<T>(INode node, SearchScope scope = SearchScope.Default2) where T : class, INode
	{
		EnsureNotDisposed();

		return Track(() => ((IDocument)this.SourceProvider).GetChildren<T>(VfsNodeExtensions.GetPrimaryLinkTarget(node), scope).Select(child => (T)ExecuteNode(() => child)));
	}

	/// <summary>
	/// Same as GetChildren, except that the path is mapped first; children are remapped lazily
	/// during enumeration.
	/// </summary>
	public virtual IEnumerable<T> GetChildrenByPath<T>(INodePath path, SearchScope scope = SearchScope.Default2) where T : class, INode
	{
		EnsureNotDisposed();

		return Track(() =>
		{
			INodePath sourcePath = MapToSource(path);
			return ((IDocument)this.SourceProvider).GetChildrenByPath<T>(sourcePath, scope).Select(child => (T)ExecuteNode(() => child));
		});
	}

	/// <summary>
	/// The source path of the unwrapped node is converted by MapPath. Example: with RealPath /data,
	/// a node at /data/a comes back under the alias path as a; a node outside /data keeps its path.
	/// </summary>
	public virtual INodePath GetPath(INode node)
	{
		EnsureNotDisposed();

		return Track(() => MapPath(this.SourceProvider.GetPath(VfsNodeExtensions.GetPrimaryLinkTarget(node))));
	}

	public virtual void Refresh()
	{
	}

	/// <summary>
	/// Forwarded only when the source implements IScriptContext; otherwise the call does nothing.
	/// These resolver methods neither check disposal nor run inside Track.
	/// </summary>
	public virtual void AttachResolver(INodeQuery query)
	{
		if(m_helperDecoratorProvider != null)
		{
			m_helperDecoratorProvider.AttachResolver(query);
		}
	}

	public virtual void ApplyResolver(INodeQuery query)
	{
		if(m_helperDecoratorProvider != null)
		{
			m_helperDecoratorProvider.ApplyResolver(query);
		}
	}

	/// <summary>
	/// Returns null when the source lacks IScriptContext; otherwise returns the source's resolver
	/// unchanged.
	/// </summary>
	public virtual INodeQuery GetResolver()
	{
		if(m_helperDecoratorProvider == null)
		{
			return null;
		}

		return m_helperDecoratorProvider.GetResolver();
	}

	/// <summary>
	/// The transform is handed to the source as is and runs against the source's resolver.
	/// </summary>
	public virtual void TransformResolver(Func<INodeQuery, INodeQuery> transform)
	{
		if(m_helperDecoratorProvider != null)
		{
			m_helperDecoratorProvider.TransformResolver(transform);
		}
	}

	/// <summary>
	/// Returns null when the source lacks IScriptContext; otherwise returns the source's NodeCache.
	/// </summary>
	public virtual NodeCache GetExtents()
	{
		if(m_helperDecoratorProvider == null)
		{
			return null;
		}

		return m_helperDecoratorProvider.GetExtents();
	}

	/// <summary>
	/// The second and third values both come from MountProtocol, because DetachedName2 returns it.
	/// Reading these properties after Dispose throws ObjectDisposedException.
	/// </summary>
	public override string ToString() => StringFormatter.Format("Vfs(AliasPath)Provider: {0} Protocol: {1}, AliasProtocol: {2}, PathMapping: {3}", new object[] { GetType().Name, this.DetachedName2, this.MountProtocol, this.PathMapping });

	#endregion

	#region Methods/Protected

	/// <summary>
	/// ExecuteNode calls this only for a non-null, non-detached source node whose path MapPath
	/// changed, passing that new alias path. Whatever it returns is what callers and event
	/// subscribers see.
	/// </summary>
	protected abstract INode ResolveNode(INode node, INodePath path);

	/// <summary>
	/// Nothing happens when disposing is false. DetachEventHandlers reads the registry's entries,
	/// so it runs before the registry is disposed.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if(disposing == false)
		{
			return;
		}

		#region Managed

		m_emittingEventsCounter.Dispose();
		DetachEventHandlers();
		m_eventManager.Dispose();

		#endregion
	}

	/// <summary>
	/// Raises this thread's counter while action runs, so RaiseEvent forwards source events raised
	/// during that time. Example: on a thread at 0, the count is 1 during the call and 0
	/// afterwards. An event fired at that moment from another thread sees that thread's own count
	/// of 0 and is dropped. A lazy sequence returned by action is enumerated only after the count
	/// has dropped.
	/// </summary>
	protected T Track<T>(Func<T> action)
	{
		try
		{
			m_emittingEventsCounter.Value++;
			return action();
		}
		finally
		{
			m_emittingEventsCounter.Value--;
		}
	}

	/// <summary>
	/// A node created under a parent inside the alias is rebuilt by CreateNode at the parent's path
	/// plus the node's file name, with that parent as its parent. Under any other parent, the
	/// source node is returned as is.
	/// </summary>
	protected virtual INode MapNode(INode node, IGroupNode parent)
	{
		if(IsUnderMount(parent.FullPath))
		{
			return VfsNodeExtensions.CreateNode(node, parent.FullPath.Append(node.FileName), parent);
		}

		return node;
	}

	/// <summary>
	/// Overridable hook; GetRootCore and OnSourceNodeRemoved use it to obtain the alias root.
	/// </summary>
	protected virtual IGroupNode GetRootNode() => m_rootNode;

	/// <summary>
	/// Ensures that all preconditions that need to be fulfilled before any operation can be done are met.
	/// </summary>
	/// <exception cref="ObjectDisposedException">Cannot perform the operation because the related object has been disposed of.</exception>
	protected void EnsureNotDisposed()
	{
		// Called at the top of most public members so that use after Dispose fails with
		// ObjectDisposedException named after the runtime type.
		if(m_disposed)
		{
			throw new ObjectDisposedException(this.GetType().FullName);
		}
	}

	/// <summary>
	/// Wraps an already built value without deferring any work. It is used where args are forwarded
	/// unchanged.
	/// </summary>
	protected virtual Lazy<T> WrapLazy<T>(T value) => new Lazy<T>(() => value);

	/// <summary>
	/// Builds the action RaiseEvent runs after subscribers return. If the forwarded item was built
	/// and a subscriber marked it completed, the source's item is marked completed too, so
	/// completion flows back through the wrapper. If the item was never built, nothing is copied.
	/// </summary>
	protected static Action CreateEventAction<T>(CompletableItem<T> target, Lazy<CompletableItem<T>> args)
	{
		void Function()
		{
			if(args.IsValueCreated == false)
			{
				return;
			}

			if(args.Value.IsCompleted)
			{
				target.MarkCompleted();
			}
		}

		return Function;
	}

	/// <summary>
	/// Rewrites a source path into alias form. A path not under or equal to RealPath comes back as
	/// the same instance, and ExecuteNode relies on that with ReferenceEquals. RealPath itself
	/// becomes AliasPath. Any other path loses RealPath's characters from the front and a leading
	/// slash, and is joined to the alias path's full value under the mount protocol.
	/// </summary>
	protected virtual INodePath MapPath(INodePath path)
	{
		if(IsMountRoot(path) == false)
		{
			return path;
		}

		if(IsAliasRoot(path))
		{
			return this.PathMapping.AliasPath;
		}

		// Cuts by character count, not by segments. Example: for RealPath value /data and path
		// value /data/a/b, removing 5 characters leaves /a/b, and trimming gives a/b, which is
		// joined after the alias path's full value.
		string relativePath = PathUtil.TrimLeadingSlash(path.Value.Remove(0, this.PathMapping.RealPath.Value.Length));

		return INodePath.Create(this.MountProtocol, new string[] { this.PathMapping.AliasPath.GetFullValue(), relativePath });
	}

	/// <summary>
	/// True only for the real path itself, which MapPath turns into AliasPath.
	/// </summary>
	protected virtual bool IsAliasRoot(INodePath path) => path.Equals(this.PathMapping.RealPath);

	/// <summary>
	/// True for RealPath and any path beneath it, as judged by IsUnderOrEqual; it tests the real
	/// side, whereas IsUnderMount tests the alias side.
	/// </summary>
	protected bool IsMountRoot(INodePath path) => path.IsUnderOrEqual(this.PathMapping.RealPath);

	/// <summary>
	/// Builds the action RaiseEvent runs after subscribers return. If the forwarded args were built
	/// and Changed is set, their value is copied into the source's args. The copied value is
	/// whatever a subscriber left, in alias form, and it is not converted back to source form.
	/// </summary>
	protected static Action CreateEventHandlerAction<T>(ValueChangedEventArgs<T> target, Lazy<ValueChangedEventArgs<T>> args)
	{
		void Function()
		{
			if(args.IsValueCreated == false)
			{
				return;
			}

			if(args.Value.Changed)
			{
				target.Value = args.Value.Value;
			}
		}

		return Function;
	}

	/// <summary>
	/// Used by the CompletableItem&lt;INode&gt; events. The node is remapped only when the Lazy is
	/// first read, and RaiseEvent reads it only when tracking is on and a subscriber exists, so
	/// unobserved events do no mapping.
	/// </summary>
	protected virtual void RaiseNodeEvent(object eventId, CompletableItem<INode> e)
	{
		Lazy<CompletableItem<INode>> args = new Lazy<CompletableItem<INode>>(() => new CompletableItem<INode>(MapNodeOnly(e.Value)));
		RaiseEvent(eventId, args, CreateEventAction(e, args));
	}

	/// <summary>
	/// Runs ExecuteNode on a node already in hand. Null and detached nodes pass through, nodes
	/// outside the real path are returned as is, and the rest go through ResolveNode.
	/// </summary>
	protected virtual INode MapNodeOnly(INode node) => ExecuteNode(() => node);

	/// <summary>
	/// Remaps the node in Item1 and keeps Item2. The optional transform is applied to the new args
	/// and defaults to identity; every caller in this class passes null.
	/// </summary>
	protected virtual void RaiseValueEvent<TValue>(object eventId, ValueChangedEventArgs<Tuple<INode, TValue>> e, Func<ValueChangedEventArgs<Tuple<INode, TValue>>, ValueChangedEventArgs<Tuple<INode, TValue>>> transform = null)
	{
		Func<ValueChangedEventArgs<Tuple<INode, TValue>>, ValueChangedEventArgs<Tuple<INode, TValue>>> apply = transform ?? (x => x);
		Lazy<ValueChangedEventArgs<Tuple<INode, TValue>>> args = new Lazy<ValueChangedEventArgs<Tuple<INode, TValue>>>(() => apply(new ValueChangedEventArgs<Tuple<INode, TValue>>(Tuple.Create(MapNodeOnly(e.Value.Item1), e.Value.Item2))));
		RaiseEvent(eventId, args, CreateEventHandlerAction(e, args));
	}

	/// <summary>
	/// The items are read at raise time, and the Lazy later maps those two nodes, first then
	/// second, into a new pair.
	/// </summary>
	protected virtual void RaisePairEvent(object eventId, ValueChangedEventArgs<Tuple<INode, INode>> e)
	{
		INode first = e.Value.Item1;
		INode second = e.Value.Item2;
		Lazy<ValueChangedEventArgs<Tuple<INode, INode>>> args = new Lazy<ValueChangedEventArgs<Tuple<INode, INode>>>(() =>
		{
			INode mappedFirst = MapNodeOnly(first);
			INode mappedSecond = MapNodeOnly(second);
			return new ValueChangedEventArgs<Tuple<INode, INode>>(Tuple.Create(mappedFirst, mappedSecond));
		});
		RaiseEvent(eventId, args, CreateEventHandlerAction(e, args));
	}

	/// <summary>
	/// Remaps the single node into new args; RaiseNodeValueEvent below does the same mapping.
	/// </summary>
	protected virtual void RaiseSingleEvent(object eventId, ValueChangedEventArgs<INode> e)
	{
		Lazy<ValueChangedEventArgs<INode>> args = new Lazy<ValueChangedEventArgs<INode>>(() => new ValueChangedEventArgs<INode>(MapNodeOnly(e.Value)));
		RaiseEvent(eventId, args, CreateEventHandlerAction(e, args));
	}

	/// <summary>
	/// Remaps the node in Item1, keeps Item2, and propagates completion back to the source item.
	/// </summary>
	protected virtual void RaiseValueListEvent<TValue>(object eventId, CompletableItem<Tuple<INode, TValue>> e)
	{
		Lazy<CompletableItem<Tuple<INode, TValue>>> args = new Lazy<CompletableItem<Tuple<INode, TValue>>>(() => new CompletableItem<Tuple<INode, TValue>>(Tuple.Create(MapNodeOnly(e.Value.Item1), e.Value.Item2)));
		RaiseEvent(eventId, args, CreateEventAction(e, args));
	}

	/// <summary>
	/// Remaps only the node in Item1; Item2 and Item3 are forwarded unchanged, and a changed value
	/// is copied back.
	/// </summary>
	protected virtual void RaiseTripleEvent<T1, T2>(object eventId, ValueChangedEventArgs<Tuple<INode, T1, T2>> e)
	{
		Lazy<ValueChangedEventArgs<Tuple<INode, T1, T2>>> args = new Lazy<ValueChangedEventArgs<Tuple<INode, T1, T2>>>(() => new ValueChangedEventArgs<Tuple<INode, T1, T2>>(Tuple.Create(MapNodeOnly(e.Value.Item1), e.Value.Item2, e.Value.Item3)));
		RaiseEvent(eventId, args, CreateEventHandlerAction(e, args));
	}

	/// <summary>
	/// The completable counterpart of RaiseTripleEvent: it applies the same mapping and propagates
	/// completion instead of a changed value.
	/// </summary>
	protected virtual void RaiseTripleListEvent<T1, T2>(object eventId, CompletableItem<Tuple<INode, T1, T2>> e)
	{
		Lazy<CompletableItem<Tuple<INode, T1, T2>>> args = new Lazy<CompletableItem<Tuple<INode, T1, T2>>>(() => new CompletableItem<Tuple<INode, T1, T2>>(Tuple.Create(MapNodeOnly(e.Value.Item1), e.Value.Item2, e.Value.Item3)));
		RaiseEvent(eventId, args, CreateEventAction(e, args));
	}

	/// <summary>
	/// Central mapper for node results. It runs the operation, returns null or detached nodes
	/// untouched, and asks MapPath for the node's alias path. It returns the node itself when
	/// MapPath hands back the same path instance, because such a node lies outside the real path.
	/// Only a changed path reaches ResolveNode.
	/// </summary>
	protected virtual INode ExecuteNode(Func<INode> operation)
	{
		INode node = operation();
		if(node == null || IsDetached(node))
		{
			return node;
		}

		INodePath mappedPath = MapPath(node.FullPath);
		// This is a reference comparison, not equality. For RealPath itself MapPath returns
		// AliasPath, a different instance, so the real root still reaches ResolveNode.
		if(object.ReferenceEquals(mappedPath, node.FullPath))
		{
			return node;
		}

		return ResolveNode(node, mappedPath);
	}

	/// <summary>
	/// Forwards a source event to this wrapper's subscribers. It returns early when the thread is
	/// outside Track or no subscriber exists for eventId, so the Lazy args are never built.
	/// Otherwise args.Value builds the remapped args, the handler runs with this wrapper as sender,
	/// and the write-back runs last. A throwing subscriber skips the write-back.
	/// </summary>
	protected virtual void RaiseEvent<T>(object eventId, Lazy<T> args, Action invocations = null) where T : EventArgs
	{
		Action invoke = invocations;
		if(invoke == null)
		{
			// An empty delegate lets the later call run without a null check when no write-back
			// was supplied.
			invoke = delegate { };
		}

		if(IsTracking() == false)
		{
			return;
		}

		EventHandler<T> del = m_eventManager.GetHandler<EventHandler<T>>(eventId);
		if(del == null)
		{
			return;
		}
		del(this, args.Value);

		invoke();
	}

	/// <summary>
	/// True for AliasPath and everything beneath it; this is the alias-side counterpart of
	/// IsMountRoot.
	/// </summary>
	protected virtual bool IsUnderMount(INodePath path) => path.IsUnderOrEqual(this.PathMapping.AliasPath);

	/// <summary>
	/// Null or empty becomes Empty, and paths outside the alias pass through unchanged. Otherwise
	/// the alias's leading segments are dropped and the rest appended to RealPath. Example: with an
	/// alias of two segments a/b, the path a/b/c/d becomes RealPath plus c and d, and a/b itself
	/// becomes RealPath with nothing appended.
	/// </summary>
	protected virtual INodePath MapToSource(INodePath path)
	{
		if(object.Equals(path, null) || path.Equals(INodePath.Empty))
		{
			return INodePath.Empty;
		}

		if(IsUnderMount(path) == false)
		{
			return path;
		}

		return INodePath.FromSegments(this.PathMapping.RealPath, path.Segments.Skip(this.PathMapping.AliasPath.GetSegmentCount()).ToArray());
	}

	#endregion

	#region Methods/Private

	/// <summary>
	/// Collects the ids of registry entries that still hold a handler and pairs each id with a
	/// fresh delegate bound to this instance. VfsProviderExtensions then removes those delegates
	/// from the underlying provider. The sequence is lazy and is evaluated when that extension
	/// enumerates it.
	/// </summary>
	private void DetachEventHandlers()
	{
		IEnumerable<KeyValuePair<object, Delegate>> handlers = m_eventManager.GetEntries()
			.Where(entry => entry.Value != null)
			.Select(entry => entry.Key)
			.Select(CreateAdapterEntry);

		VfsProviderExtensions.DetachEventHandlers(m_underlyingProvider, handlers);
	}

	/// <summary>
	/// Indexes the static table, so an id missing from it throws KeyNotFoundException.
	/// </summary>
	private Delegate Adapt(object eventId) => sm_eventAdapter[eventId](this);

	/// <summary>
	/// Groups outside the alias are already source groups and pass through. A group inside the
	/// alias is replaced by its secondary link target, not the primary one used elsewhere. The 'as'
	/// cast yields null if that target is not a group, and that null then goes to the source's
	/// create call.
	/// </summary>
	private IGroupNode ToSourceGroup(IGroupNode group)
	{
		if(IsUnderMount(group.FullPath) == false)
		{
			return group;
		}

		return VfsNodeExtensions.GetSecondaryLinkTarget(group) as IGroupNode;
	}

	private IEnumerable<INode> SelectMapped<TNode>(IEnumerable<INodePath> paths, Func<IEnumerable<INodePath>, IEnumerable<TNode>> select) where TNode : INode
	{
		// ToArray runs MapToSource once per input path. Each pair keeps the caller's path
		// alongside the source path, but only the source paths are handed on.
		PathMapping2<INodePath, INodePath>[] mappings = paths.Select(path => new PathMapping2<INodePath, INodePath>(path, MapToSource(path))).ToArray();

		// The results are mapped lazily through ExecuteNode as the sequence is enumerated.
		return select(mappings.Select(mapping => mapping.RealPath)).Select(node => ExecuteNode(() => node));
	}

	private TNode SelectMappedNode<TNode>(INodePath path, Func<INodePath, INode> select) where TNode : class, INode
	{
		INodePath sourcePath = MapToSource(path);
		// The source resolves the translated path, and the result is then remapped and narrowed
		// with 'as'.
		INode node = select(sourcePath);

		return ExecuteNode(() => node) as TNode;
	}

	/// <summary>
	/// True only while the current thread is inside at least one Track call.
	/// </summary>
	private bool IsTracking() => m_emittingEventsCounter.Value > 0;

	/// <summary>
	/// Checks the path as passed, before any mapping, and throws FileSystemException for a root
	/// path.
	/// </summary>
	private void EnsureNotRoot(INodePath path)
	{
		if(path.IsRoot)
		{
			throw new Rebex.IO.FileSystem.FileSystemException("Operation is not supported on the root node.");
		}
	}

	/// <summary>
	/// Compares the provider's DetachedName2 with a fixed marker. It reads node.Provider, so a node
	/// with a null Provider throws NullReferenceException here.
	/// </summary>
	private static bool IsDetached(INode node) => node.Provider.DetachedName2 == "!!DETACHED!!";

	/// <summary>
	/// Uses ==, which for these interface-typed values compares references. Only the exact root
	/// object captured at construction is swapped for the alias root.
	/// </summary>
	private IGroupNode GetRootCore()
	{
		IGroupNode root = this.SourceProvider.GetRoot();
		if(root == this.RootFolder)
		{
			return GetRootNode();
		}

		return root;
	}

	/// <summary>
	/// Pairs an event id with the delegate Adapt builds for this instance, in the shape
	/// DetachEventHandlers passes on.
	/// </summary>
	private KeyValuePair<object, Delegate> CreateAdapterEntry(object eventId) => new KeyValuePair<object, Delegate>(eventId, Adapt(eventId));

	#endregion

	#region Methods/Private/Source Event Handlers

	/// <summary>
	/// Forwards the source's own args object, with no remapping and no write-back action. A
	/// subscriber that completes it completes the source's item directly, because it is the same
	/// object.
	/// </summary>
	private void OnSourceValueChanged(object sender, CompletableItem<object> e)
	{
		RaiseEvent(SentinelRegistry.Sentinel01, new Lazy<CompletableItem<object>>(() => e), null);
	}

	/// <summary>
	/// WrapLazy forwards the source args unchanged. If Changed is set, the write-back copies the
	/// args' own value onto themselves.
	/// </summary>
	private void OnSourceNodeAdded(object sender, ValueChangedEventArgs<IGroupNode> e)
	{
		Lazy<ValueChangedEventArgs<IGroupNode>> args = WrapLazy(e);
		RaiseEvent(SentinelRegistry.Sentinel03, args, CreateEventHandlerAction(e, args));
	}

	/// <summary>
	/// Only the source root captured at construction is swapped for the wrapped alias root. A null
	/// value or any other group forwards the source args object itself. In the swap case, a Changed
	/// result copies the alias root into the source args.
	/// </summary>
	private void OnSourceNodeRemoved(object sender, ValueChangedEventArgs<IGroupNode> e)
	{
		Lazy<ValueChangedEventArgs<IGroupNode>> args = new Lazy<ValueChangedEventArgs<IGroupNode>>(() =>
		{
			if(e.Value != null && e.Value == this.RootFolder)
			{
				return new ValueChangedEventArgs<IGroupNode>(GetRootNode());
			}

			return e;
		});
		RaiseEvent(SentinelRegistry.Sentinel02, args, CreateEventHandlerAction(e, args));
	}

	private void OnSourcePathsChanged(object sender, CompletableItem<IEnumerable<INodePath>> e)
	{
		// The paths are mapped eagerly into an array before RaiseEvent checks tracking, so the
		// mapping happens even when no subscriber is listening.
		INodePath[] paths = e.Value.Select(MapPath).ToArray();
		Lazy<CompletableItem<IEnumerable<INodePath>>> args = new Lazy<CompletableItem<IEnumerable<INodePath>>>(() => new CompletableItem<IEnumerable<INodePath>>(paths));
		RaiseEvent(SentinelRegistry.Sentinel04, args, CreateEventAction(e, args));
	}

	private void OnSourceMappingsChanged(object sender, ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>> e) => RaiseMappingsEvent(SentinelRegistry.Sentinel05, e);

	/// <summary>
	/// Both projections are deferred Select sequences, so MapPath and MapNodeOnly run again each
	/// time a subscriber enumerates them. A null node list stays null, while a null path list makes
	/// Select throw ArgumentNullException.
	/// </summary>
	private void RaiseMappingsEvent(object eventId, ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>> e)
	{
		IEnumerable<INodePath> paths = e.Value.Item1.Select(MapPath);
		IEnumerable<INode> nodes = e.Value.Item2 == null ? null : e.Value.Item2.Select(MapNodeOnly);
		Lazy<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> args = new Lazy<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>>(() => new ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>(Tuple.Create(paths, nodes)));
		RaiseEvent(eventId, args, CreateEventHandlerAction(e, args));
	}

	private void OnSourceMappingsUpdated(object sender, ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>> e) => RaiseMappingsEvent(SentinelRegistry.Sentinel06, e);

	private void OnSourcePathChanged(object sender, CompletableItem<INodePath> e)
	{
		// The path is rewritten only when the args are first read, and completion flows back to
		// the source item.
		Lazy<CompletableItem<INodePath>> args = new Lazy<CompletableItem<INodePath>>(() => new CompletableItem<INodePath>(MapPath(e.Value)));
		RaiseEvent(SentinelRegistry.Sentinel07, args, CreateEventAction(e, args));
	}

	private void OnSourcePathNodeAdded(object sender, ValueChangedEventArgs<Tuple<INodePath, INode>> e) => RaisePathNodeEvent(SentinelRegistry.Sentinel08, e);

	/// <summary>
	/// Remaps the path and the node together when the args are first built, then copies a changed
	/// value back.
	/// </summary>
	private void RaisePathNodeEvent(object eventId, ValueChangedEventArgs<Tuple<INodePath, INode>> e)
	{
		Lazy<ValueChangedEventArgs<Tuple<INodePath, INode>>> args = new Lazy<ValueChangedEventArgs<Tuple<INodePath, INode>>>(() => new ValueChangedEventArgs<Tuple<INodePath, INode>>(Tuple.Create(MapPath(e.Value.Item1), MapNodeOnly(e.Value.Item2))));
		RaiseEvent(eventId, args, CreateEventHandlerAction(e, args));
	}

	private void OnSourcePathNodeRemoved(object sender, ValueChangedEventArgs<Tuple<INodePath, INode>> e) => RaisePathNodeEvent(SentinelRegistry.Sentinel09, e);

	private void OnSourceNodeChanged(object sender, CompletableItem<INode> e) => RaiseNodeEvent(SentinelRegistry.Sentinel10, e);

	private void OnSourceNodeFlagChanged(object sender, ValueChangedEventArgs<Tuple<INode, bool>> e) => RaiseFlagEvent(SentinelRegistry.Sentinel11, e);

	/// <summary>
	/// Remaps the node and keeps the bool; NodeFlagChanged and NodeFlagUpdated share this helper.
	/// </summary>
	private void RaiseFlagEvent(object eventId, ValueChangedEventArgs<Tuple<INode, bool>> e)
	{
		Lazy<ValueChangedEventArgs<Tuple<INode, bool>>> args = new Lazy<ValueChangedEventArgs<Tuple<INode, bool>>>(() => new ValueChangedEventArgs<Tuple<INode, bool>>(Tuple.Create(MapNodeOnly(e.Value.Item1), e.Value.Item2)));
		RaiseEvent(eventId, args, CreateEventHandlerAction(e, args));
	}

	private void OnSourceNodeFlagUpdated(object sender, ValueChangedEventArgs<Tuple<INode, bool>> e) => RaiseFlagEvent(SentinelRegistry.Sentinel12, e);

	private void OnSourceNodeCreated(object sender, CompletableItem<INode> e) => RaiseNodeEvent(SentinelRegistry.Sentinel13, e);

	private void OnSourceNodeDeleted(object sender, ValueChangedEventArgs<INode> e) => RaiseNodeValueEvent(SentinelRegistry.Sentinel14, e);

	/// <summary>
	/// Same mapping as RaiseSingleEvent; NodeDeleted and NodeRenamed use this one.
	/// </summary>
	private void RaiseNodeValueEvent(object eventId, ValueChangedEventArgs<INode> e)
	{
		Lazy<ValueChangedEventArgs<INode>> args = new Lazy<ValueChangedEventArgs<INode>>(() => new ValueChangedEventArgs<INode>(MapNodeOnly(e.Value)));
		RaiseEvent(eventId, args, CreateEventHandlerAction(e, args));
	}

	private void OnSourceNodeRenamed(object sender, ValueChangedEventArgs<INode> e) => RaiseNodeValueEvent(SentinelRegistry.Sentinel15, e);

	/// <summary>
	/// Keeps the name and remaps only the node, inside the Lazy, so the mapping happens only when a
	/// subscriber reads the args.
	/// </summary>
	private void OnSourceNamedNodeAdded(object sender, CompletableItem<Tuple<string, INode>> e)
	{
		Lazy<CompletableItem<Tuple<string, INode>>> args = new Lazy<CompletableItem<Tuple<string, INode>>>(() =>
		{
			INode node = MapNodeOnly(e.Value.Item2);
			return new CompletableItem<Tuple<string, INode>>(Tuple.Create(e.Value.Item1, node));
		});
		RaiseEvent(SentinelRegistry.Sentinel16, args, CreateEventAction(e, args));
	}

	/// <summary>
	/// Same mapping as OnSourceNamedNodeAdded, but with a changed-value write-back instead of
	/// completion.
	/// </summary>
	private void OnSourceNamedNodeRemoved(object sender, ValueChangedEventArgs<Tuple<string, INode>> e)
	{
		Lazy<ValueChangedEventArgs<Tuple<string, INode>>> args = new Lazy<ValueChangedEventArgs<Tuple<string, INode>>>(() =>
		{
			INode node = MapNodeOnly(e.Value.Item2);
			return new ValueChangedEventArgs<Tuple<string, INode>>(Tuple.Create(e.Value.Item1, node));
		});
		RaiseEvent(SentinelRegistry.Sentinel17, args, CreateEventHandlerAction(e, args));
	}

	private void OnSourceNodeLinked(object sender, ValueChangedEventArgs<Tuple<INode, INode>> e) => RaisePairEvent(SentinelRegistry.Sentinel18, e);

	private void OnSourceNodeMoved(object sender, CompletableItem<INode> e) => RaiseNodeEvent(SentinelRegistry.Sentinel19, e);

	/// <summary>
	/// Forwards the source args unchanged, and passes null as the action, so nothing is written
	/// back.
	/// </summary>
	private void OnSourceNodePathLinked(object sender, ValueChangedEventArgs<Tuple<INode, INodePath>> e)
	{
		Lazy<ValueChangedEventArgs<Tuple<INode, INodePath>>> args = WrapLazy(e);
		RaiseEvent(SentinelRegistry.Sentinel20, args, null);
	}

	private void OnSourceNodePathUnlinked(object sender, ValueChangedEventArgs<Tuple<INode, INodePath>> e)
	{
		// Keeps the node in Item1 and rewrites only the path in Item2 with MapPath.
		Lazy<ValueChangedEventArgs<Tuple<INode, INodePath>>> args = new Lazy<ValueChangedEventArgs<Tuple<INode, INodePath>>>(() => new ValueChangedEventArgs<Tuple<INode, INodePath>>(Tuple.Create(e.Value.Item1, MapPath(e.Value.Item2))));
		RaiseEvent(SentinelRegistry.Sentinel21, args, CreateEventHandlerAction(e, args));
	}

	private void OnSourceNodeTargetsChanged(object sender, CompletableItem<Tuple<INode, INode>> e) => RaisePairListEvent(SentinelRegistry.Sentinel22, e);

	/// <summary>
	/// The completable counterpart of RaisePairEvent: it maps both nodes in order and propagates
	/// completion back.
	/// </summary>
	private void RaisePairListEvent(object eventId, CompletableItem<Tuple<INode, INode>> e)
	{
		INode first = e.Value.Item1;
		INode second = e.Value.Item2;
		Lazy<CompletableItem<Tuple<INode, INode>>> args = new Lazy<CompletableItem<Tuple<INode, INode>>>(() =>
		{
			INode mappedFirst = MapNodeOnly(first);
			INode mappedSecond = MapNodeOnly(second);
			return new CompletableItem<Tuple<INode, INode>>(Tuple.Create(mappedFirst, mappedSecond));
		});
		RaiseEvent(eventId, args, CreateEventAction(e, args));
	}

	/// <summary>
	/// The items are captured at raise time. The Lazy then maps both nodes and the path, placing
	/// the path first as in the source tuple.
	/// </summary>
	private void OnSourceLinkChanged(object sender, ValueChangedEventArgs<Tuple<INodePath, INode, INode>> e)
	{
		INode first = e.Value.Item2;
		INode second = e.Value.Item3;
		INodePath path = e.Value.Item1;
		Lazy<ValueChangedEventArgs<Tuple<INodePath, INode, INode>>> args = new Lazy<ValueChangedEventArgs<Tuple<INodePath, INode, INode>>>(() =>
		{
			INode mappedFirst = MapNodeOnly(first);
			INode mappedSecond = MapNodeOnly(second);
			return new ValueChangedEventArgs<Tuple<INodePath, INode, INode>>(Tuple.Create(MapPath(path), mappedFirst, mappedSecond));
		});
		RaiseEvent(SentinelRegistry.Sentinel23, args, CreateEventHandlerAction(e, args));
	}

	private void OnSourceLinkAdded(object sender, ValueChangedEventArgs<Tuple<INode, INode>> e) => RaisePairEvent(SentinelRegistry.Sentinel24, e);

	private void OnSourceLinkUpdated(object sender, CompletableItem<Tuple<INode, INode>> e) => RaisePairListEvent(SentinelRegistry.Sentinel25, e);

	private void OnSourceLinkRemoved(object sender, ValueChangedEventArgs<Tuple<INode, INode>> e) => RaisePairEvent(SentinelRegistry.Sentinel26, e);

	private void OnSourceLinkSet(object sender, ValueChangedEventArgs<Tuple<INode, INode>> e) => RaisePairEvent(SentinelRegistry.Sentinel27, e);

	private void OnSourceNodeStateChanged(object sender, CompletableItem<INode> e) => RaiseNodeEvent(SentinelRegistry.Sentinel28, e);

	private void OnSourceNodeUpdated(object sender, ValueChangedEventArgs<INode> e) => RaiseSingleEvent(SentinelRegistry.Sentinel29, e);

	private void OnSourceNodeRefreshed(object sender, ValueChangedEventArgs<INode> e) => RaiseSingleEvent(SentinelRegistry.Sentinel30, e);

	private void OnSourceEntryChanged(object sender, CompletableItem<Tuple<INode, NodeInfo>> e) => RaiseValueListEvent<NodeInfo>(SentinelRegistry.Sentinel31, e);

	private void OnSourceEntryUpdated(object sender, ValueChangedEventArgs<Tuple<INode, NodeInfo>> e) => RaiseValueEvent<NodeInfo>(SentinelRegistry.Sentinel33, e, null);

	private void OnSourceNodeStored(object sender, ValueChangedEventArgs<INode> e) => RaiseSingleEvent(SentinelRegistry.Sentinel35, e);

	private void OnSourcePropertyStored(object sender, CompletableItem<Tuple<INode, NodeAttributes>> e) => RaiseValueListEvent<NodeAttributes>(SentinelRegistry.Sentinel36, e);

	private void OnSourcePropertyUpdated(object sender, ValueChangedEventArgs<Tuple<INode, NodeAttributes>> e) => RaiseValueEvent<NodeAttributes>(SentinelRegistry.Sentinel37, e, null);

	private void OnSourceNodeLoaded(object sender, ValueChangedEventArgs<INode> e) => RaiseSingleEvent(SentinelRegistry.Sentinel38, e);

	private void OnSourceNameChanged(object sender, CompletableItem<Tuple<INode, string>> e) => RaiseValueListEvent<string>(SentinelRegistry.Sentinel57, e);

	private void OnSourceNamedValueChanged(object sender, ValueChangedEventArgs<Tuple<INode, string, object>> e) => RaiseTripleEvent<string, object>(SentinelRegistry.Sentinel58, e);

	private void OnSourceNamedValueUpdated(object sender, ValueChangedEventArgs<Tuple<INode, string, object>> e) => RaiseTripleEvent<string, object>(SentinelRegistry.Sentinel59, e);

	private void OnSourceNamedValueSet(object sender, CompletableItem<Tuple<INode, string, object>> e) => RaiseTripleListEvent<string, object>(SentinelRegistry.Sentinel60, e);

	private void OnSourceNamedValueStored(object sender, ValueChangedEventArgs<Tuple<INode, string, object>> e) => RaiseTripleEvent<string, object>(SentinelRegistry.Sentinel61, e);

	private void OnSourceNameUpdated(object sender, ValueChangedEventArgs<Tuple<INode, string>> e) => RaiseValueEvent<string>(SentinelRegistry.Sentinel62, e, null);

	private void OnSourceExtentChanged(object sender, CompletableItem<Tuple<INode, FileTimes>> e) => RaiseValueListEvent<FileTimes>(SentinelRegistry.Sentinel39, e);

	private void OnSourceExtentUpdated(object sender, ValueChangedEventArgs<Tuple<INode, FileTimes>> e) => RaiseValueEvent<FileTimes>(SentinelRegistry.Sentinel40, e, null);

	private void OnSourceNodeSynced(object sender, ValueChangedEventArgs<INode> e) => RaiseSingleEvent(SentinelRegistry.Sentinel41, e);

	private void OnSourceNodeImported(object sender, CompletableItem<INode> e) => RaiseNodeEvent(SentinelRegistry.Sentinel42, e);

	private void OnSourceSizeChanged(object sender, ValueChangedEventArgs<Tuple<INode, long>> e) => RaiseValueEvent<long>(SentinelRegistry.Sentinel43, e, null);

	private void OnSourceSizeUpdated(object sender, ValueChangedEventArgs<Tuple<INode, long>> e) => RaiseValueEvent<long>(SentinelRegistry.Sentinel44, e, null);

	private void OnSourceNodeExported(object sender, CompletableItem<INode> e) => RaiseNodeEvent(SentinelRegistry.Sentinel45, e);

	private void OnSourceTimeChanged(object sender, ValueChangedEventArgs<Tuple<INode, NodeAttributes>> e) => RaiseValueEvent<NodeAttributes>(SentinelRegistry.Sentinel46, e, null);

	private void OnSourceTimeUpdated(object sender, ValueChangedEventArgs<Tuple<INode, NodeAttributes>> e) => RaiseValueEvent<NodeAttributes>(SentinelRegistry.Sentinel47, e, null);

	private void OnSourceNodeReset(object sender, CompletableItem<INode> e) => RaiseNodeEvent(SentinelRegistry.Sentinel48, e);

	private void OnSourceAttributeChanged(object sender, ValueChangedEventArgs<Tuple<INode, FileTimes>> e) => RaiseValueEvent<FileTimes>(SentinelRegistry.Sentinel49, e, null);

	private void OnSourceAttributeUpdated(object sender, ValueChangedEventArgs<Tuple<INode, FileTimes>> e) => RaiseValueEvent<FileTimes>(SentinelRegistry.Sentinel50, e, null);

	private void OnSourceNodeRenewed(object sender, CompletableItem<INode> e) => RaiseNodeEvent(SentinelRegistry.Sentinel51, e);

	private void OnSourceChildrenChanged(object sender, ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>> e) => RaiseChildrenEvent(SentinelRegistry.Sentinel52, e);

	/// <summary>
	/// The children are mapped with ToArray when the args are built, so each child is remapped
	/// once. A null child list stays null, and the SearchScope passes through unchanged.
	/// </summary>
	private void RaiseChildrenEvent(object eventId, ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>> e)
	{
		Lazy<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> args = new Lazy<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>>(() =>
		{
			INode node = MapNodeOnly(e.Value.Item1);
			IEnumerable<INode> children = e.Value.Item3 == null ? null : e.Value.Item3.Select(MapNodeOnly).ToArray();
			return new ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>(Tuple.Create(node, e.Value.Item2, children));
		});
		RaiseEvent(eventId, args, CreateEventHandlerAction(e, args));
	}

	private void OnSourceChildrenUpdated(object sender, ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>> e) => RaiseChildrenEvent(SentinelRegistry.Sentinel53, e);

	/// <summary>
	/// Remaps the node, keeps the AccessOptions, and propagates completion back.
	/// </summary>
	private void OnSourceOwnerChanged(object sender, CompletableItem<Tuple<INode, AccessOptions>> e) => RaiseValueListEvent<AccessOptions>(SentinelRegistry.Sentinel54, e);

	private void OnSourceOwnerDetailsChanged(object sender, ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>> e) => RaiseTripleEvent<AccessOptions, NodeInfo>(SentinelRegistry.Sentinel55, e);

	/// <summary>
	/// OwnerDetailsChanged and OwnerDetailsUpdated share RaiseTripleEvent, and they differ only by
	/// sentinel id.
	/// </summary>
	private void OnSourceOwnerDetailsUpdated(object sender, ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>> e) => RaiseTripleEvent<AccessOptions, NodeInfo>(SentinelRegistry.Sentinel56, e);

	#endregion

	#region Methods/Private/Source Subscriptions

	/// <summary>
	/// Each Attach and Detach pair adds or removes the matching OnSource handler on the source's
	/// event of the same name, and the registry receives them through the event accessors. A
	/// method-group conversion makes a new delegate each time, but delegate equality by target and
	/// method lets the Detach call remove what the Attach call added.
	/// </summary>
	private void AttachValueChanged() => this.SourceProvider.ValueChanged += OnSourceValueChanged;
	/// <summary>
	/// Reads the source through SourceProvider, so a call after Dispose throws
	/// ObjectDisposedException.
	/// </summary>
	private void DetachValueChanged() => this.SourceProvider.ValueChanged -= OnSourceValueChanged;
	private void AttachNodeAdded() => this.SourceProvider.NodeAdded += OnSourceNodeAdded;
	private void DetachNodeAdded() => this.SourceProvider.NodeAdded -= OnSourceNodeAdded;
	private void AttachNodeRemoved() => this.SourceProvider.NodeRemoved += OnSourceNodeRemoved;
	private void DetachNodeRemoved() => this.SourceProvider.NodeRemoved -= OnSourceNodeRemoved;
	private void AttachPathsChanged() => this.SourceProvider.PathsChanged += OnSourcePathsChanged;
	private void DetachPathsChanged() => this.SourceProvider.PathsChanged -= OnSourcePathsChanged;
	private void AttachMappingsChanged() => this.SourceProvider.MappingsChanged += OnSourceMappingsChanged;
	private void DetachMappingsChanged() => this.SourceProvider.MappingsChanged -= OnSourceMappingsChanged;
	private void AttachMappingsUpdated() => this.SourceProvider.MappingsUpdated += OnSourceMappingsUpdated;
	private void DetachMappingsUpdated() => this.SourceProvider.MappingsUpdated -= OnSourceMappingsUpdated;
	private void AttachPathChanged() => this.SourceProvider.PathChanged += OnSourcePathChanged;
	private void DetachPathChanged() => this.SourceProvider.PathChanged -= OnSourcePathChanged;
	private void AttachPathNodeAdded() => this.SourceProvider.PathNodeAdded += OnSourcePathNodeAdded;
	private void DetachPathNodeAdded() => this.SourceProvider.PathNodeAdded -= OnSourcePathNodeAdded;
	private void AttachPathNodeRemoved() => this.SourceProvider.PathNodeRemoved += OnSourcePathNodeRemoved;
	private void DetachPathNodeRemoved() => this.SourceProvider.PathNodeRemoved -= OnSourcePathNodeRemoved;
	private void AttachNodeChanged() => this.SourceProvider.NodeChanged += OnSourceNodeChanged;
	private void DetachNodeChanged() => this.SourceProvider.NodeChanged -= OnSourceNodeChanged;
	private void AttachNodeFlagChanged() => this.SourceProvider.NodeFlagChanged += OnSourceNodeFlagChanged;
	private void DetachNodeFlagChanged() => this.SourceProvider.NodeFlagChanged -= OnSourceNodeFlagChanged;
	private void AttachNodeFlagUpdated() => this.SourceProvider.NodeFlagUpdated += OnSourceNodeFlagUpdated;
	private void DetachNodeFlagUpdated() => this.SourceProvider.NodeFlagUpdated -= OnSourceNodeFlagUpdated;
	private void AttachNodeCreated() => this.SourceProvider.NodeCreated += OnSourceNodeCreated;
	private void DetachNodeCreated() => this.SourceProvider.NodeCreated -= OnSourceNodeCreated;
	private void AttachNodeDeleted() => this.SourceProvider.NodeDeleted += OnSourceNodeDeleted;
	private void DetachNodeDeleted() => this.SourceProvider.NodeDeleted -= OnSourceNodeDeleted;
	private void AttachNodeRenamed() => this.SourceProvider.NodeRenamed += OnSourceNodeRenamed;
	private void DetachNodeRenamed() => this.SourceProvider.NodeRenamed -= OnSourceNodeRenamed;
	private void AttachNamedNodeAdded() => this.SourceProvider.NamedNodeAdded += OnSourceNamedNodeAdded;
	private void DetachNamedNodeAdded() => this.SourceProvider.NamedNodeAdded -= OnSourceNamedNodeAdded;
	private void AttachNamedNodeRemoved() => this.SourceProvider.NamedNodeRemoved += OnSourceNamedNodeRemoved;
	private void DetachNamedNodeRemoved() => this.SourceProvider.NamedNodeRemoved -= OnSourceNamedNodeRemoved;
	private void AttachNodeLinked() => this.SourceProvider.NodeLinked += OnSourceNodeLinked;
	private void DetachNodeLinked() => this.SourceProvider.NodeLinked -= OnSourceNodeLinked;
	private void AttachNodeMoved() => this.SourceProvider.NodeMoved += OnSourceNodeMoved;
	private void DetachNodeMoved() => this.SourceProvider.NodeMoved -= OnSourceNodeMoved;
	private void AttachNodePathLinked() => this.SourceProvider.NodePathLinked += OnSourceNodePathLinked;
	private void DetachNodePathLinked() => this.SourceProvider.NodePathLinked -= OnSourceNodePathLinked;
	private void AttachNodePathUnlinked() => this.SourceProvider.NodePathUnlinked += OnSourceNodePathUnlinked;
	private void DetachNodePathUnlinked() => this.SourceProvider.NodePathUnlinked -= OnSourceNodePathUnlinked;
	private void AttachNodeTargetsChanged() => this.SourceProvider.NodeTargetsChanged += OnSourceNodeTargetsChanged;
	private void DetachNodeTargetsChanged() => this.SourceProvider.NodeTargetsChanged -= OnSourceNodeTargetsChanged;
	private void AttachLinkChanged() => this.SourceProvider.LinkChanged += OnSourceLinkChanged;
	private void DetachLinkChanged() => this.SourceProvider.LinkChanged -= OnSourceLinkChanged;
	private void AttachLinkAdded() => this.SourceProvider.LinkAdded += OnSourceLinkAdded;
	private void DetachLinkAdded() => this.SourceProvider.LinkAdded -= OnSourceLinkAdded;
	private void AttachLinkUpdated() => this.SourceProvider.LinkUpdated += OnSourceLinkUpdated;
	private void DetachLinkUpdated() => this.SourceProvider.LinkUpdated -= OnSourceLinkUpdated;
	private void AttachLinkRemoved() => this.SourceProvider.LinkRemoved += OnSourceLinkRemoved;
	private void DetachLinkRemoved() => this.SourceProvider.LinkRemoved -= OnSourceLinkRemoved;
	private void AttachLinkSet() => this.SourceProvider.LinkSet += OnSourceLinkSet;
	private void DetachLinkSet() => this.SourceProvider.LinkSet -= OnSourceLinkSet;
	private void AttachNodeStateChanged() => this.SourceProvider.NodeStateChanged += OnSourceNodeStateChanged;
	private void DetachNodeStateChanged() => this.SourceProvider.NodeStateChanged -= OnSourceNodeStateChanged;
	private void AttachNodeUpdated() => this.SourceProvider.NodeUpdated += OnSourceNodeUpdated;
	private void DetachNodeUpdated() => this.SourceProvider.NodeUpdated -= OnSourceNodeUpdated;
	private void AttachNodeRefreshed() => this.SourceProvider.NodeRefreshed += OnSourceNodeRefreshed;
	private void DetachNodeRefreshed() => this.SourceProvider.NodeRefreshed -= OnSourceNodeRefreshed;
	private void AttachEntryChanged() => this.SourceProvider.EntryChanged += OnSourceEntryChanged;
	private void DetachEntryChanged() => this.SourceProvider.EntryChanged -= OnSourceEntryChanged;
	private void AttachEntryUpdated() => this.SourceProvider.EntryUpdated += OnSourceEntryUpdated;
	private void DetachEntryUpdated() => this.SourceProvider.EntryUpdated -= OnSourceEntryUpdated;
	private void AttachNodeStored() => this.SourceProvider.NodeStored += OnSourceNodeStored;
	private void DetachNodeStored() => this.SourceProvider.NodeStored -= OnSourceNodeStored;
	private void AttachPropertyStored() => this.SourceProvider.PropertyStored += OnSourcePropertyStored;
	private void DetachPropertyStored() => this.SourceProvider.PropertyStored -= OnSourcePropertyStored;
	private void AttachPropertyUpdated() => this.SourceProvider.PropertyUpdated += OnSourcePropertyUpdated;
	private void DetachPropertyUpdated() => this.SourceProvider.PropertyUpdated -= OnSourcePropertyUpdated;
	private void AttachNodeLoaded() => this.SourceProvider.NodeLoaded += OnSourceNodeLoaded;
	private void DetachNodeLoaded() => this.SourceProvider.NodeLoaded -= OnSourceNodeLoaded;
	private void AttachNameChanged() => this.SourceProvider.NameChanged += OnSourceNameChanged;
	private void DetachNameChanged() => this.SourceProvider.NameChanged -= OnSourceNameChanged;
	private void AttachNamedValueChanged() => this.SourceProvider.NamedValueChanged += OnSourceNamedValueChanged;
	private void DetachNamedValueChanged() => this.SourceProvider.NamedValueChanged -= OnSourceNamedValueChanged;
	private void AttachNamedValueUpdated() => this.SourceProvider.NamedValueUpdated += OnSourceNamedValueUpdated;
	private void DetachNamedValueUpdated() => this.SourceProvider.NamedValueUpdated -= OnSourceNamedValueUpdated;
	private void AttachNamedValueSet() => this.SourceProvider.NamedValueSet += OnSourceNamedValueSet;
	private void DetachNamedValueSet() => this.SourceProvider.NamedValueSet -= OnSourceNamedValueSet;
	private void AttachNamedValueStored() => this.SourceProvider.NamedValueStored += OnSourceNamedValueStored;
	private void DetachNamedValueStored() => this.SourceProvider.NamedValueStored -= OnSourceNamedValueStored;
	private void AttachNameUpdated() => this.SourceProvider.NameUpdated += OnSourceNameUpdated;
	private void DetachNameUpdated() => this.SourceProvider.NameUpdated -= OnSourceNameUpdated;
	private void AttachExtentChanged() => this.SourceProvider.ExtentChanged += OnSourceExtentChanged;
	private void DetachExtentChanged() => this.SourceProvider.ExtentChanged -= OnSourceExtentChanged;
	private void AttachExtentUpdated() => this.SourceProvider.ExtentUpdated += OnSourceExtentUpdated;
	private void DetachExtentUpdated() => this.SourceProvider.ExtentUpdated -= OnSourceExtentUpdated;
	private void AttachNodeSynced() => this.SourceProvider.NodeSynced += OnSourceNodeSynced;
	private void DetachNodeSynced() => this.SourceProvider.NodeSynced -= OnSourceNodeSynced;
	private void AttachNodeImported() => this.SourceProvider.NodeImported += OnSourceNodeImported;
	private void DetachNodeImported() => this.SourceProvider.NodeImported -= OnSourceNodeImported;
	private void AttachSizeChanged() => this.SourceProvider.SizeChanged += OnSourceSizeChanged;
	private void DetachSizeChanged() => this.SourceProvider.SizeChanged -= OnSourceSizeChanged;
	private void AttachSizeUpdated() => this.SourceProvider.SizeUpdated += OnSourceSizeUpdated;
	private void DetachSizeUpdated() => this.SourceProvider.SizeUpdated -= OnSourceSizeUpdated;
	private void AttachNodeExported() => this.SourceProvider.NodeExported += OnSourceNodeExported;
	private void DetachNodeExported() => this.SourceProvider.NodeExported -= OnSourceNodeExported;
	private void AttachTimeChanged() => this.SourceProvider.TimeChanged += OnSourceTimeChanged;
	private void DetachTimeChanged() => this.SourceProvider.TimeChanged -= OnSourceTimeChanged;
	private void AttachTimeUpdated() => this.SourceProvider.TimeUpdated += OnSourceTimeUpdated;
	private void DetachTimeUpdated() => this.SourceProvider.TimeUpdated -= OnSourceTimeUpdated;
	private void AttachNodeReset() => this.SourceProvider.NodeReset += OnSourceNodeReset;
	private void DetachNodeReset() => this.SourceProvider.NodeReset -= OnSourceNodeReset;
	private void AttachAttributeChanged() => this.SourceProvider.AttributeChanged += OnSourceAttributeChanged;
	private void DetachAttributeChanged() => this.SourceProvider.AttributeChanged -= OnSourceAttributeChanged;
	private void AttachAttributeUpdated() => this.SourceProvider.AttributeUpdated += OnSourceAttributeUpdated;
	private void DetachAttributeUpdated() => this.SourceProvider.AttributeUpdated -= OnSourceAttributeUpdated;
	private void AttachNodeRenewed() => this.SourceProvider.NodeRenewed += OnSourceNodeRenewed;
	private void DetachNodeRenewed() => this.SourceProvider.NodeRenewed -= OnSourceNodeRenewed;
	private void AttachChildrenChanged() => this.SourceProvider.ChildrenChanged += OnSourceChildrenChanged;
	private void DetachChildrenChanged() => this.SourceProvider.ChildrenChanged -= OnSourceChildrenChanged;
	private void AttachChildrenUpdated() => this.SourceProvider.ChildrenUpdated += OnSourceChildrenUpdated;
	private void DetachChildrenUpdated() => this.SourceProvider.ChildrenUpdated -= OnSourceChildrenUpdated;
	private void AttachOwnerChanged() => this.SourceProvider.OwnerChanged += OnSourceOwnerChanged;
	private void DetachOwnerChanged() => this.SourceProvider.OwnerChanged -= OnSourceOwnerChanged;
	private void AttachOwnerDetailsChanged() => this.SourceProvider.OwnerDetailsChanged += OnSourceOwnerDetailsChanged;
	private void DetachOwnerDetailsChanged() => this.SourceProvider.OwnerDetailsChanged -= OnSourceOwnerDetailsChanged;
	/// <summary>
	/// Attaches the last OnSource handler in the table; the sentinel id it pairs with is set in the
	/// OwnerDetailsUpdated accessor.
	/// </summary>
	private void AttachOwnerDetailsUpdated() => this.SourceProvider.OwnerDetailsUpdated += OnSourceOwnerDetailsUpdated;
	/// <summary>
	/// Like every Detach method, this one reaches the source through SourceProvider and fails after
	/// Dispose.
	/// </summary>
	private void DetachOwnerDetailsUpdated() => this.SourceProvider.OwnerDetailsUpdated -= OnSourceOwnerDetailsUpdated;

	#endregion
}
