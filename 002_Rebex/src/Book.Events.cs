using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Adapts the storage tree's change notifications into this class's events. Each public event is
/// stored in the handler registry under its own sentinel key. The add and remove accessors also
/// give the registry a callback that hooks or unhooks the matching storage event. Handlers can feed
/// results back into the storage notification in two ways. For completable notifications they can
/// mark the operation complete. For value notifications they can replace the carried value.
/// </summary>
internal sealed class FileSystemNotifier : IDisposable
{
    /// <summary>
    /// Holds every subscriber list, keyed by sentinel. This instance owns it and releases it in
    /// Dispose.
    /// </summary>
    private readonly HandlerRegistry _eventHolder;
    /// <summary>
    /// The storage tree whose notifications are relayed. It is passed in by the caller and is not
    /// disposed here.
    /// </summary>
    private readonly ReadOnlyFileSystem _fileSystem;

    internal FileSystemNotifier(ReadOnlyFileSystem rFileSystem)
    {
        // A notifier with no storage tree cannot hook anything, so a null tree fails at
        // construction rather than at the first subscription.
        if (rFileSystem == null) throw new ArgumentNullException(nameof(rFileSystem));

        _eventHolder = new HandlerRegistry();
        _fileSystem = rFileSystem;
    }

    internal ReadOnlyFileSystem Storage => _fileSystem;

    /// <summary>
    /// Only the handler registry is disposed. The storage tree was passed in by the caller and
    /// stays usable after this object is disposed.
    /// </summary>
    public void Dispose() => _eventHolder.Dispose();

