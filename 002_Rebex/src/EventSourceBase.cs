/*
 * Provides the shared base for providers identified by a protocol name. The constructor validates
 * that name, derives a prefix from it, builds a node cache, a deferred action queue and a path
 * filter, and then hands the new instance to ApplyNodeUpdate. Subclasses supply the node
 * operations through the abstract methods, such as enumerating children, resolving parents and
 * reading attributes. Each event's backing delegate field is updated with a lock-free
 * compare-and-swap loop, so concurrent subscribe and unsubscribe calls need no lock. Equality
 * rests on the protocol prefix alone.
 */
using System;
using System.Collections.Generic;
using System.Threading;

internal abstract partial class EventSourceBase : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, IDisposable,
	INodeResolver, IDocumentVisitor, IScriptContext, IEquatable<EventSourceBase>
{
	/// <summary>
	/// Message texts exposed as public constants. As const values they are copied into any assembly
	/// that reads them at compile time, so a changed text reaches those callers only after they are
	/// rebuilt.
	/// </summary>
	public const string NodeExistsMessage = "Node already exists.";
	public const string UnsupportedNodeMessage = "IVfsProvider does not support this node.";
	public const string AdoptDetachedNodeMessage = "Could not adopt detached node.";
	public const string NotDirectoryMessage = "Could not provide children nodes  - node is not directory.";
	public const string ExtendedPropertyLinkMessage = "Extended property - link node target";
	public const string RootOperationNotSupportedMessage = "Operation is not supported on the root node.";
	public const string RootInitFailedMessage = "Could not initialize root nodes.";
	public const string OperationCanceledMessage = "VfsProvider operation canceled by the user.";

	/// <summary>
	/// Created once in the constructor, with RunDeferredOperation as its first queued action. Being
	/// readonly, the same queue instance lasts for the object's lifetime.
	/// </summary>
	private readonly DeferredActionQueue lifetime;
	/// <summary>
	/// Holds the nodes passed to the constructor. It is created only when that array is non-null,
	/// so a caller passing null explicitly as the params argument leaves this field null.
	/// </summary>
	private readonly List<INode> children;
	/// <summary>
	/// Chosen once in the constructor from Options.Verbose and, being readonly, never reassigned.
	/// </summary>
	private readonly Func<INodePath, bool> nodeFilter;
	/// <summary>
	/// The protocol name followed by a colon; for example, the name "abc" gives "abc:". It backs
	/// ProtocolRoot and is the only value Equals compares.
	/// </summary>
	private readonly string protocolPrefix;
	private readonly NodeCache nodeStore;
	private readonly ProcessingOptions options;
	private ChildCollection childCache;
	/// <summary>
	/// Lifecycle flags. The constructor sets each of them to false explicitly, which matches the
	/// default value of bool.
	/// </summary>
	private bool isInitialized;
	/// <summary>
	/// Lookup tables mapping a SearchScope to the function that merges, creates or renames nodes
	/// for that scope.
	/// </summary>
	private Dictionary<SearchScope, Func<INode, INode, INode>> mergeOperators;
	private Dictionary<SearchScope, Func<INode, INode, INode>> conflictMergers;
	private bool isDisposed;
	private Dictionary<SearchScope, Func<string, IGroupNode, NodeAttributeStore, INode>> nodeFactories;
	private Dictionary<SearchScope, Func<INode, INode, INode>> renameOperators;
	private bool rootInitialized;
	private INodeQuery defaultNodeFactory;
	private IDocumentEvents rootNode;
	/// <summary>
	/// Each of these delegate fields holds the invocation list of one event. Subscribers reach them
	/// through add and remove accessors like those below, which replace the whole delegate
	/// atomically.
	/// </summary>
	private EventHandler<CompletableItem<object>> stateChangedHandler;
	private EventHandler<ValueChangedEventArgs<IGroupNode>> openingHandler;
	private EventHandler<ValueChangedEventArgs<IGroupNode>> closingHandler;
	private EventHandler<CompletableItem<IEnumerable<INodePath>>> nodesListedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> childrenLoadingHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> childrenLoadedHandler;
	private EventHandler<CompletableItem<INodePath>> nodeCreatedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> nodeAdoptedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> nodeDetachedHandler;
	private EventHandler<CompletableItem<INode>> nodeRenamedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> enabledHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> nodeShownHandler;
	private EventHandler<CompletableItem<INode>> nodeDeletedHandler;
	private EventHandler<ValueChangedEventArgs<INode>> failedHandler;
	private EventHandler<ValueChangedEventArgs<INode>> completedHandler;
	private EventHandler<CompletableItem<Tuple<string, INode>>> entryAddedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<string, INode>>> childCreatedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> linkChangedHandler;
	private EventHandler<CompletableItem<INode>> itemDeletedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>> propertyAddedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>> modeChangedHandler;
	private EventHandler<CompletableItem<Tuple<INode, INode>>> nodesMergedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode, INode>>> nodesConcatenatedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> linkUpdatedHandler;
	private EventHandler<CompletableItem<Tuple<INode, INode>>> nodesSyncedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> nodeLockedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> itemUpdatedHandler;
	private EventHandler<CompletableItem<INode>> itemAddedHandler;
	private EventHandler<ValueChangedEventArgs<INode>> itemRemovedHandler;
	private EventHandler<ValueChangedEventArgs<INode>> itemClearedHandler;
	private EventHandler<CompletableItem<Tuple<INode, NodeInfo>>> keyAddedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>> keyRemovedHandler;
	private EventHandler<ValueChangedEventArgs<INode>> nodeWrittenHandler;
	private EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>> attributeReadHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> attributeChangedHandler;
	private EventHandler<ValueChangedEventArgs<INode>> nodeTruncatedHandler;
	private EventHandler<CompletableItem<Tuple<INode, string>>> childRenamedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> propertyTouchedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> propertyUpdatedHandler;
	private EventHandler<CompletableItem<Tuple<INode, string, object>>> propertySetHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> errorRaisedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, string>>> messageHandler;
	private EventHandler<CompletableItem<Tuple<INode, FileTimes>>> nodeOwnerHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> nodeOwnerChangedHandler;
	private EventHandler<ValueChangedEventArgs<INode>> evictedHandlers;
	private EventHandler<CompletableItem<INode>> nodeRefreshedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, long>>> expiringHandlers;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, long>>> refreshedHandlers;
	private EventHandler<CompletableItem<INode>> clearedHandlers;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> kindChangedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> kindUpdatedHandler;
	private EventHandler<CompletableItem<INode>> itemAddedBacking;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> attributesChangedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> attributesUpdatedHandler;
	private EventHandler<CompletableItem<INode>> itemClearedHandler2;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> childrenSortedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> childrenFilteredHandler;
	private EventHandler<CompletableItem<Tuple<INode, AccessOptions>>> itemRenamedHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> itemChangingHandler;
	private EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> itemChangedHandler;
	private object tag;
	private string displayName;

	/// <summary>
	/// A concrete subclass must implement each of these abstract operations before it can be
	/// instantiated.
	/// </summary>
	protected abstract NodeAttributes GetNodeKind (INode node);

	protected abstract FileTimes GetNodeAttributes (INode node);

	protected abstract INode JoinPaths (IGroupNode parent, IGroupNode child);

	protected abstract INode CreateNode (IGroupNode parent, FileHandle handle);

	protected abstract INode CreateLink (IGroupNode parent, IParentNode target);

	protected abstract INode CreateNodeFromName (string name, IGroupNode parent);

	protected abstract IEnumerable<INode> EnumerateChildren (IGroupNode parent, SearchScope scope);

	protected abstract INode GetParent (INode node);

	protected abstract bool IsDirectory (INode node);

	protected abstract long GetSize2 (INode node);

	protected abstract NodeInfo GetProperty (INode node, AccessOptions access);

	protected abstract IGroupNode GetRootPath ();

	protected abstract INode GetChild (INode node, string name);

	protected abstract INode SetProperty (INode node, NodeInfo info);

	protected abstract INode ApplyNameKey (INode node, NodeAttributes attributes);

	protected abstract INode ApplyPropertyKey (INode node, FileTimes times);

	/// <summary>
	/// Main constructor, to which the other three overloads chain. It fails fast on a null or empty
	/// protocol name before touching any state.
	/// </summary>
	protected EventSourceBase (string protocolName, ProcessingOptions options, params INode[] nodes)
	{
		if (protocolName == null) {
			throw new ArgumentNullException ("protocolName");
		}

		// An empty name would give a prefix of just ":", so it is rejected with an
		// ArgumentException naming the parameter.
		if (protocolName.Equals (string.Empty)) {
			throw new ArgumentException ("protocolName");
		}

		// A null options argument is replaced with a fresh ProcessingOptions, so later reads of
		// this.options and Options never see null.
		this.options = options ?? new ProcessingOptions ();

		// DetachedName2 must be set before the prefix is built, because the prefix is derived by
		// reading that property back.
		this.DetachedName2 = protocolName;
		this.protocolPrefix = this.DetachedName2 + ":";
		this.isDisposed = false;
		this.isInitialized = false;
		this.rootInitialized = false;

		// These four calls run before the node list, cache and queue are assigned. Anything they
		// do must therefore not rely on those fields, which are still null at this point.
		this.InitializeMergeHandlers ();
		this.InitializeNodeFactories ();
		this.InitializeSecondaryHandlers ();
		this.InitializePrimaryHandlers ();

		if (nodes != null) {
			this.children = new List<INode> ();
			this.children.AddRange (nodes);
		}

		this.nodeStore = new NodeCache ();
		this.lifetime = new DeferredActionQueue ();
		// The queue receives RunDeferredOperation as its first entry immediately after it is
		// created.
		this.lifetime.Enqueue (this.RunDeferredOperation);
		// Verbose selects IsSpecialPath as the filter; otherwise ShouldIncludePath is used. The
		// second branch may be a bare method group because the explicit Func in the first branch
		// fixes the conditional's delegate type.
		this.nodeFilter = this.options.Verbose
			? new Func<INodePath, bool> (this.IsSpecialPath)
			: this.ShouldIncludePath;
		// ExtraOptions is used when it is set; otherwise a new ProviderResolver becomes the
		// default.
		this.defaultNodeFactory = this.options.ExtraOptions ?? new ProviderResolver ();

		// Runs last, once every readonly field above has been assigned, passing this instance
		// together with false.
		this.ApplyNodeUpdate (this, false);
	}

	/// <summary>
	/// The cast types the null argument as ProcessingOptions, so this overload ends up with default
	/// options and the caller's nodes.
	/// </summary>
	protected EventSourceBase (string protocolName, params INode[] nodes)
		: this (protocolName, (ProcessingOptions) null, nodes)
	{
	}

	/// <summary>
	/// Supplies an empty node array rather than null, so the node list is created and starts empty.
	/// </summary>
	protected EventSourceBase (string protocolName)
		: this (protocolName, (ProcessingOptions) null, new INode[0])
	{
	}

	/// <summary>
	/// Keeps the given options and, like the overload above, passes an empty node array so the node
	/// list exists but is empty.
	/// </summary>
	protected EventSourceBase (string protocolName, ProcessingOptions options)
		: this (protocolName, options, new INode[0])
	{
	}

	public virtual INodePath ProtocolRoot => (INodePath) this.protocolPrefix;

	public ProcessingOptions Options => this.options;

	public IDocumentEvents RootNode
	{
		get => this.rootNode;
		private set => this.rootNode = value;
	}

	public NodeCache NodeStore => this.nodeStore;

	/// <summary>
	/// Two instances are equal when they are the same object or share a protocol prefix. Two
	/// providers built with the same protocol name therefore compare equal even if their nodes
	/// differ, and a null argument returns false.
	/// </summary>
	public bool Equals (EventSourceBase other)
	{
		if (other is null) {
			return false;
		}

		if (ReferenceEquals (this, other)) {
			return true;
		}

		// The static string.Equals compares ordinally and case-sensitively, so "Abc:" and "abc:"
		// are not equal.
		return string.Equals (this.protocolPrefix, other.protocolPrefix);
	}

	/// <summary>
	/// Backed by stateChangedHandler. Subscribers are added and removed without a lock, and every
	/// event below repeats this pattern on its own field.
	/// </summary>
	public event EventHandler<CompletableItem<object>> ValueChanged
	{
		add {
			EventHandler<CompletableItem<object>> current = this.stateChangedHandler;
			EventHandler<CompletableItem<object>> previous;

			// Compare-and-swap loop: CompareExchange stores the combined delegate only if the
			// field still holds the value read earlier, and it returns whatever it found there. If
			// another thread changed the field in the meantime, that returned value differs from
			// previous, and the loop retries by combining onto the newer list, so no concurrent
			// subscription is lost.
			do {
				previous = current;
				// Delegate.Combine returns a new delegate and leaves previous unchanged, so the
				// value compared by CompareExchange stays a valid snapshot.
				var updated = (EventHandler<CompletableItem<object>>) Delegate.Combine (previous, value);
				current = Interlocked.CompareExchange (ref this.stateChangedHandler, updated, previous);
			} while (current != previous);
		}
		remove {
			EventHandler<CompletableItem<object>> current = this.stateChangedHandler;
			EventHandler<CompletableItem<object>> previous;

			// Delegate.Remove drops the last occurrence of the handler. If the handler is absent,
			// the list comes back unchanged, and removing the only subscriber stores null.
			do {
				previous = current;
				var updated = (EventHandler<CompletableItem<object>>) Delegate.Remove (previous, value);
				current = Interlocked.CompareExchange (ref this.stateChangedHandler, updated, previous);
			} while (current != previous);
		}
	}

	/// <summary>
	/// Backed by openingHandler, using the same retry loop as ValueChanged.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<IGroupNode>> NodeAdded
	{
		add {
			EventHandler<ValueChangedEventArgs<IGroupNode>> current = this.openingHandler;
			EventHandler<ValueChangedEventArgs<IGroupNode>> previous;

			do {
				previous = current;
				var updated = (EventHandler<ValueChangedEventArgs<IGroupNode>>) Delegate.Combine (previous, value);
				current = Interlocked.CompareExchange (ref this.openingHandler, updated, previous);
			} while (current != previous);
		}
		remove {
			EventHandler<ValueChangedEventArgs<IGroupNode>> current = this.openingHandler;
			EventHandler<ValueChangedEventArgs<IGroupNode>> previous;

			do {
				previous = current;
				var updated = (EventHandler<ValueChangedEventArgs<IGroupNode>>) Delegate.Remove (previous, value);
				current = Interlocked.CompareExchange (ref this.openingHandler, updated, previous);
			} while (current != previous);
		}
	}

	/// <summary>
	/// Backed by closingHandler, with the same lock-free add and remove loops.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<IGroupNode>> NodeRemoved
	{
		add {
			EventHandler<ValueChangedEventArgs<IGroupNode>> current = this.closingHandler;
			EventHandler<ValueChangedEventArgs<IGroupNode>> previous;

			do {
				previous = current;
				var updated = (EventHandler<ValueChangedEventArgs<IGroupNode>>) Delegate.Combine (previous, value);
				current = Interlocked.CompareExchange (ref this.closingHandler, updated, previous);
			} while (current != previous);
		}
		remove {
			EventHandler<ValueChangedEventArgs<IGroupNode>> current = this.closingHandler;
			EventHandler<ValueChangedEventArgs<IGroupNode>> previous;

			do {
				previous = current;
				var updated = (EventHandler<ValueChangedEventArgs<IGroupNode>>) Delegate.Remove (previous, value);
				current = Interlocked.CompareExchange (ref this.closingHandler, updated, previous);
			} while (current != previous);
		}
	}

	/// <summary>
	/// Backed by nodesListedHandler. Its arguments carry a sequence of paths rather than a single
	/// node.
	/// </summary>
	public event EventHandler<CompletableItem<IEnumerable<INodePath>>> PathsChanged
	{
		add {
			EventHandler<CompletableItem<IEnumerable<INodePath>>> current = this.nodesListedHandler;
			EventHandler<CompletableItem<IEnumerable<INodePath>>> previous;

			do {
				previous = current;
				var updated = (EventHandler<CompletableItem<IEnumerable<INodePath>>>) Delegate.Combine (previous, value);
				current = Interlocked.CompareExchange (ref this.nodesListedHandler, updated, previous);
			} while (current != previous);
		}
		remove {
			EventHandler<CompletableItem<IEnumerable<INodePath>>> current = this.nodesListedHandler;
			EventHandler<CompletableItem<IEnumerable<INodePath>>> previous;

			do {
				previous = current;
				var updated = (EventHandler<CompletableItem<IEnumerable<INodePath>>>) Delegate.Remove (previous, value);
				current = Interlocked.CompareExchange (ref this.nodesListedHandler, updated, previous);
			} while (current != previous);
		}
	}

	/// <summary>
	/// Backed by childrenLoadingHandler. Its arguments pair a sequence of paths with a sequence of
	/// nodes.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> MappingsChanged
	{
		add {
			EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> current = this.childrenLoadingHandler;
			EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> previous;

			do {
				previous = current;
				var updated = (EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>>) Delegate.Combine (previous, value);
				current = Interlocked.CompareExchange (ref this.childrenLoadingHandler, updated, previous);
			} while (current != previous);
		}
		remove {
			EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> current = this.childrenLoadingHandler;
			EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> previous;

			do {
				previous = current;
				var updated = (EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>>) Delegate.Remove (previous, value);
				current = Interlocked.CompareExchange (ref this.childrenLoadingHandler, updated, previous);
			} while (current != previous);
		}
	}

	/// <summary>
	/// Backed by childrenLoadedHandler. It has the same argument type as MappingsChanged but its
	/// own subscriber list, so the two events are subscribed to separately.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> MappingsUpdated
	{
		add {
			EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> current = this.childrenLoadedHandler;
			EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> previous;

			do {
				previous = current;
				var updated = (EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>>) Delegate.Combine (previous, value);
				current = Interlocked.CompareExchange (ref this.childrenLoadedHandler, updated, previous);
			} while (current != previous);
		}
		remove {
			EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> current = this.childrenLoadedHandler;
			EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> previous;

			do {
				previous = current;
				var updated = (EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>>) Delegate.Remove (previous, value);
				current = Interlocked.CompareExchange (ref this.childrenLoadedHandler, updated, previous);
			} while (current != previous);
		}
	}
}
