/*
 * An abstract base for virtual file system providers, each identified by a protocol name. The
 * constructor checks that name and builds a "name:" prefix. It runs four initialization steps,
 * copies any root nodes, creates a node registry and an action queue with deferred work already
 * enqueued, picks a path filter from the session options, and finally passes itself to SaveNode.
 * Concrete providers supply the per-node work (attributes, times, creation, linking, listing,
 * renaming, access) through abstract hooks. Two instances compare equal when their prefixes match.
 * Event handlers are added and removed with lock-free compare-and-swap loops.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;

/// <summary>
/// Defines the base for IVfsProvider implementations.
/// </summary>
internal abstract partial class ObservableSource : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource>
{
    /// <summary>Message for when a node already exists.</summary>
    public const string NodeAlreadyExistsMessage = "Node already exists.";
    /// <summary>Message for when the IVfsProvider does not support a node.</summary>
    public const string UnsupportedNodeError = "IVfsProvider does not support this node.";
    /// <summary>Message for when a detached node could not be adopted.</summary>
    public const string AdoptDetachedError = "Could not adopt detached node.";
    /// <summary>Message for when child nodes could not be provided because the node is not a directory.</summary>
    public const string ChildrenNotDirectoryMessage = "Could not provide children nodes  - node is not directory.";
    /// <summary>Message for when the extended property is the link node target.</summary>
    public const string LinkTargetPropertyName = "Extended property - link node target";
    /// <summary>Message for when an operation is not supported on the root node.</summary>
    public const string RootOperationError = "Operation is not supported on the root node.";
    /// <summary>Message for when the root nodes could not be initialized.</summary>
    public const string RootInitError = "Could not initialize root nodes.";
    /// <summary>Message for when an operation is cancelled by the user.</summary>
    public const string CanceledError = "VfsProvider operation canceled by the user.";

    /// <summary>
    /// Created in the constructor with ProcessDeferredWork as its first queued item.
    /// </summary>
    private readonly ActionQueue actionQueue;
    /// <summary>The root nodes passed at construction.</summary>
    private readonly List<VfsNode> initialNodes;
    /// <summary>
    /// Fixed for the instance's lifetime: HasAnyAccessFlag when options.KeepOpen is true at
    /// construction, otherwise ResolvePathNode.
    /// </summary>
    private readonly Func<NodePath, bool> locationFilter;
    /// <summary>The protocol name followed by a colon.</summary>
    private readonly string protocolPrefix;
    /// <summary>
    /// Exposed through the Backend property.
    /// </summary>
    private readonly NodeRegistry2 nodeRegistry;
    /// <summary>
    /// Never null after construction, because the constructor substitutes a new SessionOptions when
    /// none is given.
    /// </summary>
    private readonly SessionOptions options;
    private INodeInfo childCache;
    private bool disposed;
    private Dictionary<NodeKind, Func<VfsNode, VfsNode, VfsNode>> binaryOperators;
    private Dictionary<NodeKind, Func<VfsNode, VfsNode, VfsNode>> operatorTable;
    private bool disposing;
    private Dictionary<NodeKind, Func<string, Attachment, PropertyStore, VfsNode>> nodeFactories;
    private Dictionary<NodeKind, Func<VfsNode, VfsNode, VfsNode>> nodeTransforms;
    private bool rootInitialized;
    /// <summary>
    /// Set to options.Session, or to a new DefaultResolver when that is null, so it is non-null
    /// once construction finishes.
    /// </summary>
    private IFilterStage activeOwner;
    /// <summary>
    /// Assigned only through the private setter of Host.
    /// </summary>
    private INodeContainer host;
    /// <summary>
    /// Backing delegate for Changed; the event accessors swap it atomically, so a reader sees
    /// either the whole old invocation list or the whole new one.
    /// </summary>
    private EventHandler<ActivatableHolder<object>> changed;
    private EventHandler<ChangeArgs<Attachment>> resolving;
    private EventHandler<ChangeArgs<Attachment>> resolved;
    private EventHandler<ActivatableHolder<IEnumerable<NodePath>>> childrenListed;
    private EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> childrenSorted;
    private EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> batchChanged;
    private EventHandler<ActivatableHolder<NodePath>> keyAdded;
    private EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> entryAdded;
    private EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> entryRemoved;
    private EventHandler<ActivatableHolder<VfsNode>> nodeAdded;
    private EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> nodeFlagChanging;
    private EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> nodeFlagChanged;
    private EventHandler<ActivatableHolder<VfsNode>> nodeRemoving;
    private EventHandler<ChangeArgs<VfsNode>> nodeRemoved;
    private EventHandler<ChangeArgs<VfsNode>> itemAddedHandler;
    private EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> entryChangedHandler;
    private EventHandler<ChangeArgs<Tuple<string, VfsNode>>> entryRenamedHandler;
    private EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> nodeLinked;
    private EventHandler<ActivatableHolder<VfsNode>> itemRemovedHandler;
    private EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> nodeLocated;
    private EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> nodeRelocated;
    private EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> nodeCopying;
    private EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> nodeCopied;
    private EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> nodeReplaced;
    private EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> nodeSwapping;
    private EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> nodeSwapped;
    private EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> nodeMerged;
    private EventHandler<ActivatableHolder<VfsNode>> itemAddedHandler2;
    private EventHandler<ChangeArgs<VfsNode>> itemRemovedHandler2;
    private EventHandler<ChangeArgs<VfsNode>> itemChangedHandler;
    private EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> entryAddedHandler;
    private EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> entryRemovedHandler;
    private EventHandler<ChangeArgs<VfsNode>> nodeDeleted;
    private EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>> completedHandler;
    private EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> nodePropertyChanged;
    private EventHandler<ChangeArgs<VfsNode>> nodeFlushed;
    private EventHandler<ActivatableHolder<Tuple<VfsNode, string>>> failedHandler;
    private EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> nodeValueChanged;
    private EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> nodeValueSet;
    private EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>> nodeValueChanging;
    private EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> cancelledHandler;
    private EventHandler<ChangeArgs<Tuple<VfsNode, string>>> messageReceivedHandlers;
    private EventHandler<ActivatableHolder<Tuple<VfsNode, FileTimes>>> itemAddedHandlers;
    private EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> itemUpdatedHandlers;
    private EventHandler<ChangeArgs<VfsNode>> itemRemovedHandlers;
    private EventHandler<ActivatableHolder<VfsNode>> batchCompletedHandlers;
    private EventHandler<ChangeArgs<Tuple<VfsNode, long>>> nodeSizeChanged;
    private EventHandler<ChangeArgs<Tuple<VfsNode, long>>> countChangedHandlers;
    private EventHandler<ActivatableHolder<VfsNode>> faultedHandlers;
    private EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> nodeStatusChanged;
    private EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> nodeStatusSet;
    private EventHandler<ActivatableHolder<VfsNode>> closedHandler;
    private EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> nodeMetadataChanged;
    private EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> movedHandler;
    private EventHandler<ActivatableHolder<VfsNode>> deletedHandler;
    private EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> copiedHandler;
    private EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> nodeChildrenSet;
    private EventHandler<ActivatableHolder<Tuple<VfsNode, AccessOptions>>> flaggedHandler;
    private EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> addedHandler;
    private EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> nodeAccessSet;
    private object syncRoot;
    private string description;

    /// <summary>
    /// Subclass hooks: the concrete provider decides how attributes, times, sizes, parents and
    /// directory status are read for a node.
    /// </summary>
    protected abstract NodeAttributes ReadAttributes(VfsNode node);

    protected abstract FileTimes ReadInfo(VfsNode node);

    /// <summary>
    /// Receives both the link location and its target as attachments and returns the node that
    /// represents the link.
    /// </summary>
    protected abstract VfsNode LinkNode(Attachment link, Attachment target);

    /// <summary>
    /// Three creation overloads differ in their second input: a DirectoryHandle here, a
    /// DirectoryNode for extended nodes, or a plain node name.
    /// </summary>
    protected abstract VfsNode CreateNode(Attachment path, DirectoryHandle directory);

    protected abstract VfsNode CreateExtendedNode(Attachment path, DirectoryNode directory);

    protected abstract VfsNode CreateNode(string nodeName, Attachment path);

    /// <summary>
    /// The kind argument lets the provider restrict which children are returned for the given path.
    /// </summary>
    protected abstract IEnumerable<VfsNode> EnumerateChildren(Attachment path, NodeKind kind);

    protected abstract VfsNode GetParentNode(VfsNode node);

    protected abstract bool IsDirectoryNode(VfsNode node);

    protected abstract long GetNodeSize2(VfsNode node);

    /// <summary>
    /// Pairs with SetAccess: this returns a FileContent for the requested AccessOptions, and
    /// SetAccess takes a FileContent and returns the resulting node.
    /// </summary>
    protected abstract FileContent GetAccess(VfsNode node, AccessOptions access);

    /// <summary>
    /// Gets the root path.
    /// </summary>
    /// <returns>Root path.</returns>
    protected abstract Attachment GetRootPath();

    /// <summary>
    /// The rename and the three setters each return a VfsNode rather than mutating in place, so
    /// callers must use the returned node.
    /// </summary>
    protected abstract VfsNode RenameNode2(VfsNode node, string newName);

    protected abstract VfsNode SetAccess(VfsNode node, FileContent content);

    protected abstract VfsNode SetAttributes(VfsNode node, NodeAttributes attributes);

    protected abstract VfsNode SetInfo(VfsNode node, FileTimes times);

    /// <param name="protocolName">Name of the protocol.</param>
    /// <param name="providerSetup">The options.</param>
    /// <param name="entries">Root nodes for the provider.</param>
    /// <exception cref="System.ArgumentNullException">protocolName</exception>
    /// <exception cref="System.ArgumentException">protocolName</exception>
    protected ObservableSource(string protocolName, SessionOptions providerSetup, params VfsNode[] entries)
    {
        // The null check comes first; otherwise the Equals call below would throw
        // NullReferenceException instead of ArgumentNullException.
        if (protocolName == null)
        {
            throw new ArgumentNullException(nameof(protocolName));
        }

        // Only the exact empty string is rejected; a whitespace name such as " " passes both
        // checks. The exception message is the parameter name itself.
        if (protocolName.Equals(string.Empty))
        {
            throw new ArgumentException(nameof(protocolName));
        }

        // Defaulting here keeps the later reads of options.KeepOpen and options.Session from
        // failing on null.
        options = providerSetup ?? new SessionOptions();

        // Description must be set before the next line, which reads it back to build the prefix.
        Description = protocolName;

        // For protocol "ftp" the prefix is "ftp:"; RootLocation and Equals both rely on it.
        protocolPrefix = Description + ":";

        disposing = false;
        disposed = false;
        rootInitialized = false;

        // These four steps run before nodeRegistry, actionQueue, locationFilter and activeOwner
        // are assigned, so they must not touch those fields, which are still null here.
        InitializeNodeFactories();
        InitializeNameResolvers();
        InitializeNodeValidators();
        InitializeNodeResolvers();

        // initialNodes stays null only when a caller passes null explicitly; the constructors
        // without entries pass an empty array and so get an empty list.
        if (entries != null)
        {
            initialNodes = new List<VfsNode>();
            // The references are copied into a new list, so later changes to the caller's array do
            // not affect the stored roots.
            initialNodes.AddRange(entries);
        }

        nodeRegistry = new NodeRegistry2();
        actionQueue = new ActionQueue();
        actionQueue.Enqueue(ProcessDeferredWork);

        // The choice is made once; changing options.KeepOpen after construction does not switch
        // the filter.
        locationFilter = options.KeepOpen
            ? new Func<NodePath, bool>(HasAnyAccessFlag)
            : new Func<NodePath, bool>(ResolvePathNode);

        activeOwner = options.Session ?? new DefaultResolver();

        // Called last, after every field above is set, so SaveNode sees a fully initialized
        // instance.
        SaveNode(this, false);
    }

    /// <param name="protocolName">Name of the protocol.</param>
    /// <param name="entries">Root nodes for the provider.</param>
    protected ObservableSource(string protocolName, params VfsNode[] entries)
        : this(protocolName, null, entries)
    {
    }

    /// <summary>
    /// Constructor for an instance when no initial root nodes are defined.
    /// </summary>
    /// <param name="protocolName"></param>
    protected ObservableSource(string protocolName)
        : this(protocolName, null, new VfsNode[0])
    {
    }

    /// <summary>
    /// Constructor for an instance when no initial root nodes are defined.
    /// </summary>
    /// <param name="protocolName"></param>
    /// <param name="providerSetup"></param>
    protected ObservableSource(string protocolName, SessionOptions providerSetup)
        : this(protocolName, providerSetup, new VfsNode[0])
    {
    }

    /// <summary>
    /// Converts the prefix string explicitly, so for protocol "ftp" the root location is built from
    /// "ftp:". It is virtual so subclasses can override it.
    /// </summary>
    public virtual NodePath RootLocation => (NodePath)protocolPrefix;

    public SessionOptions Options => options;

    public INodeContainer Host
    {
        get => host;
        private set => host = value;
    }

    public NodeRegistry2 Backend => nodeRegistry;

    /// <summary>
    /// Determines whether the specified <see cref="ObservableSource" /> is equal to the current one.
    /// </summary>
    /// <param name="other">The <see cref="ObservableSource" /> to compare with the current one.</param>
    /// <returns>
    /// <c>true</c> if the specified <see cref="ObservableSource" /> is equal to the current one; otherwise, <c>false</c>.
    /// </returns>
    public bool Equals(ObservableSource other)
    {
        // A null argument is never equal, which avoids dereferencing other below.
        if (other == null)
        {
            return false;
        }

        // The same instance is equal immediately. Otherwise equality is an ordinal prefix
        // comparison, so two separate providers, even of different derived types, created with
        // "ftp" are equal.
        return object.ReferenceEquals(this, other)
            ? true : string.Equals(protocolPrefix, other.protocolPrefix);
    }

    /// <summary>
    /// The add and remove accessors avoid locks: each one retries until it publishes a delegate
    /// built from the value it last read.
    /// </summary>
    public event EventHandler<ActivatableHolder<object>> Changed
    {
        add
        {
            // Snapshot of the current invocation list; it is refreshed on each retry from the
            // value CompareExchange returns.
            EventHandler<ActivatableHolder<object>> oldEvent, curEvent = changed;
            do
            {
                oldEvent = curEvent;
                // Delegate.Combine returns a new delegate and leaves the snapshot untouched, so a
                // failed attempt has no side effects.
                EventHandler<ActivatableHolder<object>> newEvent = (EventHandler<ActivatableHolder<object>>)Delegate.Combine(oldEvent, value);
                // The field is stored only if it still equals the snapshot. For example, if
                // threads A and B both read null and A stores its handler first, B's exchange
                // returns A's delegate, the loop repeats, and B combines onto A's handler rather
                // than overwriting it.
                curEvent = Interlocked.CompareExchange(ref changed, newEvent, oldEvent);
            } while (curEvent != oldEvent);
        }

        remove
        {
            EventHandler<ActivatableHolder<object>> oldEvent, curEvent = changed;
            do
            {
                oldEvent = curEvent;
                // Delegate.Remove drops the last occurrence of value. Removing a handler that is
                // not present leaves the list unchanged, and removing the only handler leaves the
                // field null.
                EventHandler<ActivatableHolder<object>> newEvent = (EventHandler<ActivatableHolder<object>>)Delegate.Remove(oldEvent, value);
                // Same retry rule as in add: if another thread changed the field after the
                // snapshot, removal is recomputed from the newer list.
                curEvent = Interlocked.CompareExchange(ref changed, newEvent, oldEvent);
            } while (curEvent != oldEvent);
        }
    }

    /// <summary>
    /// Uses the same compare-and-swap accessor pattern as Changed, applied to the resolving field.
    /// </summary>
    public event EventHandler<ChangeArgs<Attachment>> Resolving
    {
        add
        {
            EventHandler<ChangeArgs<Attachment>> oldEvent, curEvent = resolving;
            do
            {
                oldEvent = curEvent;
                EventHandler<ChangeArgs<Attachment>> newEvent = (EventHandler<ChangeArgs<Attachment>>)Delegate.Combine(oldEvent, value);
                curEvent = Interlocked.CompareExchange(ref resolving, newEvent, oldEvent);
            } while (curEvent != oldEvent);
        }

        remove
        {
            EventHandler<ChangeArgs<Attachment>> oldEvent, curEvent = resolving;
            do
            {
                oldEvent = curEvent;
                EventHandler<ChangeArgs<Attachment>> newEvent = (EventHandler<ChangeArgs<Attachment>>)Delegate.Remove(oldEvent, value);
                curEvent = Interlocked.CompareExchange(ref resolving, newEvent, oldEvent);
            } while (curEvent != oldEvent);
        }
    }

    /// <summary>
    /// Uses the same lock-free add and remove loop, here over the resolved field. It is kept
    /// separate from Resolving, so subscribing to one does not subscribe to the other.
    /// </summary>
    public event EventHandler<ChangeArgs<Attachment>> Resolved
    {
        add
        {
            EventHandler<ChangeArgs<Attachment>> oldEvent, curEvent = resolved;
            do
            {
                oldEvent = curEvent;
                EventHandler<ChangeArgs<Attachment>> newEvent = (EventHandler<ChangeArgs<Attachment>>)Delegate.Combine(oldEvent, value);
                curEvent = Interlocked.CompareExchange(ref resolved, newEvent, oldEvent);
            } while (curEvent != oldEvent);
        }

        remove
        {
            EventHandler<ChangeArgs<Attachment>> oldEvent, curEvent = resolved;
            do
            {
                oldEvent = curEvent;
                EventHandler<ChangeArgs<Attachment>> newEvent = (EventHandler<ChangeArgs<Attachment>>)Delegate.Remove(oldEvent, value);
                curEvent = Interlocked.CompareExchange(ref resolved, newEvent, oldEvent);
            } while (curEvent != oldEvent);
        }
    }

    /// <summary>
    /// Uses the same atomic accessor loop, over childrenListed, whose handlers receive an
    /// ActivatableHolder wrapping a sequence of paths.
    /// </summary>
    public event EventHandler<ActivatableHolder<IEnumerable<NodePath>>> ChildrenListed
    {
        add
        {
            EventHandler<ActivatableHolder<IEnumerable<NodePath>>> oldEvent, curEvent = childrenListed;
            do
            {
                oldEvent = curEvent;
                EventHandler<ActivatableHolder<IEnumerable<NodePath>>> newEvent = (EventHandler<ActivatableHolder<IEnumerable<NodePath>>>)Delegate.Combine(oldEvent, value);
                curEvent = Interlocked.CompareExchange(ref childrenListed, newEvent, oldEvent);
            } while (curEvent != oldEvent);
        }

        remove
        {
            EventHandler<ActivatableHolder<IEnumerable<NodePath>>> oldEvent, curEvent = childrenListed;
            do
            {
                oldEvent = curEvent;
                EventHandler<ActivatableHolder<IEnumerable<NodePath>>> newEvent = (EventHandler<ActivatableHolder<IEnumerable<NodePath>>>)Delegate.Remove(oldEvent, value);
                curEvent = Interlocked.CompareExchange(ref childrenListed, newEvent, oldEvent);
            } while (curEvent != oldEvent);
        }
    }

    /// <summary>
    /// This is the last event with explicit accessors here and follows the same retry loop over
    /// childrenSorted. Its argument pairs a path sequence with a node sequence in one Tuple.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> ChildrenSorted
    {
        add
        {
            EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> oldEvent, curEvent = childrenSorted;
            do
            {
                oldEvent = curEvent;
                EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> newEvent = (EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>>)Delegate.Combine(oldEvent, value);
                curEvent = Interlocked.CompareExchange(ref childrenSorted, newEvent, oldEvent);
            } while (curEvent != oldEvent);
        }

        remove
        {
            EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> oldEvent, curEvent = childrenSorted;
            do
            {
                oldEvent = curEvent;
                EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> newEvent = (EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>>)Delegate.Remove(oldEvent, value);
                curEvent = Interlocked.CompareExchange(ref childrenSorted, newEvent, oldEvent);
            } while (curEvent != oldEvent);
        }
    }
}