    /// <summary>
    /// Every event below uses the same pattern. The first argument is the sentinel key that the
    /// matching Handle method later uses to fetch the handler list. The third argument is the
    /// callback that attaches or detaches this notifier on the storage side. If a key or callback
    /// is changed in one accessor, the Handle method and the On…Subscribed/On…Unsubscribed pair for
    /// that event must be changed with it, or subscribers silently stop being called.
    /// </summary>
    public event EventHandler<PathListArgs> EntriesListed
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel04, value, OnEntriesListedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel04, value, OnEntriesListedUnsubscribed);
    }

    public event EventHandler<PathListState> EntryPairsRead
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel05, value, OnEntryPairsReadSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel05, value, OnEntryPairsReadUnsubscribed);
    }

    public event EventHandler<PathListState> EntryPairsWritten
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel06, value, OnEntryPairsWrittenSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel06, value, OnEntryPairsWrittenUnsubscribed);
    }

    public event EventHandler<PathArgs> EntryCreated
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel07, value, OnEntryCreatedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel07, value, OnEntryCreatedUnsubscribed);
    }

    public event EventHandler<PathItemState> EntryMoved
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel08, value, OnEntryMovedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel08, value, OnEntryMovedUnsubscribed);
    }

    public event EventHandler<PathItemState> EntryCopied
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel09, value, OnEntryCopiedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel09, value, OnEntryCopiedUnsubscribed);
    }

    public event EventHandler<TargetArgs> EntryRemoved
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel13, value, OnEntryRemovedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel13, value, OnEntryRemovedUnsubscribed);
    }

    public event EventHandler<TargetState> EntryLinked
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel14, value, OnEntryLinkedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel14, value, OnEntryLinkedUnsubscribed);
    }

    public event EventHandler<TargetState> EntryUnlinked
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel15, value, OnEntryUnlinkedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel15, value, OnEntryUnlinkedUnsubscribed);
    }

    public event EventHandler<TargetArgs> EntryTouched
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel10, value, OnEntryTouchedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel10, value, OnEntryTouchedUnsubscribed);
    }

    public event EventHandler<FlaggedNode> EntryFlagged
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel11, value, OnEntryFlaggedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel11, value, OnEntryFlaggedUnsubscribed);
    }

    public event EventHandler<FlaggedNode> EntryUnflagged
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel12, value, OnEntryUnflaggedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel12, value, OnEntryUnflaggedUnsubscribed);
    }

    /// <summary>
    /// Internal, like the two watch events after it. Its Handle method passes no filter, so it is
    /// raised for mount points as well.
    /// </summary>
    internal event EventHandler<TargetArgs> EntryLocked
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel19, value, OnEntryLockedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel19, value, OnEntryLockedUnsubscribed);
    }

    internal event EventHandler<MountedNodeSource> EntryWatched
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel20, value, OnEntryWatchedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel20, value, OnEntryWatchedUnsubscribed);
    }

    internal event EventHandler<MountedNodeSource> EntryUnwatched
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel21, value, OnEntryUnwatchedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel21, value, OnEntryUnwatchedUnsubscribed);
    }

    /// <summary>
    /// The label events, EntryReplaced, the creation, move and copy events and the bulk path events
    /// pass no filter. They reach subscribers whatever the mount state of the nodes involved.
    /// </summary>
    public event EventHandler<NamedItemArgs> LabelChanged
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel16, value, OnLabelChangedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel16, value, OnLabelChangedUnsubscribed);
    }

    public event EventHandler<NamedTargetState> LabelRemoved
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel17, value, OnLabelRemovedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel17, value, OnLabelRemovedUnsubscribed);
    }

    public event EventHandler<ItemPairSnapshot> EntryReplaced
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel18, value, OnEntryReplacedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel18, value, OnEntryReplacedUnsubscribed);
    }

    public event EventHandler<ItemPair> EntryPairLinked
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel22, value, OnEntryPairLinkedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel22, value, OnEntryPairLinkedUnsubscribed);
    }

    public event EventHandler<TripleNode> EntryTripleMerged
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel23, value, OnEntryTripleMergedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel23, value, OnEntryTripleMergedUnsubscribed);
    }

    public event EventHandler<TuplePairNode> EntryPairSwapped
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel24, value, OnEntryPairSwappedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel24, value, OnEntryPairSwappedUnsubscribed);
    }

    public event EventHandler<ItemPair> EntryPairUnlinked
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel25, value, OnEntryPairUnlinkedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel25, value, OnEntryPairUnlinkedUnsubscribed);
    }

    public event EventHandler<TripleNode> EntryTripleUnlinked
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel26, value, OnEntryTripleUnlinkedSubscribed);
        remove =>
            _eventHolder.RemoveHandler(SentinelRegistry.Sentinel26, value,
                OnEntryTripleUnlinkedUnsubscribed);
    }

    public event EventHandler<TuplePairNode> EntryPairReordered
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel27, value, OnEntryPairReorderedSubscribed);
        remove =>
            _eventHolder.RemoveHandler(SentinelRegistry.Sentinel27, value,
                OnEntryPairReorderedUnsubscribed);
    }

    public event EventHandler<TargetArgs> EntryArchived
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel28, value, OnEntryArchivedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel28, value, OnEntryArchivedUnsubscribed);
    }

    public event EventHandler<TargetState> EntryStored
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel29, value, OnEntryStoredSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel29, value, OnEntryStoredUnsubscribed);
    }

    public event EventHandler<TargetState> EntryDiscarded
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel30, value, OnEntryDiscardedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel30, value, OnEntryDiscardedUnsubscribed);
    }

    /// <summary>
    /// Kept for existing subscribers. Its storage hook is the same EntryChanged event used by
    /// ContentPreviewed, so both events fire for a single storage notification when both have
    /// subscribers.
    /// </summary>
    [Obsolete("SetContentPreview event is obsolete. Use SaveContentPreview event instead.")]
    public event EventHandler<SettingHolderArgs> ContentPreviewSet
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel31, value, OnContentPreviewSetSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel31, value, OnContentPreviewSetUnsubscribed);
    }

    /// <summary>
    /// Kept for existing subscribers. It is hooked to the same EntryUpdated storage event as
    /// ContentSurrogated.
    /// </summary>
    [Obsolete("SetContentSurrogate event is obsolete. Use SaveContentSurrogate event instead.")]
    public event EventHandler<TargetSettingSnapshot> ContentSurrogateSet
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel33, value, OnContentSurrogateSetSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel33, value, OnContentSurrogateSetUnsubscribed);
    }

    /// <summary>
    /// Kept for existing subscribers. It is registered under the same sentinel key as
    /// ContentFinalized.
    /// </summary>
    [Obsolete("SetContentCompleted event is obsolete. Use SaveContentCompleted event instead.")]
    public event EventHandler<TargetState> ContentCompleted
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel35, value, OnContentCompletedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel35, value, OnContentCompletedUnsubscribed);
    }

    public event EventHandler<SettingArgs> ContentPreviewed
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel32, value, OnContentPreviewedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel32, value, OnContentPreviewedUnsubscribed);
    }

    public event EventHandler<TargetSettingState> ContentSurrogated
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel34, value, OnContentSurrogatedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel34, value, OnContentSurrogatedUnsubscribed);
    }

    /// <summary>
    /// Registered under the same sentinel key as the obsolete ContentCompleted event.
    /// </summary>
    public event EventHandler<TargetState> ContentFinalized
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel35, value, OnContentFinalizedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel35, value, OnContentFinalizedUnsubscribed);
    }

    public event EventHandler<SettingValueArgs> EntryAudited
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel36, value, OnEntryAuditedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel36, value, OnEntryAuditedUnsubscribed);
    }

    public event EventHandler<ObjectOptionState> EntryMarked
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel37, value, OnEntryMarkedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel37, value, OnEntryMarkedUnsubscribed);
    }

    public event EventHandler<TargetState> EntryEvicted
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel38, value, OnEntryEvictedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel38, value, OnEntryEvictedUnsubscribed);
    }

    public event EventHandler<OptionArgs> EntryPinned
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel39, value, OnEntryPinnedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel39, value, OnEntryPinnedUnsubscribed);
    }

    public event EventHandler<TargetOptionSnapshot> EntryUnpinned
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel40, value, OnEntryUnpinnedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel40, value, OnEntryUnpinnedUnsubscribed);
    }

    public event EventHandler<TargetState> EntryRevoked
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel41, value, OnEntryRevokedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel41, value, OnEntryRevokedUnsubscribed);
    }

    public event EventHandler<TargetArgs> EntryExpired
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel42, value, OnEntryExpiredSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel42, value, OnEntryExpiredUnsubscribed);
    }

    public event EventHandler<ItemCounterState> KeyTimestamped
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel43, value, OnKeyTimestampedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel43, value, OnKeyTimestampedUnsubscribed);
    }

    public event EventHandler<ItemCounterState> KeyTimestampCleared
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel44, value, OnKeyTimestampClearedSubscribed);
        remove =>
            _eventHolder.RemoveHandler(SentinelRegistry.Sentinel44, value,
                OnKeyTimestampClearedUnsubscribed);
    }

    public event EventHandler<TargetArgs> EntrySealed
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel45, value, OnEntrySealedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel45, value, OnEntrySealedUnsubscribed);
    }

    public event EventHandler<ItemSettingState> EntryTagged
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel46, value, OnEntryTaggedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel46, value, OnEntryTaggedUnsubscribed);
    }

    public event EventHandler<ItemSettingState> EntryUntagged
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel47, value, OnEntryUntaggedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel47, value, OnEntryUntaggedUnsubscribed);
    }

    public event EventHandler<TargetArgs> EntryFrozen
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel48, value, OnEntryFrozenSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel48, value, OnEntryFrozenUnsubscribed);
    }

    public event EventHandler<ItemOptionState> EntryAnnotated
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel49, value, OnEntryAnnotatedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel49, value, OnEntryAnnotatedUnsubscribed);
    }

    public event EventHandler<ItemOptionState> EntryUnannotated
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel50, value, OnEntryUnannotatedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel50, value, OnEntryUnannotatedUnsubscribed);
    }

    public event EventHandler<TargetArgs> EntryPurged
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel51, value, OnEntryPurgedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel51, value, OnEntryPurgedUnsubscribed);
    }

    public event EventHandler<ItemSourceState> EntryCloned
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel52, value, OnEntryClonedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel52, value, OnEntryClonedUnsubscribed);
    }

    public event EventHandler<ItemSourceState> EntryDuplicated
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel53, value, OnEntryDuplicatedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel53, value, OnEntryDuplicatedUnsubscribed);
    }

    public event EventHandler<ValueWithSettingArgs> EntryRelabeled
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel54, value, OnEntryRelabeledSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel54, value, OnEntryRelabeledUnsubscribed);
    }

    public event EventHandler<OptionSettingState> EntryRestored
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel55, value, OnEntryRestoredSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel55, value, OnEntryRestoredUnsubscribed);
    }

    public event EventHandler<OptionSettingState> EntryReverted
    {
        add => _eventHolder.AddHandler(SentinelRegistry.Sentinel56, value, OnEntryRevertedSubscribed);
        remove => _eventHolder.RemoveHandler(SentinelRegistry.Sentinel56, value, OnEntryRevertedUnsubscribed);
    }

    /// <summary>
    /// Builds a filter that is evaluated lazily, at the moment the event is raised, not when the
    /// filter is created. Mount-point state is therefore read at raise time. A node that is not a
    /// mount point always passes. A mount point passes only if it is an IParentNode whose link
    /// state reports connected. Every node must pass, so one inactive mount point among two nodes
    /// suppresses the whole notification. An empty array passes, because All on an empty sequence
    /// is true.
    /// </summary>
    private Func<bool> CreateNodeFilter(params INode[] nodes)
    {
        // A null array, as opposed to a null element, means there is nothing to check. The filter
        // then lets every notification through.
        if (nodes == null)
            return () => true;

        // The && binds tighter than ||. This reads as "not a mount point, or (a parent node and
        // connected)".
        return () => nodes.All(node =>
            !node.IsMountPoint || node is IParentNode parent && parent.GetLinkState().IsConnected);
    }

    /// <summary>
    /// The value handed to the args comes from eventArgs directly. The lambda ignores its
    /// parameter, so the args are built from the same tuple either way.
    /// </summary>
    private void HandleEntryRelabeled(object sender, CompletableItem<Tuple<INode, AccessOptions>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<INode, AccessOptions>, ValueWithSettingArgs>(SentinelRegistry.Sentinel54,
            _ => new ValueWithSettingArgs(eventArgs.Value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryRestored(object sender,
        ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>> eventArgs)
    {
        RaiseValueEvent<OptionSettingState, Tuple<INode, AccessOptions, NodeInfo>>(SentinelRegistry.Sentinel55,
            value => new OptionSettingState(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryReverted(object sender,
        ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>> eventArgs)
    {
        RaiseValueEvent<OptionSettingState, Tuple<INode, AccessOptions, NodeInfo>>(SentinelRegistry.Sentinel56,
            value => new OptionSettingState(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// Completable single-node notifications go through RaiseNodeEvent, which wraps the node in
    /// TargetArgs.
    /// </summary>
    private void HandleEntryPurged(object sender, CompletableItem<INode> eventArgs) =>
        RaiseNodeEvent(SentinelRegistry.Sentinel51, eventArgs, CreateNodeFilter(eventArgs.Value));

    /// <summary>
    /// Only the first tuple item is checked against the mount-point filter. The nodes in the
    /// enumerable are not checked.
    /// </summary>
    private void HandleEntryCloned(object sender,
        ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>> eventArgs)
    {
        RaiseValueEvent<ItemSourceState, Tuple<INode, SearchScope, IEnumerable<INode>>>(SentinelRegistry.Sentinel52,
            value => new ItemSourceState(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryDuplicated(object sender,
        ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>> eventArgs)
    {
        RaiseValueEvent<ItemSourceState, Tuple<INode, SearchScope, IEnumerable<INode>>>(SentinelRegistry.Sentinel53,
            value => new ItemSourceState(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryFrozen(object sender, CompletableItem<INode> eventArgs) =>
        RaiseNodeEvent(SentinelRegistry.Sentinel48, eventArgs, CreateNodeFilter(eventArgs.Value));

    private void HandleEntryAnnotated(object sender, ValueChangedEventArgs<Tuple<INode, FileTimes>> eventArgs)
    {
        RaiseValueEvent<ItemOptionState, Tuple<INode, FileTimes>>(SentinelRegistry.Sentinel49,
            value => new ItemOptionState(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryUnannotated(object sender, ValueChangedEventArgs<Tuple<INode, FileTimes>> eventArgs)
    {
        RaiseValueEvent<ItemOptionState, Tuple<INode, FileTimes>>(SentinelRegistry.Sentinel50,
            value => new ItemOptionState(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntrySealed(object sender, CompletableItem<INode> eventArgs) =>
        RaiseNodeEvent(SentinelRegistry.Sentinel45, eventArgs, CreateNodeFilter(eventArgs.Value));

    private void HandleEntryTagged(object sender, ValueChangedEventArgs<Tuple<INode, NodeAttributes>> eventArgs)
    {
        RaiseValueEvent<ItemSettingState, Tuple<INode, NodeAttributes>>(SentinelRegistry.Sentinel46,
            value => new ItemSettingState(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryUntagged(object sender, ValueChangedEventArgs<Tuple<INode, NodeAttributes>> eventArgs)
    {
        RaiseValueEvent<ItemSettingState, Tuple<INode, NodeAttributes>>(SentinelRegistry.Sentinel47,
            value => new ItemSettingState(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryExpired(object sender, CompletableItem<INode> eventArgs) =>
        RaiseNodeEvent(SentinelRegistry.Sentinel42, eventArgs, CreateNodeFilter(eventArgs.Value));

    private void HandleKeyTimestamped(object sender, ValueChangedEventArgs<Tuple<INode, long>> eventArgs)
    {
        RaiseValueEvent<ItemCounterState, Tuple<INode, long>>(SentinelRegistry.Sentinel43,
            value => new ItemCounterState(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleKeyTimestampCleared(object sender, ValueChangedEventArgs<Tuple<INode, long>> eventArgs)
    {
        RaiseValueEvent<ItemCounterState, Tuple<INode, long>>(SentinelRegistry.Sentinel44,
            value => new ItemCounterState(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryPinned(object sender, CompletableItem<Tuple<INode, FileTimes>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<INode, FileTimes>, OptionArgs>(SentinelRegistry.Sentinel39,
            value => new OptionArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryUnpinned(object sender, ValueChangedEventArgs<Tuple<INode, FileTimes>> eventArgs)
    {
        RaiseValueEvent<TargetOptionSnapshot, Tuple<INode, FileTimes>>(SentinelRegistry.Sentinel40,
            value => new TargetOptionSnapshot(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryRevoked(object sender, ValueChangedEventArgs<INode> eventArgs)
    {
        RaiseValueEvent<TargetState, INode>(SentinelRegistry.Sentinel41,
            node => new TargetState(node), eventArgs, CreateNodeFilter(eventArgs.Value));
    }

    private void HandleEntryAudited(object sender, CompletableItem<Tuple<INode, NodeAttributes>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<INode, NodeAttributes>, SettingValueArgs>(SentinelRegistry.Sentinel36,
            value => new SettingValueArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryMarked(object sender, ValueChangedEventArgs<Tuple<INode, NodeAttributes>> eventArgs)
    {
        RaiseValueEvent<ObjectOptionState, Tuple<INode, NodeAttributes>>(SentinelRegistry.Sentinel37,
            value => new ObjectOptionState(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryEvicted(object sender, ValueChangedEventArgs<INode> eventArgs)
    {
        RaiseValueEvent<TargetState, INode>(SentinelRegistry.Sentinel38,
            node => new TargetState(node), eventArgs, CreateNodeFilter(eventArgs.Value));
    }

    private void HandleContentPreviewSet(object sender, CompletableItem<Tuple<INode, NodeInfo>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<INode, NodeInfo>, SettingHolderArgs>(SentinelRegistry.Sentinel31,
            value => new SettingHolderArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleContentSurrogateSet(object sender, ValueChangedEventArgs<Tuple<INode, NodeInfo>> eventArgs)
    {
        RaiseValueEvent<TargetSettingSnapshot, Tuple<INode, NodeInfo>>(SentinelRegistry.Sentinel33,
            value => new TargetSettingSnapshot(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleContentCompleted(object sender, ValueChangedEventArgs<INode> eventArgs)
    {
        RaiseValueEvent<TargetState, INode>(SentinelRegistry.Sentinel35,
            node => new TargetState(node), eventArgs, CreateNodeFilter(eventArgs.Value));
    }

    private void HandleContentPreviewed(object sender, CompletableItem<Tuple<INode, NodeInfo>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<INode, NodeInfo>, SettingArgs>(SentinelRegistry.Sentinel32,
            value => new SettingArgs(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleContentSurrogated(object sender, ValueChangedEventArgs<Tuple<INode, NodeInfo>> eventArgs)
    {
        RaiseValueEvent<TargetSettingState, Tuple<INode, NodeInfo>>(SentinelRegistry.Sentinel34,
            value => new TargetSettingState(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// This handler and the two after it use the stricter not-mount-point filter. A mount point is
    /// suppressed even when it is connected, unlike CreateNodeFilter, which lets connected mount
    /// points through.
    /// </summary>
    private void HandleEntryArchived(object sender, CompletableItem<INode> eventArgs) =>
        RaiseNodeEvent(SentinelRegistry.Sentinel28, eventArgs, CreateNotMountPointFilter(eventArgs.Value));

    /// <summary>
    /// The args are built from eventArgs.Value, captured from the enclosing call, rather than from
    /// the lambda parameter. Both are the same value at that point.
    /// </summary>
    private void HandleEntryStored(object sender, ValueChangedEventArgs<INode> eventArgs)
    {
        RaiseValueEvent<TargetState, INode>(SentinelRegistry.Sentinel29,
            _ => new TargetState(eventArgs.Value), eventArgs, CreateNotMountPointFilter(eventArgs.Value));
    }

    private void HandleEntryDiscarded(object sender, ValueChangedEventArgs<INode> eventArgs)
    {
        RaiseValueEvent<TargetState, INode>(SentinelRegistry.Sentinel30,
            _ => new TargetState(eventArgs.Value), eventArgs, CreateNotMountPointFilter(eventArgs.Value));
    }

    /// <summary>
    /// Both nodes of the pair must pass the filter for subscribers to be called.
    /// </summary>
    private void HandleEntryPairLinked(object sender, CompletableItem<Tuple<INode, INode>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<INode, INode>, ItemPair>(SentinelRegistry.Sentinel22,
            value => new ItemPair(value), eventArgs,
            CreateNodeFilter(eventArgs.Value.Item1, eventArgs.Value.Item2));
    }

    /// <summary>
    /// The path in the first tuple item is not filtered. Only the two nodes are.
    /// </summary>
    private void HandleEntryTripleMerged(object sender,
        ValueChangedEventArgs<Tuple<INodePath, INode, INode>> eventArgs)
    {
        RaiseValueEvent<TripleNode, Tuple<INodePath, INode, INode>>(SentinelRegistry.Sentinel23,
            value => new TripleNode(value), eventArgs,
            CreateNodeFilter(eventArgs.Value.Item2, eventArgs.Value.Item3));
    }

    private void HandleEntryPairUnlinked(object sender, CompletableItem<Tuple<INode, INode>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<INode, INode>, ItemPair>(SentinelRegistry.Sentinel25,
            value => new ItemPair(value), eventArgs,
            CreateNodeFilter(eventArgs.Value.Item1, eventArgs.Value.Item2));
    }

    /// <summary>
    /// The storage side supplies a node pair, but subscribers expect a path-plus-two-nodes triple,
    /// so a triple is built first. The path is the second node's full path combined with the first
    /// node's file name. For example, a second node at /a/b and a first node named c.txt give
    /// /a/b/c.txt.
    /// </summary>
    private void HandleEntryTripleUnlinked(object sender, ValueChangedEventArgs<Tuple<INode, INode>> eventArgs)
    {
        Tuple<INode, INode> pair = eventArgs.Value;
        // This is a separate args object, so handler changes land here and not on the storage
        // notification. They are copied back only if a handler changed something.
        var tripleArgs = new ValueChangedEventArgs<Tuple<INodePath, INode, INode>>(
            Tuple.Create<INodePath, INode, INode>(pair.Item2.FullPath.Combine(eventArgs.Value.Item1.FileName),
                pair.Item1, pair.Item2));

        RaiseValueEvent<TripleNode, Tuple<INodePath, INode, INode>>(SentinelRegistry.Sentinel26,
            value => new TripleNode(value), tripleArgs, CreateNodeFilter(pair.Item1, pair.Item2));

        // The write-back keeps only the two nodes from the triple. A path replaced by a handler is
        // not carried back, because the pair has no slot for it.
        if (tripleArgs.Changed)
            eventArgs.Value = Tuple.Create<INode, INode>(tripleArgs.Value.Item3, tripleArgs.Value.Item2);
    }

    private void HandleEntryPairReordered(object sender, ValueChangedEventArgs<Tuple<INode, INode>> eventArgs)
    {
        RaiseValueEvent<TuplePairNode, Tuple<INode, INode>>(SentinelRegistry.Sentinel27,
            value => new TuplePairNode(value), eventArgs,
            CreateNodeFilter(eventArgs.Value.Item1, eventArgs.Value.Item2));
    }

    /// <summary>
    /// Only the first node is passed to the filter, so the second node's mount state does not
    /// suppress this notification.
    /// </summary>
    private void HandleEntryPairSwapped(object sender, ValueChangedEventArgs<Tuple<INode, INode>> eventArgs)
    {
        RaiseValueEvent<TuplePairNode, Tuple<INode, INode>>(SentinelRegistry.Sentinel24,
            value => new TuplePairNode(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// A null condition makes the raise unconditional. See RaiseNodeEvent's default.
    /// </summary>
    private void HandleEntryLocked(object sender, CompletableItem<INode> eventArgs) =>
        RaiseNodeEvent(SentinelRegistry.Sentinel19, eventArgs, null);

    private void HandleEntryWatched(object sender, ValueChangedEventArgs<Tuple<INode, INodePath>> eventArgs)
    {
        RaiseValueEvent<MountedNodeSource, Tuple<INode, INodePath>>(SentinelRegistry.Sentinel20,
            value => new MountedNodeSource(value), eventArgs, null);
    }

    private void HandleEntryUnwatched(object sender, ValueChangedEventArgs<Tuple<INode, INodePath>> eventArgs)
    {
        RaiseValueEvent<MountedNodeSource, Tuple<INode, INodePath>>(SentinelRegistry.Sentinel21,
            value => new MountedNodeSource(value), eventArgs, null);
    }

    private void HandleLabelChanged(object sender, CompletableItem<Tuple<string, INode>> eventArgs)
    {
        RaiseCompletableEvent<Tuple<string, INode>, NamedItemArgs>(SentinelRegistry.Sentinel16,
            value => new NamedItemArgs(value), eventArgs, null);
    }

    private void HandleLabelRemoved(object sender, ValueChangedEventArgs<Tuple<string, INode>> eventArgs)
    {
        RaiseValueEvent<NamedTargetState, Tuple<string, INode>>(SentinelRegistry.Sentinel17,
            value => new NamedTargetState(value), eventArgs, null);
    }

    private void HandleEntryReplaced(object sender, ValueChangedEventArgs<Tuple<INode, INode>> eventArgs)
    {
        RaiseValueEvent<ItemPairSnapshot, Tuple<INode, INode>>(SentinelRegistry.Sentinel18,
            value => new ItemPairSnapshot(value), eventArgs, null);
    }

    private void HandleEntryRemoved(object sender, CompletableItem<INode> eventArgs) =>
        RaiseNodeEvent(SentinelRegistry.Sentinel13, eventArgs, CreateNotMountPointFilter(eventArgs.Value));

    /// <summary>
    /// Reads IsMountPoint when the event is raised, not when the filter is built.
    /// </summary>
    private Func<bool> CreateNotMountPointFilter(INode node) => () => !node.IsMountPoint;

    private void HandleEntryLinked(object sender, ValueChangedEventArgs<INode> eventArgs)
    {
        RaiseValueEvent<TargetState, INode>(SentinelRegistry.Sentinel14,
            node => new TargetState(node), eventArgs, CreateNotMountPointFilter(eventArgs.Value));
    }

    private void HandleEntryUnlinked(object sender, ValueChangedEventArgs<INode> eventArgs)
    {
        RaiseValueEvent<TargetState, INode>(SentinelRegistry.Sentinel15,
            node => new TargetState(node), eventArgs, CreateNotMountPointFilter(eventArgs.Value));
    }

    private void HandleEntryTouched(object sender, CompletableItem<INode> eventArgs) =>
        RaiseNodeEvent(SentinelRegistry.Sentinel10, eventArgs, CreateNodeFilter(eventArgs.Value));

    /// <summary>
    /// Common path for completable notifications that carry a single node. The condition defaults
    /// to null, which means always raise.
    /// </summary>
    private void RaiseNodeEvent(object key, CompletableItem<INode> eventArgs, Func<bool> condition = null)
    {
        RaiseCompletableEvent<INode, TargetArgs>(key, node => new TargetArgs(node), eventArgs, condition);
    }

    private void HandleEntryFlagged(object sender, ValueChangedEventArgs<Tuple<INode, bool>> eventArgs)
    {
        RaiseValueEvent<FlaggedNode, Tuple<INode, bool>>(SentinelRegistry.Sentinel11,
            value => new FlaggedNode(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    private void HandleEntryUnflagged(object sender, ValueChangedEventArgs<Tuple<INode, bool>> eventArgs)
    {
        RaiseValueEvent<FlaggedNode, Tuple<INode, bool>>(SentinelRegistry.Sentinel12,
            value => new FlaggedNode(value), eventArgs, CreateNodeFilter(eventArgs.Value.Item1));
    }

    /// <summary>
    /// Path-only notifications have no node to inspect, so they are never filtered.
    /// </summary>
    private void HandleEntryCreated(object sender, CompletableItem<INodePath> eventArgs)
    {
        RaiseCompletableEvent<INodePath, PathArgs>(SentinelRegistry.Sentinel07,
            path => new PathArgs(path), eventArgs, null);
    }

    private void HandleEntryMoved(object sender, ValueChangedEventArgs<Tuple<INodePath, INode>> eventArgs)
    {
        RaiseValueEvent<PathItemState, Tuple<INodePath, INode>>(SentinelRegistry.Sentinel08,
            value => new PathItemState(value), eventArgs, null);
    }

    private void HandleEntryCopied(object sender, ValueChangedEventArgs<Tuple<INodePath, INode>> eventArgs)
    {
        RaiseValueEvent<PathItemState, Tuple<INodePath, INode>>(SentinelRegistry.Sentinel09,
            value => new PathItemState(value), eventArgs, null);
    }

    /// <summary>
    /// Bulk notifications carry enumerables and are raised without a filter.
    /// </summary>
    private void HandleEntryPairsWritten(object sender,
        ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>> eventArgs)
    {
        RaiseValueEvent<PathListState, Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>(
            SentinelRegistry.Sentinel06, value => new PathListState(value), eventArgs, null);
    }

    private void HandleEntryPairsRead(object sender,
        ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>> eventArgs)
    {
        RaiseValueEvent<PathListState, Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>(
            SentinelRegistry.Sentinel05, value => new PathListState(value), eventArgs, null);
    }

    /// <summary>
    /// Shared raise path for notifications whose value a handler may replace. The order matters.
    /// The filter runs first, so a suppressed notification neither builds args nor calls handlers,
    /// and its value stays exactly as the storage side sent it. Next the current value is wrapped
    /// and all handlers are called with one shared args object. Last, the value is written back
    /// only when some handler marked the args dirty, so untouched notifications keep their original
    /// value instance.
    /// </summary>
    private void RaiseValueEvent<TArgs, TValue>(object key, Func<TValue, TArgs> createArgs,
        ValueChangedEventArgs<TValue> eventArgs, Func<bool> condition = null) where TArgs : DirtyEventArgs
    {
        if (condition != null && !condition())
            return;

        // The handler is looked up at raise time under the event's sentinel key. Subscribers added
        // or removed before this point are reflected here.
        EventHandler<TArgs> handler = _eventHolder.GetHandler<EventHandler<TArgs>>(key);
        TArgs args = createArgs(eventArgs.Value);
        handler(this, args);

        if (args.IsDirty)
            eventArgs.Value = (TValue)(args.TakeSnapshot() as DirtyEventArgs.ValueHolder<TValue>);
    }

    /// <summary>
    /// Exposes the storage tree through its notification interface. All the subscription callbacks
    /// below attach to it.
    /// </summary>
    private IDocumentEvents Events => _fileSystem;

    private void HandleEntriesListed(object sender, CompletableItem<IEnumerable<INodePath>> eventArgs)
    {
        RaiseCompletableEvent<IEnumerable<INodePath>, PathListArgs>(SentinelRegistry.Sentinel04,
            paths => new PathListArgs(paths), eventArgs, null);
    }

    /// <summary>
    /// Shared raise path for notifications that a handler may complete. Filtering happens before
    /// args are built, so a suppressed notification is never marked complete. Completion only ever
    /// goes from not complete to complete. A handler cannot clear a completion already set on the
    /// storage notification.
    /// </summary>
    private void RaiseCompletableEvent<TValue, TArgs>(object key, Func<TValue, TArgs> createArgs,
        CompletableItem<TValue> eventArgs, Func<bool> condition = null) where TArgs : CompletableArgs
    {
        if (condition != null && !condition())
            return;

        EventHandler<TArgs> handler = _eventHolder.GetHandler<EventHandler<TArgs>>(key);
        TArgs args = createArgs(eventArgs.Value);
        handler(this, args);

        // Any handler setting the flag on the shared args is enough. Later handlers in the list
        // still run.
        if (args.IsComplete)
            eventArgs.MarkCompleted();
    }

    /// <summary>
    /// Every pair below attaches or detaches one Handle method on one storage event. The two
    /// methods of a pair must name the same event and the same handler. Otherwise removal leaves
    /// the handler attached, and it keeps raising into the registry.
    /// </summary>
    private void OnEntriesListedSubscribed() => Events.PathsChanged += HandleEntriesListed;

    private void OnEntriesListedUnsubscribed() => Events.PathsChanged -= HandleEntriesListed;

    private void OnEntryPairsReadSubscribed() => Events.MappingsChanged += HandleEntryPairsRead;

    private void OnEntryPairsReadUnsubscribed() => Events.MappingsChanged -= HandleEntryPairsRead;

    private void OnEntryPairsWrittenSubscribed() => Events.MappingsUpdated += HandleEntryPairsWritten;

    private void OnEntryPairsWrittenUnsubscribed() => Events.MappingsUpdated -= HandleEntryPairsWritten;

    private void OnEntryCreatedSubscribed() => Events.PathChanged += HandleEntryCreated;

    private void OnEntryCreatedUnsubscribed() => Events.PathChanged -= HandleEntryCreated;

    private void OnEntryMovedSubscribed() => Events.PathNodeAdded += HandleEntryMoved;

    private void OnEntryMovedUnsubscribed() => Events.PathNodeAdded -= HandleEntryMoved;

    private void OnEntryCopiedSubscribed() => Events.PathNodeRemoved += HandleEntryCopied;

    private void OnEntryCopiedUnsubscribed() => Events.PathNodeRemoved -= HandleEntryCopied;

    private void OnEntryRemovedSubscribed() => Events.NodeCreated += HandleEntryRemoved;

    private void OnEntryRemovedUnsubscribed() => Events.NodeCreated -= HandleEntryRemoved;

    private void OnEntryLinkedSubscribed() => Events.NodeDeleted += HandleEntryLinked;

    private void OnEntryLinkedUnsubscribed() => Events.NodeDeleted -= HandleEntryLinked;

    private void OnEntryUnlinkedSubscribed() => Events.NodeRenamed += HandleEntryUnlinked;

    private void OnEntryUnlinkedUnsubscribed() => Events.NodeRenamed -= HandleEntryUnlinked;

    private void OnEntryTouchedSubscribed() => Events.NodeChanged += HandleEntryTouched;

    private void OnEntryTouchedUnsubscribed() => Events.NodeChanged -= HandleEntryTouched;

    private void OnEntryFlaggedSubscribed() => Events.NodeFlagChanged += HandleEntryFlagged;

    private void OnEntryFlaggedUnsubscribed() => Events.NodeFlagChanged -= HandleEntryFlagged;

    private void OnEntryUnflaggedSubscribed() => Events.NodeFlagUpdated += HandleEntryUnflagged;

    private void OnEntryUnflaggedUnsubscribed() => Events.NodeFlagUpdated -= HandleEntryUnflagged;

    private void OnEntryLockedSubscribed() => Events.NodeMoved += HandleEntryLocked;

    private void OnEntryLockedUnsubscribed() => Events.NodeMoved -= HandleEntryLocked;

    private void OnEntryWatchedSubscribed() => Events.NodePathLinked += HandleEntryWatched;

    private void OnEntryWatchedUnsubscribed() => Events.NodePathLinked -= HandleEntryWatched;

    private void OnEntryUnwatchedSubscribed() => Events.NodePathUnlinked += HandleEntryUnwatched;

    private void OnEntryUnwatchedUnsubscribed() => Events.NodePathUnlinked -= HandleEntryUnwatched;

    private void OnLabelChangedSubscribed() => Events.NamedNodeAdded += HandleLabelChanged;

    private void OnLabelChangedUnsubscribed() => Events.NamedNodeAdded -= HandleLabelChanged;

    private void OnLabelRemovedSubscribed() => Events.NamedNodeRemoved += HandleLabelRemoved;

    private void OnLabelRemovedUnsubscribed() => Events.NamedNodeRemoved -= HandleLabelRemoved;

    private void OnEntryReplacedSubscribed() => Events.NodeLinked += HandleEntryReplaced;

    private void OnEntryReplacedUnsubscribed() => Events.NodeLinked -= HandleEntryReplaced;

    private void OnEntryPairLinkedSubscribed() => Events.NodeTargetsChanged += HandleEntryPairLinked;

    private void OnEntryPairLinkedUnsubscribed() => Events.NodeTargetsChanged -= HandleEntryPairLinked;

    private void OnEntryTripleMergedSubscribed() => Events.LinkChanged += HandleEntryTripleMerged;

    private void OnEntryTripleMergedUnsubscribed() => Events.LinkChanged -= HandleEntryTripleMerged;

    private void OnEntryPairSwappedSubscribed() => Events.LinkAdded += HandleEntryPairSwapped;

    private void OnEntryPairSwappedUnsubscribed() => Events.LinkAdded -= HandleEntryPairSwapped;

    private void OnEntryPairUnlinkedSubscribed() => Events.LinkUpdated += HandleEntryPairUnlinked;

    private void OnEntryPairUnlinkedUnsubscribed() => Events.LinkUpdated -= HandleEntryPairUnlinked;

    private void OnEntryTripleUnlinkedSubscribed() => Events.LinkRemoved += HandleEntryTripleUnlinked;

    private void OnEntryTripleUnlinkedUnsubscribed() => Events.LinkRemoved -= HandleEntryTripleUnlinked;

    private void OnEntryPairReorderedSubscribed() => Events.LinkSet += HandleEntryPairReordered;

    private void OnEntryPairReorderedUnsubscribed() => Events.LinkSet -= HandleEntryPairReordered;

    private void OnEntryArchivedSubscribed() => Events.NodeStateChanged += HandleEntryArchived;

    private void OnEntryArchivedUnsubscribed() => Events.NodeStateChanged -= HandleEntryArchived;

    private void OnEntryStoredSubscribed() => Events.NodeUpdated += HandleEntryStored;

    private void OnEntryStoredUnsubscribed() => Events.NodeUpdated -= HandleEntryStored;

    private void OnEntryDiscardedSubscribed() => Events.NodeRefreshed += HandleEntryDiscarded;

    private void OnEntryDiscardedUnsubscribed() => Events.NodeRefreshed -= HandleEntryDiscarded;

    /// <summary>
    /// ContentPreviewSet and ContentPreviewed both attach to EntryChanged with different handlers,
    /// so each one receives every EntryChanged notification independently.
    /// </summary>
    private void OnContentPreviewSetSubscribed() => Events.EntryChanged += HandleContentPreviewSet;

    private void OnContentPreviewSetUnsubscribed() => Events.EntryChanged -= HandleContentPreviewSet;

    private void OnContentSurrogateSetSubscribed() => Events.EntryUpdated += HandleContentSurrogateSet;

    private void OnContentSurrogateSetUnsubscribed() => Events.EntryUpdated -= HandleContentSurrogateSet;

    private void OnContentCompletedSubscribed() => Events.NodeStored += HandleContentCompleted;

    private void OnContentCompletedUnsubscribed() => Events.NodeStored -= HandleContentCompleted;

    private void OnContentPreviewedSubscribed() => Events.EntryChanged += HandleContentPreviewed;

    private void OnContentPreviewedUnsubscribed() => Events.EntryChanged -= HandleContentPreviewed;

    private void OnContentSurrogatedSubscribed() => Events.EntryUpdated += HandleContentSurrogated;

    private void OnContentSurrogatedUnsubscribed() => Events.EntryUpdated -= HandleContentSurrogated;

    /// <summary>
    /// ContentFinalized attaches the same handler, HandleContentCompleted, that ContentCompleted
    /// uses. Subscribing to both attaches that handler to NodeStored twice.
    /// </summary>
    private void OnContentFinalizedSubscribed() => Events.NodeStored += HandleContentCompleted;

    private void OnContentFinalizedUnsubscribed() => Events.NodeStored -= HandleContentCompleted;

    private void OnEntryAuditedSubscribed() => Events.PropertyStored += HandleEntryAudited;

    private void OnEntryAuditedUnsubscribed() => Events.PropertyStored -= HandleEntryAudited;

    private void OnEntryMarkedSubscribed() => Events.PropertyUpdated += HandleEntryMarked;

    private void OnEntryMarkedUnsubscribed() => Events.PropertyUpdated -= HandleEntryMarked;

    private void OnEntryEvictedSubscribed() => Events.NodeLoaded += HandleEntryEvicted;

    private void OnEntryEvictedUnsubscribed() => Events.NodeLoaded -= HandleEntryEvicted;

    private void OnEntryPinnedSubscribed() => Events.ExtentChanged += HandleEntryPinned;

    private void OnEntryPinnedUnsubscribed() => Events.ExtentChanged -= HandleEntryPinned;

    private void OnEntryUnpinnedSubscribed() => Events.ExtentUpdated += HandleEntryUnpinned;

    private void OnEntryUnpinnedUnsubscribed() => Events.ExtentUpdated -= HandleEntryUnpinned;

    private void OnEntryRevokedSubscribed() => Events.NodeSynced += HandleEntryRevoked;

    private void OnEntryRevokedUnsubscribed() => Events.NodeSynced -= HandleEntryRevoked;

    private void OnEntryExpiredSubscribed() => Events.NodeImported += HandleEntryExpired;

    private void OnEntryExpiredUnsubscribed() => Events.NodeImported -= HandleEntryExpired;

    private void OnKeyTimestampedSubscribed() => Events.SizeChanged += HandleKeyTimestamped;

    private void OnKeyTimestampedUnsubscribed() => Events.SizeChanged -= HandleKeyTimestamped;

    private void OnKeyTimestampClearedSubscribed() => Events.SizeUpdated += HandleKeyTimestampCleared;

    private void OnKeyTimestampClearedUnsubscribed() => Events.SizeUpdated -= HandleKeyTimestampCleared;

    private void OnEntrySealedSubscribed() => Events.NodeExported += HandleEntrySealed;

    private void OnEntrySealedUnsubscribed() => Events.NodeExported -= HandleEntrySealed;

    private void OnEntryTaggedSubscribed() => Events.TimeChanged += HandleEntryTagged;

    private void OnEntryTaggedUnsubscribed() => Events.TimeChanged -= HandleEntryTagged;

    private void OnEntryUntaggedSubscribed() => Events.TimeUpdated += HandleEntryUntagged;

    private void OnEntryUntaggedUnsubscribed() => Events.TimeUpdated -= HandleEntryUntagged;

    private void OnEntryFrozenSubscribed() => Events.NodeReset += HandleEntryFrozen;

    private void OnEntryFrozenUnsubscribed() => Events.NodeReset -= HandleEntryFrozen;

    private void OnEntryAnnotatedSubscribed() => Events.AttributeChanged += HandleEntryAnnotated;

    private void OnEntryAnnotatedUnsubscribed() => Events.AttributeChanged -= HandleEntryAnnotated;

    private void OnEntryUnannotatedSubscribed() => Events.AttributeUpdated += HandleEntryUnannotated;

    private void OnEntryUnannotatedUnsubscribed() => Events.AttributeUpdated -= HandleEntryUnannotated;

    private void OnEntryPurgedSubscribed() => Events.NodeRenewed += HandleEntryPurged;

    private void OnEntryPurgedUnsubscribed() => Events.NodeRenewed -= HandleEntryPurged;

    private void OnEntryClonedSubscribed() => Events.ChildrenChanged += HandleEntryCloned;

    private void OnEntryClonedUnsubscribed() => Events.ChildrenChanged -= HandleEntryCloned;

    private void OnEntryDuplicatedSubscribed() => Events.ChildrenUpdated += HandleEntryDuplicated;

    private void OnEntryDuplicatedUnsubscribed() => Events.ChildrenUpdated -= HandleEntryDuplicated;

    private void OnEntryRelabeledSubscribed() => Events.OwnerChanged += HandleEntryRelabeled;

    private void OnEntryRelabeledUnsubscribed() => Events.OwnerChanged -= HandleEntryRelabeled;

    private void OnEntryRestoredSubscribed() => Events.OwnerDetailsChanged += HandleEntryRestored;

    private void OnEntryRestoredUnsubscribed() => Events.OwnerDetailsChanged -= HandleEntryRestored;

    private void OnEntryRevertedSubscribed() => Events.OwnerDetailsUpdated += HandleEntryReverted;

    private void OnEntryRevertedUnsubscribed() => Events.OwnerDetailsUpdated -= HandleEntryReverted;
}
