/*
 * Turns the low-level events of a NodeScope into a set of typed, filterable notification events.
 * Subscriber delegates for each public event are kept in an EventHandlerRegistry under a
 * SentinelKeys value, and each accessor hands the registry a callback that hooks or unhooks one
 * private Handle* method on a matching source event of the scope. When a source event fires, its
 * Handle* method optionally checks a node filter, wraps the source value in an args object and
 * invokes the delegates stored under that key. Afterwards the subscribers' answer flows back to
 * the source: a flagged args object calls Activate on an ActivatableHolder, and a dirty one
 * replaces the Value of a ChangeArgs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class FileSystemNotifier : IDisposable
{
    /// <summary>
    /// Only store of subscriber delegates. RaiseValueEvent and RaiseCompletableEvent read it with
    /// the same key that the event's add accessor wrote under, so the key, the args type and the
    /// callback pair must stay aligned for each event.
    /// </summary>
    private readonly EventHandlerRegistry _eventHolder;
    /// <summary>
    /// Scope whose events are observed. It is read through Events and exposed through Storage, and
    /// it is readonly, so it cannot be swapped after construction.
    /// </summary>
    private readonly NodeScope _fileSystem;

    /// <summary>
    /// A null scope is rejected before any field is set. The constructor hooks no source event;
    /// hooking happens only in the On*Subscribed callbacks that the add accessors pass to the
    /// registry.
    /// </summary>
    internal FileSystemNotifier(NodeScope rFileSystem)
    {
        if (rFileSystem == null) throw new ArgumentNullException(nameof(rFileSystem));

        _eventHolder = new EventHandlerRegistry();
        _fileSystem = rFileSystem;
    }

    /// <summary>
    /// Returns the same NodeScope instance given to the constructor.
    /// </summary>
    internal NodeScope Storage => _fileSystem;

    /// <summary>
    /// Only the registry is disposed. The NodeScope is left to whoever owns it, and this method
    /// removes no Handle* method from its source events.
    /// </summary>
    public void Dispose() => _eventHolder.Dispose();

    /// <summary>
    /// Every event below follows this shape: add passes its key, the delegate and an On*Subscribed
    /// callback to the registry, and remove passes the same key with the On*Unsubscribed callback.
    /// When adding an event, give it a key, an args type and a Handle* method that raises under
    /// that same key with that same args type.
    /// </summary>
    public event EventHandler<NodePathsArgs> EntriesListed
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey04, value, OnEntriesListedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey04, value, OnEntriesListedUnsubscribed);
    }

    /// <summary>
    /// Fed from the scope's ChildrenSorted event. It has no filter, and the two sequences may be
    /// replaced by subscribers through the dirty-args write-back.
    /// </summary>
    public event EventHandler<CollectionPairArgs> EntryPairsRead
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey05, value, OnEntryPairsReadSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey05, value, OnEntryPairsReadUnsubscribed);
    }

    /// <summary>
    /// Fed from BatchChanged. It uses the same args type as EntryPairsRead but a different key, so
    /// the two subscriber lists never mix.
    /// </summary>
    public event EventHandler<CollectionPairArgs> EntryPairsWritten
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey06, value, OnEntryPairsWrittenSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey06, value, OnEntryPairsWrittenUnsubscribed);
    }

    /// <summary>
    /// Fed from KeyAdded. The value is a NodePath, not a node, so no node filter applies and the
    /// event is always raised. A flagged args object activates the source holder.
    /// </summary>
    public event EventHandler<PathArgs> EntryCreated
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey07, value, OnEntryCreatedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey07, value, OnEntryCreatedUnsubscribed);
    }

    /// <summary>
    /// Fed from the scope's EntryAdded event with a (path, node) tuple. It has no filter.
    /// </summary>
    public event EventHandler<ValueLookupArgs> EntryMoved
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey08, value, OnEntryMovedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey08, value, OnEntryMovedUnsubscribed);
    }

    /// <summary>
    /// Fed from the scope's EntryRemoved event. Its args type matches EntryMoved, and only the key
    /// tells them apart.
    /// </summary>
    public event EventHandler<ValueLookupArgs> EntryCopied
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey09, value, OnEntryCopiedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey09, value, OnEntryCopiedUnsubscribed);
    }

    /// <summary>
    /// Fed from ValueRemoved. It uses the link-excluding filter, so a node whose IsLink is true
    /// produces no notification at all, whatever its target state.
    /// </summary>
    public event EventHandler<NodeArgs> EntryRemoved
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey13, value, OnEntryRemovedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey13, value, OnEntryRemovedUnsubscribed);
    }

    /// <summary>
    /// Fed from ValuesReset. Like EntryUnlinked, it is suppressed for any link node.
    /// </summary>
    public event EventHandler<NodeValueArgs> EntryLinked
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey14, value, OnEntryLinkedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey14, value, OnEntryLinkedUnsubscribed);
    }

    /// <summary>
    /// Fed from ItemAdded with a single node. Subscribers can swap the node through the dirty-args
    /// write-back.
    /// </summary>
    public event EventHandler<NodeValueArgs> EntryUnlinked
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey15, value, OnEntryUnlinkedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey15, value, OnEntryUnlinkedUnsubscribed);
    }

    /// <summary>
    /// Fed from ValueAdded. It uses the link-aware filter, so a link node still notifies if it
    /// resolves to a connected directory.
    /// </summary>
    public event EventHandler<NodeArgs> EntryTouched
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey10, value, OnEntryTouchedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey10, value, OnEntryTouchedUnsubscribed);
    }

    /// <summary>
    /// Fed from ValueChanging with a (node, bool) tuple. The filter checks only the node.
    /// </summary>
    public event EventHandler<FlagStateNode> EntryFlagged
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey11, value, OnEntryFlaggedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey11, value, OnEntryFlaggedUnsubscribed);
    }

    /// <summary>
    /// Fed from ValueChanged. It shares FlagStateNode with EntryFlagged under a separate key.
    /// </summary>
    public event EventHandler<FlagStateNode> EntryUnflagged
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey12, value, OnEntryUnflaggedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey12, value, OnEntryUnflaggedUnsubscribed);
    }

    /// <summary>
    /// Internal event fed from ItemRemoved. It is raised with no filter, so it fires for every
    /// node, links included.
    /// </summary>
    internal event EventHandler<NodeArgs> EntryLocked
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey19, value, OnEntryLockedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey19, value, OnEntryLockedUnsubscribed);
    }

    /// <summary>
    /// Internal event fed from RecordUpdated with a (node, path) tuple. It has no filter.
    /// </summary>
    internal event EventHandler<PairedLinkNode> EntryWatched
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey20, value, OnEntryWatchedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey20, value, OnEntryWatchedUnsubscribed);
    }

    /// <summary>
    /// Internal event fed from RecordDeleted, mirroring EntryWatched under its own key.
    /// </summary>
    internal event EventHandler<PairedLinkNode> EntryUnwatched
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey21, value, OnEntryUnwatchedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey21, value, OnEntryUnwatchedUnsubscribed);
    }

    /// <summary>
    /// Fed from EntryChanged with a (string, node) tuple. It has no filter. A flagged args object
    /// activates the source holder.
    /// </summary>
    public event EventHandler<NamedValueArgs> LabelChanged
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey16, value, OnLabelChangedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey16, value, OnLabelChangedUnsubscribed);
    }

    /// <summary>
    /// Fed from EntryRenamed. It has no filter, and a dirty args object replaces the (string, node)
    /// tuple at the source.
    /// </summary>
    public event EventHandler<NamedNodeArgs> LabelRemoved
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey17, value, OnLabelRemovedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey17, value, OnLabelRemovedUnsubscribed);
    }

    /// <summary>
    /// Fed from PairAdded. Both items are nodes, but no filter is applied, so it fires even when
    /// either node is a link.
    /// </summary>
    public event EventHandler<BaseKeyPairArgs> EntryReplaced
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey18, value, OnEntryReplacedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey18, value, OnEntryReplacedUnsubscribed);
    }

    /// <summary>
    /// Fed from PairChanged. Both nodes pass through the link-aware filter, and either one failing
    /// suppresses the event.
    /// </summary>
    public event EventHandler<ReadOnlyPairArgs> EntryPairLinked
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey22, value, OnEntryPairLinkedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey22, value, OnEntryPairLinkedUnsubscribed);
    }

    /// <summary>
    /// Fed from TripleChanged. The filter checks the two nodes but not the leading NodePath.
    /// </summary>
    public event EventHandler<TripleStateNode> EntryTripleMerged
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey23, value, OnEntryTripleMergedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey23, value, OnEntryTripleMergedUnsubscribed);
    }

    /// <summary>
    /// Fed from PairAdded2 with a node pair.
    /// </summary>
    public event EventHandler<PairStateNode> EntryPairSwapped
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey24, value, OnEntryPairSwappedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey24, value, OnEntryPairSwappedUnsubscribed);
    }

    /// <summary>
    /// Fed from PairRemoved. It is filtered on both nodes like EntryPairLinked, but under its own
    /// key.
    /// </summary>
    public event EventHandler<ReadOnlyPairArgs> EntryPairUnlinked
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey25, value, OnEntryPairUnlinkedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey25, value, OnEntryPairUnlinkedUnsubscribed);
    }

    /// <summary>
    /// The source event, PairReplaced, supplies only a node pair; the handler builds the triple
    /// these args carry.
    /// </summary>
    public event EventHandler<TripleStateNode> EntryTripleUnlinked
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey26, value, OnEntryTripleUnlinkedSubscribed);
        remove =>
            _eventHolder.RemoveHandler(SentinelKeys.LookupKey26, value,
                OnEntryTripleUnlinkedUnsubscribed);
    }

    /// <summary>
    /// Fed from PairCleared. Both nodes are filtered.
    /// </summary>
    public event EventHandler<PairStateNode> EntryPairReordered
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey27, value, OnEntryPairReorderedSubscribed);
        remove =>
            _eventHolder.RemoveHandler(SentinelKeys.LookupKey27, value,
                OnEntryPairReorderedUnsubscribed);
    }

    /// <summary>
    /// Fed from ItemAdded2. It uses the link-excluding filter, so any link node is skipped.
    /// </summary>
    public event EventHandler<NodeArgs> EntryArchived
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey28, value, OnEntryArchivedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey28, value, OnEntryArchivedUnsubscribed);
    }

    /// <summary>
    /// Fed from ItemRemoved2. It is link-excluding, and a dirty args object replaces the node at
    /// the source.
    /// </summary>
    public event EventHandler<NodeValueArgs> EntryStored
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey29, value, OnEntryStoredSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey29, value, OnEntryStoredUnsubscribed);
    }

    /// <summary>
    /// Fed from ItemChanged. It is link-excluding, with the same args type as EntryStored.
    /// </summary>
    public event EventHandler<NodeValueArgs> EntryDiscarded
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey30, value, OnEntryDiscardedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey30, value, OnEntryDiscardedUnsubscribed);
    }

    /// <summary>
    /// The Obsolete attribute makes the compiler warn callers that subscribe. The event still works
    /// and is fed from EntryAdded2.
    /// </summary>
    [Obsolete("SetContentPreview event is obsolete. Use SaveContentPreview event instead.")]
    public event EventHandler<TaggedOptionArgs> ContentPreviewSet
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey31, value, OnContentPreviewSetSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey31, value, OnContentPreviewSetUnsubscribed);
    }

    [Obsolete("SetContentSurrogate event is obsolete. Use SaveContentSurrogate event instead.")]
    public event EventHandler<ResolvedFileArgs> ContentSurrogateSet
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey33, value, OnContentSurrogateSetSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey33, value, OnContentSurrogateSetUnsubscribed);
    }

    [Obsolete("SetContentCompleted event is obsolete. Use SaveContentCompleted event instead.")]
    public event EventHandler<NodeValueArgs> ContentCompleted
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey35, value, OnContentCompletedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey35, value, OnContentCompletedUnsubscribed);
    }

    /// <summary>
    /// Fed from EntryAdded2 with a (node, content) tuple. A flagged args object activates the
    /// source holder.
    /// </summary>
    public event EventHandler<TaggedFileArgs> ContentPreviewed
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey32, value, OnContentPreviewedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey32, value, OnContentPreviewedUnsubscribed);
    }

    /// <summary>
    /// Fed from EntryRemoved2. A dirty args object can replace the node and content pair.
    /// </summary>
    public event EventHandler<ResolvedPathArgs> ContentSurrogated
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey34, value, OnContentSurrogatedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey34, value, OnContentSurrogatedUnsubscribed);
    }

    public event EventHandler<NodeValueArgs> ContentFinalized
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey35, value, OnContentFinalizedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey35, value, OnContentFinalizedUnsubscribed);
    }

    /// <summary>
    /// Fed from Completed. The filter checks the node, and a flagged args object activates the
    /// source holder.
    /// </summary>
    public event EventHandler<TaggedEndpointArgs> EntryAudited
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey36, value, OnEntryAuditedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey36, value, OnEntryAuditedUnsubscribed);
    }

    /// <summary>
    /// Fed from Progressed with a (node, attributes) tuple, as a value-change notification.
    /// </summary>
    public event EventHandler<ObjectNodeArgs> EntryMarked
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey37, value, OnEntryMarkedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey37, value, OnEntryMarkedUnsubscribed);
    }

    /// <summary>
    /// Fed from Started with a single node.
    /// </summary>
    public event EventHandler<NodeValueArgs> EntryEvicted
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey38, value, OnEntryEvictedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey38, value, OnEntryEvictedUnsubscribed);
    }

    /// <summary>
    /// Fed from ItemAdded3 as a completable event carrying a (node, times) tuple.
    /// </summary>
    public event EventHandler<TaggedJobArgs> EntryPinned
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey39, value, OnEntryPinnedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey39, value, OnEntryPinnedUnsubscribed);
    }

    /// <summary>
    /// Fed from ItemUpdated. Its payload type matches EntryPinned, but it uses write-back rather
    /// than activation.
    /// </summary>
    public event EventHandler<ResolvedJobArgs> EntryUnpinned
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey40, value, OnEntryUnpinnedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey40, value, OnEntryUnpinnedUnsubscribed);
    }

    /// <summary>
    /// Fed from ItemRemoved3 with a single node.
    /// </summary>
    public event EventHandler<NodeValueArgs> EntryRevoked
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey41, value, OnEntryRevokedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey41, value, OnEntryRevokedUnsubscribed);
    }

    /// <summary>
    /// Fed from BatchCompleted through RaiseNodeEvent.
    /// </summary>
    public event EventHandler<NodeArgs> EntryExpired
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey42, value, OnEntryExpiredSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey42, value, OnEntryExpiredUnsubscribed);
    }

    /// <summary>
    /// Fed from ProgressChanged with a (node, long) tuple. Only the node is filtered.
    /// </summary>
    public event EventHandler<OffsetArgs> KeyTimestamped
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey43, value, OnKeyTimestampedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey43, value, OnKeyTimestampedUnsubscribed);
    }

    /// <summary>
    /// Fed from CountChanged with the same tuple shape as KeyTimestamped.
    /// </summary>
    public event EventHandler<OffsetArgs> KeyTimestampCleared
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey44, value, OnKeyTimestampClearedSubscribed);
        remove =>
            _eventHolder.RemoveHandler(SentinelKeys.LookupKey44, value,
                OnKeyTimestampClearedUnsubscribed);
    }

    /// <summary>
    /// Fed from Faulted through RaiseNodeEvent.
    /// </summary>
    public event EventHandler<NodeArgs> EntrySealed
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey45, value, OnEntrySealedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey45, value, OnEntrySealedUnsubscribed);
    }

    /// <summary>
    /// Fed from StateChanged2. EntryUntagged uses the same args type.
    /// </summary>
    public event EventHandler<PairSnapshotArgs> EntryTagged
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey46, value, OnEntryTaggedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey46, value, OnEntryTaggedUnsubscribed);
    }

    /// <summary>
    /// Fed from Opened with a (node, attributes) tuple.
    /// </summary>
    public event EventHandler<PairSnapshotArgs> EntryUntagged
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey47, value, OnEntryUntaggedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey47, value, OnEntryUntaggedUnsubscribed);
    }

    /// <summary>
    /// Fed from Closed through RaiseNodeEvent.
    /// </summary>
    public event EventHandler<NodeArgs> EntryFrozen
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey48, value, OnEntryFrozenSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey48, value, OnEntryFrozenUnsubscribed);
    }

    /// <summary>
    /// Fed from Renamed with a (node, times) tuple.
    /// </summary>
    public event EventHandler<KeyPairArgs> EntryAnnotated
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey49, value, OnEntryAnnotatedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey49, value, OnEntryAnnotatedUnsubscribed);
    }

    /// <summary>
    /// Fed from Moved, mirroring EntryAnnotated under its own key.
    /// </summary>
    public event EventHandler<KeyPairArgs> EntryUnannotated
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey50, value, OnEntryUnannotatedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey50, value, OnEntryUnannotatedUnsubscribed);
    }

    /// <summary>
    /// Fed from Deleted through RaiseNodeEvent.
    /// </summary>
    public event EventHandler<NodeArgs> EntryPurged
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey51, value, OnEntryPurgedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey51, value, OnEntryPurgedUnsubscribed);
    }

    /// <summary>
    /// Fed from Copied with a (node, kind, nodes) triple.
    /// </summary>
    public event EventHandler<TripleSelectArgs> EntryCloned
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey52, value, OnEntryClonedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey52, value, OnEntryClonedUnsubscribed);
    }

    /// <summary>
    /// Fed from Shared with the same triple shape as EntryCloned.
    /// </summary>
    public event EventHandler<TripleSelectArgs> EntryDuplicated
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey53, value, OnEntryDuplicatedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey53, value, OnEntryDuplicatedUnsubscribed);
    }

    /// <summary>
    /// Fed from Flagged as a completable (node, options) notification.
    /// </summary>
    public event EventHandler<TaggedNodeArgs> EntryRelabeled
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey54, value, OnEntryRelabeledSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey54, value, OnEntryRelabeledUnsubscribed);
    }

    /// <summary>
    /// Fed from NodeAdded with a (node, options, content) triple.
    /// </summary>
    public event EventHandler<TripleKeyArgs> EntryRestored
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey55, value, OnEntryRestoredSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey55, value, OnEntryRestoredUnsubscribed);
    }

    /// <summary>
    /// Fed from NodeRemoved with the same triple shape as EntryRestored.
    /// </summary>
    public event EventHandler<TripleKeyArgs> EntryReverted
    {
        add => _eventHolder.AddHandler(SentinelKeys.LookupKey56, value, OnEntryRevertedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelKeys.LookupKey56, value, OnEntryRevertedUnsubscribed);
    }

    /// <summary>
    /// Builds a filter that is evaluated lazily, at the moment the event is raised, not when the
    /// filter is created. Mount-point state is therefore read at raise time. A node that is not a
    /// mount point always passes. A mount point passes only if it is an DirectoryNode whose link
    /// state reports connected. Every node must pass, so one inactive mount point among two nodes
    /// suppresses the whole notification. An empty array passes, because All on an empty sequence
    /// is true.
    /// </summary>
    private Func<bool> CreateNodeFilter(params VfsNode[] nodes)
    {
        // Every caller in this class passes nodes through params, which always builds an array, so
        // this branch is taken only for an explicitly passed null array.
        if (nodes == null)
            return () => true;

        // All stops at the first node that fails, and the && means FollowRedirects runs only for
        // link nodes that are DirectoryNode. For example, with a plain file (IsLink false) and a
        // DirectoryNode link whose FollowRedirects().HasNode is false, the first node passes and
        // the second fails, so the handler is never invoked and the source args stay as they were.
        return () => nodes.All(node =>
            !node.IsLink || node is DirectoryNode parent && parent.FollowRedirects().HasNode);
    }

    /// <summary>
    /// The lambda ignores its parameter and reads eventArgs.Value, which is the same value
    /// RaiseCompletableEvent would pass in. Only the node in Item1 is filtered; the AccessOptions
    /// have no effect on whether the event fires.
    /// </summary>
    private void HandleEntryRelabeled(object sender, ActivatableHolder<Tuple<VfsNode, AccessOptions>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<VfsNode, AccessOptions>, TaggedNodeArgs>(SentinelKeys.LookupKey54,
            _ => new TaggedNodeArgs(eventArgs.Value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// If a subscriber dirties the args, the whole tuple, FileContent included, is replaced at the
    /// source.
    /// </summary>
    private void HandleEntryRestored(object sender,
        ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>> eventArgs)
    {
        RaiseValueEvent<TripleKeyArgs, Tuple<VfsNode, AccessOptions, FileContent>>(SentinelKeys.LookupKey55,
            value => new TripleKeyArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// Same shape as HandleEntryRestored. Only the key differs, so each event reaches only its own
    /// subscribers.
    /// </summary>
    private void HandleEntryReverted(object sender,
        ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>> eventArgs)
    {
        RaiseValueEvent<TripleKeyArgs, Tuple<VfsNode, AccessOptions, FileContent>>(SentinelKeys.LookupKey56,
            value => new TripleKeyArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// Completable single-node notifications go through RaiseNodeEvent, which wraps the node in
    /// NodeArgs.
    /// </summary>
    private void HandleEntryPurged(object sender, ActivatableHolder<VfsNode> eventArgs) =>
        RaiseNodeEvent(SentinelKeys.LookupKey51, eventArgs, CreateNodeFilter(eventArgs.Value));

    /// <summary>
    /// Only Item1 is passed to the filter. The nodes in the IEnumerable are not examined, so a link
    /// among them does not suppress the event.
    /// </summary>
    private void HandleEntryCloned(object sender,
        ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>> eventArgs)
    {
        RaiseValueEvent<TripleSelectArgs, Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>(SentinelKeys.LookupKey52,
            value => new TripleSelectArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryDuplicated(object sender,
        ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>> eventArgs)
    {
        RaiseValueEvent<TripleSelectArgs, Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>(SentinelKeys.LookupKey53,
            value => new TripleSelectArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// Same single-node path as HandleEntryPurged, under the EntryFrozen key.
    /// </summary>
    private void HandleEntryFrozen(object sender, ActivatableHolder<VfsNode> eventArgs) =>
        RaiseNodeEvent(SentinelKeys.LookupKey48, eventArgs, CreateNodeFilter(eventArgs.Value));

    /// <summary>
    /// The FileTimes value plays no part in filtering; only Item1 decides whether subscribers run.
    /// </summary>
    private void HandleEntryAnnotated(object sender, ChangeArgs<Tuple<VfsNode, FileTimes>> eventArgs)
    {
        RaiseValueEvent<KeyPairArgs, Tuple<VfsNode, FileTimes>>(SentinelKeys.LookupKey49,
            value => new KeyPairArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryUnannotated(object sender, ChangeArgs<Tuple<VfsNode, FileTimes>> eventArgs)
    {
        RaiseValueEvent<KeyPairArgs, Tuple<VfsNode, FileTimes>>(SentinelKeys.LookupKey50,
            value => new KeyPairArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// Raised from Faulted through the shared single-node helper with the link-aware filter.
    /// </summary>
    private void HandleEntrySealed(object sender, ActivatableHolder<VfsNode> eventArgs) =>
        RaiseNodeEvent(SentinelKeys.LookupKey45, eventArgs, CreateNodeFilter(eventArgs.Value));

    /// <summary>
    /// A dirty PairSnapshotArgs replaces the (node, attributes) tuple at the source.
    /// </summary>
    private void HandleEntryTagged(object sender, ChangeArgs<Tuple<VfsNode, NodeAttributes>> eventArgs)
    {
        RaiseValueEvent<PairSnapshotArgs, Tuple<VfsNode, NodeAttributes>>(SentinelKeys.LookupKey46,
            value => new PairSnapshotArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryUntagged(object sender, ChangeArgs<Tuple<VfsNode, NodeAttributes>> eventArgs)
    {
        RaiseValueEvent<PairSnapshotArgs, Tuple<VfsNode, NodeAttributes>>(SentinelKeys.LookupKey47,
            value => new PairSnapshotArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryExpired(object sender, ActivatableHolder<VfsNode> eventArgs) =>
        RaiseNodeEvent(SentinelKeys.LookupKey42, eventArgs, CreateNodeFilter(eventArgs.Value));

    /// <summary>
    /// For example, with a value of (node, 100): if a subscriber changes the args so that IsDirty
    /// is true, the snapshot becomes the new Value; otherwise the source keeps (node, 100).
    /// </summary>
    private void HandleKeyTimestamped(object sender, ChangeArgs<Tuple<VfsNode, long>> eventArgs)
    {
        RaiseValueEvent<OffsetArgs, Tuple<VfsNode, long>>(SentinelKeys.LookupKey43,
            value => new OffsetArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleKeyTimestampCleared(object sender, ChangeArgs<Tuple<VfsNode, long>> eventArgs)
    {
        RaiseValueEvent<OffsetArgs, Tuple<VfsNode, long>>(SentinelKeys.LookupKey44,
            value => new OffsetArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// This is the completable path: the only thing sent back is the single flag, which triggers
    /// Activate on the holder. Changes to the tuple are not copied back.
    /// </summary>
    private void HandleEntryPinned(object sender, ActivatableHolder<Tuple<VfsNode, FileTimes>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<VfsNode, FileTimes>, TaggedJobArgs>(SentinelKeys.LookupKey39,
            value => new TaggedJobArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// The value path for the same payload type. Changes to the tuple are copied back, but there is
    /// no activation.
    /// </summary>
    private void HandleEntryUnpinned(object sender, ChangeArgs<Tuple<VfsNode, FileTimes>> eventArgs)
    {
        RaiseValueEvent<ResolvedJobArgs, Tuple<VfsNode, FileTimes>>(SentinelKeys.LookupKey40,
            value => new ResolvedJobArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// The node itself is filtered. Passing it alone means params builds a one-element array.
    /// </summary>
    private void HandleEntryRevoked(object sender, ChangeArgs<VfsNode> eventArgs)
    {
        RaiseValueEvent<NodeValueArgs, VfsNode>(SentinelKeys.LookupKey41,
            node => new NodeValueArgs(node), eventArgs, CreateNodeFilter(eventArgs.Value));
    }

    private void HandleEntryAudited(object sender, ActivatableHolder<Tuple<VfsNode, NodeAttributes>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<VfsNode, NodeAttributes>, TaggedEndpointArgs>(SentinelKeys.LookupKey36,
            value => new TaggedEndpointArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryMarked(object sender, ChangeArgs<Tuple<VfsNode, NodeAttributes>> eventArgs)
    {
        RaiseValueEvent<ObjectNodeArgs, Tuple<VfsNode, NodeAttributes>>(SentinelKeys.LookupKey37,
            value => new ObjectNodeArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryEvicted(object sender, ChangeArgs<VfsNode> eventArgs)
    {
        RaiseValueEvent<NodeValueArgs, VfsNode>(SentinelKeys.LookupKey38,
            node => new NodeValueArgs(node), eventArgs, CreateNodeFilter(eventArgs.Value));
    }

    /// <summary>
    /// Reached only through the obsolete ContentPreviewSet event. The behaviour is the same as
    /// HandleContentPreviewed, with a different args type and key.
    /// </summary>
    private void HandleContentPreviewSet(object sender, ActivatableHolder<Tuple<VfsNode, FileContent>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<VfsNode, FileContent>, TaggedOptionArgs>(SentinelKeys.LookupKey31,
            value => new TaggedOptionArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleContentSurrogateSet(object sender, ChangeArgs<Tuple<VfsNode, FileContent>> eventArgs)
    {
        RaiseValueEvent<ResolvedFileArgs, Tuple<VfsNode, FileContent>>(SentinelKeys.LookupKey33,
            value => new ResolvedFileArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// A single-node value event. Subscribers can replace the node at the source.
    /// </summary>
    private void HandleContentCompleted(object sender, ChangeArgs<VfsNode> eventArgs)
    {
        RaiseValueEvent<NodeValueArgs, VfsNode>(SentinelKeys.LookupKey35,
            node => new NodeValueArgs(node), eventArgs, CreateNodeFilter(eventArgs.Value));
    }

    private void HandleContentPreviewed(object sender, ActivatableHolder<Tuple<VfsNode, FileContent>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<VfsNode, FileContent>, TaggedFileArgs>(SentinelKeys.LookupKey32,
            value => new TaggedFileArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleContentSurrogated(object sender, ChangeArgs<Tuple<VfsNode, FileContent>> eventArgs)
    {
        RaiseValueEvent<ResolvedPathArgs, Tuple<VfsNode, FileContent>>(SentinelKeys.LookupKey34,
            value => new ResolvedPathArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// Uses the link-excluding filter. A link node is suppressed even if it resolves to a connected
    /// directory, which the link-aware filter would let through.
    /// </summary>
    private void HandleEntryArchived(object sender, ActivatableHolder<VfsNode> eventArgs) =>
        RaiseNodeEvent(SentinelKeys.LookupKey28, eventArgs, CreateNotMountPointFilter(eventArgs.Value));

    /// <summary>
    /// As in HandleEntryRelabeled, the args are built from eventArgs.Value directly rather than
    /// from the lambda parameter. Both hold the same node.
    /// </summary>
    private void HandleEntryStored(object sender, ChangeArgs<VfsNode> eventArgs)
    {
        RaiseValueEvent<NodeValueArgs, VfsNode>(SentinelKeys.LookupKey29,
            _ => new NodeValueArgs(eventArgs.Value), eventArgs, CreateNotMountPointFilter(eventArgs.Value));
    }

    private void HandleEntryDiscarded(object sender, ChangeArgs<VfsNode> eventArgs)
    {
        RaiseValueEvent<NodeValueArgs, VfsNode>(SentinelKeys.LookupKey30,
            _ => new NodeValueArgs(eventArgs.Value), eventArgs, CreateNotMountPointFilter(eventArgs.Value));
    }

    /// <summary>
    /// Both nodes go into one filter, so the event is raised only when every node in the pair
    /// passes.
    /// </summary>
    private void HandleEntryPairLinked(object sender, ActivatableHolder<Tuple<VfsNode, VfsNode>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<VfsNode, VfsNode>, ReadOnlyPairArgs>(SentinelKeys.LookupKey22,
            value => new ReadOnlyPairArgs(value), eventArgs,
            CreateNodeFilter(eventArgs.Value.Item1, eventArgs.Value.Item2));
    }

    private void HandleEntryTripleMerged(object sender,
        ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>> eventArgs)
    {
        // The path in Item1 is excluded from the filter because it is not a node.
        RaiseValueEvent<TripleStateNode, Tuple<NodePath, VfsNode, VfsNode>>(SentinelKeys.LookupKey23,
            value => new TripleStateNode(value), eventArgs,
            CreateNodeFilter(eventArgs.Value.Item2, eventArgs.Value.Item3));
    }

    private void HandleEntryPairUnlinked(object sender, ActivatableHolder<Tuple<VfsNode, VfsNode>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<VfsNode, VfsNode>, ReadOnlyPairArgs>(SentinelKeys.LookupKey25,
            value => new ReadOnlyPairArgs(value), eventArgs,
            CreateNodeFilter(eventArgs.Value.Item1, eventArgs.Value.Item2));
    }

    private void HandleEntryTripleUnlinked(object sender, ChangeArgs<Tuple<VfsNode, VfsNode>> eventArgs)
    {
        // Captured before raising, so the filter below checks the original pair even if
        // subscribers replace the value.
        Tuple<VfsNode, VfsNode> pair = eventArgs.Value;
        // Builds the triple as (path, first node, second node). The path comes from combining the
        // second node's Path with the first node's Name.
        var tripleArgs = new ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>(
            Tuple.Create<NodePath, VfsNode, VfsNode>(pair.Item2.Path.Combine(eventArgs.Value.Item1.Name),
                pair.Item1, pair.Item2));

        // Raised with a private ChangeArgs, so any write-back from subscribers lands in tripleArgs
        // rather than in the source args.
        RaiseValueEvent<TripleStateNode, Tuple<NodePath, VfsNode, VfsNode>>(SentinelKeys.LookupKey26,
            value => new TripleStateNode(value), tripleArgs, CreateNodeFilter(pair.Item1, pair.Item2));

        // The source args are replaced only when a subscriber actually changed the triple.
        // Otherwise the source pair is never reassigned.
        if (tripleArgs.IsChanged)
            eventArgs.Value = Tuple.Create<VfsNode, VfsNode>(tripleArgs.Value.Item3, tripleArgs.Value.Item2);
    }

    private void HandleEntryPairReordered(object sender, ChangeArgs<Tuple<VfsNode, VfsNode>> eventArgs)
    {
        // Filtered on both nodes of the pair.
        RaiseValueEvent<PairStateNode, Tuple<VfsNode, VfsNode>>(SentinelKeys.LookupKey27,
            value => new PairStateNode(value), eventArgs,
            CreateNodeFilter(eventArgs.Value.Item1, eventArgs.Value.Item2));
    }

    private void HandleEntryPairSwapped(object sender, ChangeArgs<Tuple<VfsNode, VfsNode>> eventArgs)
    {
        RaiseValueEvent<PairStateNode, Tuple<VfsNode, VfsNode>>(SentinelKeys.LookupKey24,
            value => new PairStateNode(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// No filter, so every node is reported, links included.
    /// </summary>
    private void HandleEntryLocked(object sender, ActivatableHolder<VfsNode> eventArgs) =>
        RaiseNodeEvent(SentinelKeys.LookupKey19, eventArgs, null);

    private void HandleEntryWatched(object sender, ChangeArgs<Tuple<VfsNode, NodePath>> eventArgs)
    {
        // The NodePath in the tuple is never inspected, and the event is raised unconditionally.
        RaiseValueEvent<PairedLinkNode, Tuple<VfsNode, NodePath>>(SentinelKeys.LookupKey20,
            value => new PairedLinkNode(value), eventArgs, null);
    }

    private void HandleEntryUnwatched(object sender, ChangeArgs<Tuple<VfsNode, NodePath>> eventArgs)
    {
        RaiseValueEvent<PairedLinkNode, Tuple<VfsNode, NodePath>>(SentinelKeys.LookupKey21,
            value => new PairedLinkNode(value), eventArgs, null);
    }

    private void HandleLabelChanged(object sender, ActivatableHolder<Tuple<string, VfsNode>> eventArgs)
    {
        // A completable event with no filter. Only the subscribers' flag flows back to the source.
        RaiseCompletableEvent<Tuple<string, VfsNode>, NamedValueArgs>(SentinelKeys.LookupKey16,
            value => new NamedValueArgs(value), eventArgs, null);
    }

    private void HandleLabelRemoved(object sender, ChangeArgs<Tuple<string, VfsNode>> eventArgs)
    {
        RaiseValueEvent<NamedNodeArgs, Tuple<string, VfsNode>>(SentinelKeys.LookupKey17,
            value => new NamedNodeArgs(value), eventArgs, null);
    }

    private void HandleEntryReplaced(object sender, ChangeArgs<Tuple<VfsNode, VfsNode>> eventArgs)
    {
        // No filter, even though the payload holds two nodes.
        RaiseValueEvent<BaseKeyPairArgs, Tuple<VfsNode, VfsNode>>(SentinelKeys.LookupKey18,
            value => new BaseKeyPairArgs(value), eventArgs, null);
    }

    /// <summary>
    /// Link-excluding, like the other removal-style notifications that use
    /// CreateNotMountPointFilter.
    /// </summary>
    private void HandleEntryRemoved(object sender, ActivatableHolder<VfsNode> eventArgs) =>
        RaiseNodeEvent(SentinelKeys.LookupKey13, eventArgs, CreateNotMountPointFilter(eventArgs.Value));

    /// <summary>
    /// Reads IsLink when the event is raised, not when the filter is built.
    /// </summary>
    private Func<bool> CreateNotMountPointFilter(VfsNode node) => () => !node.IsLink;

    private void HandleEntryLinked(object sender, ChangeArgs<VfsNode> eventArgs)
    {
        // A single-node value event. Link nodes are skipped outright.
        RaiseValueEvent<NodeValueArgs, VfsNode>(SentinelKeys.LookupKey14,
            node => new NodeValueArgs(node), eventArgs, CreateNotMountPointFilter(eventArgs.Value));
    }

    private void HandleEntryUnlinked(object sender, ChangeArgs<VfsNode> eventArgs)
    {
        RaiseValueEvent<NodeValueArgs, VfsNode>(SentinelKeys.LookupKey15,
            node => new NodeValueArgs(node), eventArgs, CreateNotMountPointFilter(eventArgs.Value));
    }

    /// <summary>
    /// Link-aware filter. A link to a connected directory is still reported.
    /// </summary>
    private void HandleEntryTouched(object sender, ActivatableHolder<VfsNode> eventArgs) =>
        RaiseNodeEvent(SentinelKeys.LookupKey10, eventArgs, CreateNodeFilter(eventArgs.Value));

    /// <summary>
    /// Shared path for every completable single-node event: it only fixes the args type to
    /// NodeArgs. A null condition means the event is raised unconditionally.
    /// </summary>
    private void RaiseNodeEvent(object key, ActivatableHolder<VfsNode> eventArgs, Func<bool> condition = null)
    {
        RaiseCompletableEvent<VfsNode, NodeArgs>(key, node => new NodeArgs(node), eventArgs, condition);
    }

    private void HandleEntryFlagged(object sender, ChangeArgs<Tuple<VfsNode, bool>> eventArgs)
    {
        // The bool in the tuple is not used for filtering.
        RaiseValueEvent<FlagStateNode, Tuple<VfsNode, bool>>(SentinelKeys.LookupKey11,
            value => new FlagStateNode(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryUnflagged(object sender, ChangeArgs<Tuple<VfsNode, bool>> eventArgs)
    {
        RaiseValueEvent<FlagStateNode, Tuple<VfsNode, bool>>(SentinelKeys.LookupKey12,
            value => new FlagStateNode(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryCreated(object sender, ActivatableHolder<NodePath> eventArgs)
    {
        // The value is a path, not a node, so no filter can apply.
        RaiseCompletableEvent<NodePath, PathArgs>(SentinelKeys.LookupKey07,
            path => new PathArgs(path), eventArgs, null);
    }

    private void HandleEntryMoved(object sender, ChangeArgs<Tuple<NodePath, VfsNode>> eventArgs)
    {
        // The tuple's node is not filtered, so moves involving links are reported.
        RaiseValueEvent<ValueLookupArgs, Tuple<NodePath, VfsNode>>(SentinelKeys.LookupKey08,
            value => new ValueLookupArgs(value), eventArgs, null);
    }

    private void HandleEntryCopied(object sender, ChangeArgs<Tuple<NodePath, VfsNode>> eventArgs)
    {
        RaiseValueEvent<ValueLookupArgs, Tuple<NodePath, VfsNode>>(SentinelKeys.LookupKey09,
            value => new ValueLookupArgs(value), eventArgs, null);
    }

    private void HandleEntryPairsWritten(object sender,
        ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>> eventArgs)
    {
        // Both sequences pass to subscribers unfiltered, and a dirty args object replaces them as
        // a pair.
        RaiseValueEvent<CollectionPairArgs, Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>(
            SentinelKeys.LookupKey06, value => new CollectionPairArgs(value), eventArgs, null);
    }

    private void HandleEntryPairsRead(object sender,
        ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>> eventArgs)
    {
        RaiseValueEvent<CollectionPairArgs, Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>(
            SentinelKeys.LookupKey05, value => new CollectionPairArgs(value), eventArgs, null);
    }

    private void RaiseValueEvent<TArgs, TValue>(object key, Func<TValue, TArgs> createArgs,
        ChangeArgs<TValue> eventArgs, Func<bool> condition = null) where TArgs : TrackedEventArgs
    {
        // The filter runs before anything else. When it fails, no args are created, no handler is
        // looked up and the source args stay untouched.
        if (condition != null && !condition())
            return;

        // The combined delegate is looked up by key on every raise, not cached, so it reflects
        // whatever the registry holds at that moment.
        EventHandler<TArgs> handler = _eventHolder.GetHandler<EventHandler<TArgs>>(key);
        // The args are built from the source's current Value, which an earlier handler on the same
        // source event may already have replaced.
        TArgs args = createArgs(eventArgs.Value);
        // Subscribers see this notifier as the sender, not the scope; the incoming sender argument
        // is dropped.
        handler(this, args);

        // Write-back happens only when the args report a change. The snapshot is converted to
        // TValue and assigned to the source, so the code that raised the source event sees the
        // subscribers' edits.
        if (args.IsDirty)
            eventArgs.Value = (TValue)(args.TakeSnapshot() as TrackedEventArgs.SnapshotHolder<TValue>);
    }

    /// <summary>
    /// The NodeScope viewed as INodeContainer. Every On* callback hooks and unhooks its handler
    /// through this property.
    /// </summary>
    private INodeContainer Events => _fileSystem;

    private void HandleEntriesListed(object sender, ActivatableHolder<IEnumerable<NodePath>> eventArgs)
    {
        // A completable event with no filter. A flagged args object is the only feedback to the
        // source.
        RaiseCompletableEvent<IEnumerable<NodePath>, NodePathsArgs>(SentinelKeys.LookupKey04,
            paths => new NodePathsArgs(paths), eventArgs, null);
    }

    private void RaiseCompletableEvent<TValue, TArgs>(object key, Func<TValue, TArgs> createArgs,
        ActivatableHolder<TValue> eventArgs, Func<bool> condition = null) where TArgs : FlaggedEventArgs
    {
        // As in RaiseValueEvent, a failing filter skips the event entirely, so Activate can never
        // be called for a filtered-out node.
        if (condition != null && !condition())
            return;

        EventHandler<TArgs> handler = _eventHolder.GetHandler<EventHandler<TArgs>>(key);
        TArgs args = createArgs(eventArgs.Value);
        // All subscribers in the invocation list share one args object. Any of them can set the
        // flag before it is read.
        handler(this, args);

        // Checked once, after the whole invocation list has run. Activate is called at most once
        // per raise, and a holder nobody flagged is left as it was.
        if (args.IsFlagged)
            eventArgs.Activate();
    }

    /// <summary>
    /// Each On*Subscribed method adds exactly one Handle* method to one source event, and its
    /// On*Unsubscribed partner removes that same method. Change both lines together, or the -= will
    /// not remove what the += added.
    /// </summary>
    private void OnEntriesListedSubscribed() => Events.ChildrenListed += HandleEntriesListed;

    private void OnEntriesListedUnsubscribed() => Events.ChildrenListed -= HandleEntriesListed;

    private void OnEntryPairsReadSubscribed() => Events.ChildrenSorted += HandleEntryPairsRead;

    private void OnEntryPairsReadUnsubscribed() => Events.ChildrenSorted -= HandleEntryPairsRead;

    private void OnEntryPairsWrittenSubscribed() => Events.BatchChanged += HandleEntryPairsWritten;

    private void OnEntryPairsWrittenUnsubscribed() => Events.BatchChanged -= HandleEntryPairsWritten;

    private void OnEntryCreatedSubscribed() => Events.KeyAdded += HandleEntryCreated;

    private void OnEntryCreatedUnsubscribed() => Events.KeyAdded -= HandleEntryCreated;

    /// <summary>
    /// The public EntryMoved event is fed from the scope's EntryAdded event.
    /// </summary>
    private void OnEntryMovedSubscribed() => Events.EntryAdded += HandleEntryMoved;

    private void OnEntryMovedUnsubscribed() => Events.EntryAdded -= HandleEntryMoved;

    /// <summary>
    /// The public EntryCopied event is fed from the scope's EntryRemoved event.
    /// </summary>
    private void OnEntryCopiedSubscribed() => Events.EntryRemoved += HandleEntryCopied;

    private void OnEntryCopiedUnsubscribed() => Events.EntryRemoved -= HandleEntryCopied;

    private void OnEntryRemovedSubscribed() => Events.ValueRemoved += HandleEntryRemoved;

    private void OnEntryRemovedUnsubscribed() => Events.ValueRemoved -= HandleEntryRemoved;

    private void OnEntryLinkedSubscribed() => Events.ValuesReset += HandleEntryLinked;

    private void OnEntryLinkedUnsubscribed() => Events.ValuesReset -= HandleEntryLinked;

    private void OnEntryUnlinkedSubscribed() => Events.ItemAdded += HandleEntryUnlinked;

    private void OnEntryUnlinkedUnsubscribed() => Events.ItemAdded -= HandleEntryUnlinked;

    private void OnEntryTouchedSubscribed() => Events.ValueAdded += HandleEntryTouched;

    private void OnEntryTouchedUnsubscribed() => Events.ValueAdded -= HandleEntryTouched;

    private void OnEntryFlaggedSubscribed() => Events.ValueChanging += HandleEntryFlagged;

    private void OnEntryFlaggedUnsubscribed() => Events.ValueChanging -= HandleEntryFlagged;

    private void OnEntryUnflaggedSubscribed() => Events.ValueChanged += HandleEntryUnflagged;

    private void OnEntryUnflaggedUnsubscribed() => Events.ValueChanged -= HandleEntryUnflagged;

    /// <summary>
    /// The internal EntryLocked event is fed from ItemRemoved.
    /// </summary>
    private void OnEntryLockedSubscribed() => Events.ItemRemoved += HandleEntryLocked;

    private void OnEntryLockedUnsubscribed() => Events.ItemRemoved -= HandleEntryLocked;

    private void OnEntryWatchedSubscribed() => Events.RecordUpdated += HandleEntryWatched;

    private void OnEntryWatchedUnsubscribed() => Events.RecordUpdated -= HandleEntryWatched;

    private void OnEntryUnwatchedSubscribed() => Events.RecordDeleted += HandleEntryUnwatched;

    private void OnEntryUnwatchedUnsubscribed() => Events.RecordDeleted -= HandleEntryUnwatched;

    private void OnLabelChangedSubscribed() => Events.EntryChanged += HandleLabelChanged;

    private void OnLabelChangedUnsubscribed() => Events.EntryChanged -= HandleLabelChanged;

    private void OnLabelRemovedSubscribed() => Events.EntryRenamed += HandleLabelRemoved;

    private void OnLabelRemovedUnsubscribed() => Events.EntryRenamed -= HandleLabelRemoved;

    private void OnEntryReplacedSubscribed() => Events.PairAdded += HandleEntryReplaced;

    private void OnEntryReplacedUnsubscribed() => Events.PairAdded -= HandleEntryReplaced;

    private void OnEntryPairLinkedSubscribed() => Events.PairChanged += HandleEntryPairLinked;

    private void OnEntryPairLinkedUnsubscribed() => Events.PairChanged -= HandleEntryPairLinked;

    private void OnEntryTripleMergedSubscribed() => Events.TripleChanged += HandleEntryTripleMerged;

    private void OnEntryTripleMergedUnsubscribed() => Events.TripleChanged -= HandleEntryTripleMerged;

    private void OnEntryPairSwappedSubscribed() => Events.PairAdded2 += HandleEntryPairSwapped;

    private void OnEntryPairSwappedUnsubscribed() => Events.PairAdded2 -= HandleEntryPairSwapped;

    private void OnEntryPairUnlinkedSubscribed() => Events.PairRemoved += HandleEntryPairUnlinked;

    private void OnEntryPairUnlinkedUnsubscribed() => Events.PairRemoved -= HandleEntryPairUnlinked;

    /// <summary>
    /// The pair-shaped PairReplaced source feeds HandleEntryTripleUnlinked, which widens each pair
    /// into a triple.
    /// </summary>
    private void OnEntryTripleUnlinkedSubscribed() => Events.PairReplaced += HandleEntryTripleUnlinked;

    private void OnEntryTripleUnlinkedUnsubscribed() => Events.PairReplaced -= HandleEntryTripleUnlinked;

    private void OnEntryPairReorderedSubscribed() => Events.PairCleared += HandleEntryPairReordered;

    private void OnEntryPairReorderedUnsubscribed() => Events.PairCleared -= HandleEntryPairReordered;

    private void OnEntryArchivedSubscribed() => Events.ItemAdded2 += HandleEntryArchived;

    private void OnEntryArchivedUnsubscribed() => Events.ItemAdded2 -= HandleEntryArchived;

    private void OnEntryStoredSubscribed() => Events.ItemRemoved2 += HandleEntryStored;

    private void OnEntryStoredUnsubscribed() => Events.ItemRemoved2 -= HandleEntryStored;

    private void OnEntryDiscardedSubscribed() => Events.ItemChanged += HandleEntryDiscarded;

    private void OnEntryDiscardedUnsubscribed() => Events.ItemChanged -= HandleEntryDiscarded;

    /// <summary>
    /// Hooks the obsolete ContentPreviewSet path onto the same EntryAdded2 source that
    /// ContentPreviewed uses.
    /// </summary>
    private void OnContentPreviewSetSubscribed() => Events.EntryAdded2 += HandleContentPreviewSet;

    private void OnContentPreviewSetUnsubscribed() => Events.EntryAdded2 -= HandleContentPreviewSet;

    private void OnContentSurrogateSetSubscribed() => Events.EntryRemoved2 += HandleContentSurrogateSet;

    private void OnContentSurrogateSetUnsubscribed() => Events.EntryRemoved2 -= HandleContentSurrogateSet;

    private void OnContentCompletedSubscribed() => Events.StateChanged += HandleContentCompleted;

    private void OnContentCompletedUnsubscribed() => Events.StateChanged -= HandleContentCompleted;

    private void OnContentPreviewedSubscribed() => Events.EntryAdded2 += HandleContentPreviewed;

    private void OnContentPreviewedUnsubscribed() => Events.EntryAdded2 -= HandleContentPreviewed;

    private void OnContentSurrogatedSubscribed() => Events.EntryRemoved2 += HandleContentSurrogated;

    private void OnContentSurrogatedUnsubscribed() => Events.EntryRemoved2 -= HandleContentSurrogated;

    private void OnContentFinalizedSubscribed() => Events.StateChanged += HandleContentCompleted;

    private void OnContentFinalizedUnsubscribed() => Events.StateChanged -= HandleContentCompleted;

    /// <summary>
    /// The completable EntryAudited event is fed from Completed.
    /// </summary>
    private void OnEntryAuditedSubscribed() => Events.Completed += HandleEntryAudited;

    private void OnEntryAuditedUnsubscribed() => Events.Completed -= HandleEntryAudited;

    private void OnEntryMarkedSubscribed() => Events.Progressed += HandleEntryMarked;

    private void OnEntryMarkedUnsubscribed() => Events.Progressed -= HandleEntryMarked;

    private void OnEntryEvictedSubscribed() => Events.Started += HandleEntryEvicted;

    private void OnEntryEvictedUnsubscribed() => Events.Started -= HandleEntryEvicted;

    private void OnEntryPinnedSubscribed() => Events.ItemAdded3 += HandleEntryPinned;

    private void OnEntryPinnedUnsubscribed() => Events.ItemAdded3 -= HandleEntryPinned;

    private void OnEntryUnpinnedSubscribed() => Events.ItemUpdated += HandleEntryUnpinned;

    private void OnEntryUnpinnedUnsubscribed() => Events.ItemUpdated -= HandleEntryUnpinned;

    private void OnEntryRevokedSubscribed() => Events.ItemRemoved3 += HandleEntryRevoked;

    private void OnEntryRevokedUnsubscribed() => Events.ItemRemoved3 -= HandleEntryRevoked;

    private void OnEntryExpiredSubscribed() => Events.BatchCompleted += HandleEntryExpired;

    private void OnEntryExpiredUnsubscribed() => Events.BatchCompleted -= HandleEntryExpired;

    private void OnKeyTimestampedSubscribed() => Events.ProgressChanged += HandleKeyTimestamped;

    private void OnKeyTimestampedUnsubscribed() => Events.ProgressChanged -= HandleKeyTimestamped;

    private void OnKeyTimestampClearedSubscribed() => Events.CountChanged += HandleKeyTimestampCleared;

    private void OnKeyTimestampClearedUnsubscribed() => Events.CountChanged -= HandleKeyTimestampCleared;

    /// <summary>
    /// EntrySealed is fed from the scope's Faulted event.
    /// </summary>
    private void OnEntrySealedSubscribed() => Events.Faulted += HandleEntrySealed;

    private void OnEntrySealedUnsubscribed() => Events.Faulted -= HandleEntrySealed;

    private void OnEntryTaggedSubscribed() => Events.StateChanged2 += HandleEntryTagged;

    private void OnEntryTaggedUnsubscribed() => Events.StateChanged2 -= HandleEntryTagged;

    private void OnEntryUntaggedSubscribed() => Events.Opened += HandleEntryUntagged;

    private void OnEntryUntaggedUnsubscribed() => Events.Opened -= HandleEntryUntagged;

    private void OnEntryFrozenSubscribed() => Events.Closed += HandleEntryFrozen;

    private void OnEntryFrozenUnsubscribed() => Events.Closed -= HandleEntryFrozen;

    private void OnEntryAnnotatedSubscribed() => Events.Renamed += HandleEntryAnnotated;

    private void OnEntryAnnotatedUnsubscribed() => Events.Renamed -= HandleEntryAnnotated;

    private void OnEntryUnannotatedSubscribed() => Events.Moved += HandleEntryUnannotated;

    private void OnEntryUnannotatedUnsubscribed() => Events.Moved -= HandleEntryUnannotated;

    /// <summary>
    /// EntryPurged is fed from Deleted through the single-node helper.
    /// </summary>
    private void OnEntryPurgedSubscribed() => Events.Deleted += HandleEntryPurged;

    private void OnEntryPurgedUnsubscribed() => Events.Deleted -= HandleEntryPurged;

    private void OnEntryClonedSubscribed() => Events.Copied += HandleEntryCloned;

    private void OnEntryClonedUnsubscribed() => Events.Copied -= HandleEntryCloned;

    private void OnEntryDuplicatedSubscribed() => Events.Shared += HandleEntryDuplicated;

    private void OnEntryDuplicatedUnsubscribed() => Events.Shared -= HandleEntryDuplicated;

    private void OnEntryRelabeledSubscribed() => Events.Flagged += HandleEntryRelabeled;

    private void OnEntryRelabeledUnsubscribed() => Events.Flagged -= HandleEntryRelabeled;

    private void OnEntryRestoredSubscribed() => Events.NodeAdded += HandleEntryRestored;

    private void OnEntryRestoredUnsubscribed() => Events.NodeAdded -= HandleEntryRestored;

    /// <summary>
    /// The last pairing: EntryReverted is fed from NodeRemoved, mirroring EntryRestored on
    /// NodeAdded.
    /// </summary>
    private void OnEntryRevertedSubscribed() => Events.NodeRemoved += HandleEntryReverted;

    private void OnEntryRevertedUnsubscribed() => Events.NodeRemoved -= HandleEntryReverted;
}
