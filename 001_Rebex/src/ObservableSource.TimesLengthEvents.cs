/*
 * Exposes node-change notifications as events whose add and remove accessors hand each delegate to
 * two generic helpers instead of storing it directly. The helpers update the backing field in a
 * compare-and-swap retry loop, so concurrent subscribers never overwrite each other's handlers and
 * no lock is taken. Some events use fields with different names, such as ProgressChanged with
 * nodeSizeChanged.
 */
using System;
using System.Threading;

internal abstract partial class ObservableSource :
    INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource>
{
    #region Node events

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string>>> MessageReceived
    {
        // Passing the field by ref lets one helper serve each event's own backing field.
        add => AddEventHandler(ref messageReceivedHandlers, value);
        remove => RemoveEventHandler(ref messageReceivedHandlers, value);
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, FileTimes>>> ItemAdded3
    {
        add => AddEventHandler(ref itemAddedHandlers, value);
        remove => RemoveEventHandler(ref itemAddedHandlers, value);
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> ItemUpdated
    {
        add => AddEventHandler(ref itemUpdatedHandlers, value);
        remove => RemoveEventHandler(ref itemUpdatedHandlers, value);
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemRemoved3
    {
        add => AddEventHandler(ref itemRemovedHandlers, value);
        remove => RemoveEventHandler(ref itemRemovedHandlers, value);
    }

    public event EventHandler<ActivatableHolder<VfsNode>> BatchCompleted
    {
        add => AddEventHandler(ref batchCompletedHandlers, value);
        remove => RemoveEventHandler(ref batchCompletedHandlers, value);
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> ProgressChanged
    {
        add => AddEventHandler(ref nodeSizeChanged, value);
        remove => RemoveEventHandler(ref nodeSizeChanged, value);
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> CountChanged
    {
        add => AddEventHandler(ref countChangedHandlers, value);
        remove => RemoveEventHandler(ref countChangedHandlers, value);
    }

    public event EventHandler<ActivatableHolder<VfsNode>> Faulted
    {
        add => AddEventHandler(ref faultedHandlers, value);
        remove => RemoveEventHandler(ref faultedHandlers, value);
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> StateChanged2
    {
        add => AddEventHandler(ref nodeStatusChanged, value);
        remove => RemoveEventHandler(ref nodeStatusChanged, value);
    }

    #endregion

    #region Handler helpers

    // Lock-free subscription to a handler field
    private static void AddEventHandler<T>(ref T field, T value) where T : Delegate
    {
        // Snapshot of the field, which each pass rebuilds from.
        T current = field;
        T previous;
        do
        {
            previous = current;
            // Combining with a null previous yields value itself, so the first subscriber needs no
            // special case.
            T combined = (T)Delegate.Combine(previous, value);
            // Stores combined only if the field still holds previous, and returns what it found.
            // For example, if threads add A and B to a null field at once, one stores A, the other
            // gets A back, retries and stores A+B.
            current = Interlocked.CompareExchange(ref field, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    // Lock-free unsubscription from a handler field
    private static void RemoveEventHandler<T>(ref T field, T value) where T : Delegate
    {
        T current = field;
        T previous;
        do
        {
            previous = current;
            // Removing the only handler yields null. Removing an absent handler returns previous
            // unchanged, so the exchange still succeeds and the loop ends.
            T remaining = (T)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref field, remaining, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    #endregion
}
