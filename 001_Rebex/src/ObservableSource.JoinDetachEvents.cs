/*
 * Keeps the subscriber lists for nine events in backing delegate fields that belong to the whole
 * partial class. Each add and remove accessor follows one lock-free pattern. It reads the field,
 * builds a new combined or reduced delegate, and publishes it with Interlocked.CompareExchange
 * only if the field still holds the value it read, retrying otherwise. Delegates are immutable, so
 * anyone holding an earlier copy of a field keeps its old list, and concurrent subscriptions never
 * drop each other's handlers.
 */
using System;
using System.Threading;

internal abstract partial class ObservableSource : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource>
{
    /// <summary>
    /// PairAdded2 keeps its subscribers in nodeReplaced, not in a field named after the event, so
    /// any code that raises or clears this event must go through nodeReplaced.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairAdded2
    {
        add
        {
            // The field is read only once here; after a failed exchange the loop works from the
            // value CompareExchange handed back instead of rereading the field.
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> current = nodeReplaced;
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> previous;
            do
            {
                previous = current;
                // Delegate.Combine returns a new multicast delegate and leaves previous untouched;
                // with a null previous it returns value itself, and a null value yields previous,
                // so subscribing null leaves the list as it was.
                var combined = (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)Delegate.Combine( previous, value );
                // The write happens only if the field still equals previous, and the call returns
                // what the field held either way. Example: threads T1 and T2 both read null and
                // add A and B; T1 stores A, T2 gets A back, which differs from its null, so T2
                // loops, combines A with B and stores A+B.
                current = Interlocked.CompareExchange( ref nodeReplaced, combined, previous );
            }
            while( current != previous );
        }
        // Unsubscribing retries under the same condition as add, so a stale reduced list never
        // overwrites a handler another thread just added.
        remove
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> current = nodeReplaced;
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> previous;
            do
            {
                previous = current;
                // Delegate.Remove drops the last occurrence of value's invocation list; if value
                // is absent the result is previous unchanged, and removing the only handler yields
                // null. Example: A+B+A minus A gives A+B.
                var reduced = (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)Delegate.Remove( previous, value );
                current = Interlocked.CompareExchange( ref nodeReplaced, reduced, previous );
            }
            while( current != previous );
        }
    }

    /// <summary>
    /// PairRemoved is backed by nodeSwapping and passes its node pair wrapped in ActivatableHolder
    /// rather than ChangeArgs.
    /// </summary>
    public event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> PairRemoved
    {
        add
        {
            EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> current = nodeSwapping;
            EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>>)Delegate.Combine( previous, value );
                // Under contention this may spin several rounds, but each failed round means some
                // other accessor on nodeSwapping succeeded, so progress is made overall.
                current = Interlocked.CompareExchange( ref nodeSwapping, combined, previous );
            }
            while( current != previous );
        }
        remove
        {
            EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> current = nodeSwapping;
            EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>>)Delegate.Remove( previous, value );
                // Removal from nodeSwapping can leave it null once the last subscriber is gone.
                current = Interlocked.CompareExchange( ref nodeSwapping, reduced, previous );
            }
            while( current != previous );
        }
    }

    /// <summary>
    /// PairReplaced is backed by nodeSwapped; its add and remove follow the same retry rule as the
    /// other events.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairReplaced
    {
        add
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> current = nodeSwapped;
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)Delegate.Combine( previous, value );
                // A handler subscribed twice appears twice in nodeSwapped's list, because Combine
                // does not filter out duplicates.
                current = Interlocked.CompareExchange( ref nodeSwapped, combined, previous );
            }
            while( current != previous );
        }
        remove
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> current = nodeSwapped;
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)Delegate.Remove( previous, value );
                current = Interlocked.CompareExchange( ref nodeSwapped, reduced, previous );
            }
            while( current != previous );
        }
    }

    /// <summary>
    /// PairCleared is backed by nodeMerged, again a field whose name differs from the event's.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairCleared
    {
        add
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> current = nodeMerged;
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)Delegate.Combine( previous, value );
                // The new list is stored in nodeMerged only when no other subscription changed it
                // since it was read.
                current = Interlocked.CompareExchange( ref nodeMerged, combined, previous );
            }
            while( current != previous );
        }
        remove
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> current = nodeMerged;
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)Delegate.Remove( previous, value );
                current = Interlocked.CompareExchange( ref nodeMerged, reduced, previous );
            }
            while( current != previous );
        }
    }

    /// <summary>
    /// ItemAdded2 stores its subscribers in itemAddedHandler2 and carries a single node in an
    /// ActivatableHolder.
    /// </summary>
    public event EventHandler<ActivatableHolder<VfsNode>> ItemAdded2
    {
        add
        {
            EventHandler<ActivatableHolder<VfsNode>> current = itemAddedHandler2;
            EventHandler<ActivatableHolder<VfsNode>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ActivatableHolder<VfsNode>>)Delegate.Combine( previous, value );
                current = Interlocked.CompareExchange( ref itemAddedHandler2, combined, previous );
            }
            while( current != previous );
        }
        remove
        {
            EventHandler<ActivatableHolder<VfsNode>> current = itemAddedHandler2;
            EventHandler<ActivatableHolder<VfsNode>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ActivatableHolder<VfsNode>>)Delegate.Remove( previous, value );
                // If the handler being removed was never added, the reduced delegate is the same
                // as previous and the field keeps its list.
                current = Interlocked.CompareExchange( ref itemAddedHandler2, reduced, previous );
            }
            while( current != previous );
        }
    }

    /// <summary>
    /// ItemRemoved2 is backed by itemRemovedHandler2 and reports a single node through ChangeArgs.
    /// </summary>
    public event EventHandler<ChangeArgs<VfsNode>> ItemRemoved2
    {
        add
        {
            EventHandler<ChangeArgs<VfsNode>> current = itemRemovedHandler2;
            EventHandler<ChangeArgs<VfsNode>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ChangeArgs<VfsNode>>)Delegate.Combine( previous, value );
                current = Interlocked.CompareExchange( ref itemRemovedHandler2, combined, previous );
            }
            while( current != previous );
        }
        remove
        {
            EventHandler<ChangeArgs<VfsNode>> current = itemRemovedHandler2;
            EventHandler<ChangeArgs<VfsNode>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ChangeArgs<VfsNode>>)Delegate.Remove( previous, value );
                current = Interlocked.CompareExchange( ref itemRemovedHandler2, reduced, previous );
            }
            while( current != previous );
        }
    }

    /// <summary>
    /// ItemChanged keeps its subscribers in itemChangedHandler, using the same add and remove loop.
    /// </summary>
    public event EventHandler<ChangeArgs<VfsNode>> ItemChanged
    {
        add
        {
            EventHandler<ChangeArgs<VfsNode>> current = itemChangedHandler;
            EventHandler<ChangeArgs<VfsNode>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ChangeArgs<VfsNode>>)Delegate.Combine( previous, value );
                // Failure here means another thread changed itemChangedHandler first; the loop
                // then combines with that newer list.
                current = Interlocked.CompareExchange( ref itemChangedHandler, combined, previous );
            }
            while( current != previous );
        }
        remove
        {
            EventHandler<ChangeArgs<VfsNode>> current = itemChangedHandler;
            EventHandler<ChangeArgs<VfsNode>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ChangeArgs<VfsNode>>)Delegate.Remove( previous, value );
                current = Interlocked.CompareExchange( ref itemChangedHandler, reduced, previous );
            }
            while( current != previous );
        }
    }

    /// <summary>
    /// EntryAdded2 is backed by entryAddedHandler; its argument pairs a node with a FileContent
    /// inside an ActivatableHolder.
    /// </summary>
    public event EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> EntryAdded2
    {
        add
        {
            EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> current = entryAddedHandler;
            EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>>)Delegate.Combine( previous, value );
                current = Interlocked.CompareExchange( ref entryAddedHandler, combined, previous );
            }
            while( current != previous );
        }
        remove
        {
            EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> current = entryAddedHandler;
            EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>>)Delegate.Remove( previous, value );
                current = Interlocked.CompareExchange( ref entryAddedHandler, reduced, previous );
            }
            while( current != previous );
        }
    }

    /// <summary>
    /// EntryRemoved2 is backed by entryRemovedHandler and reports the same node-and-content pair
    /// through ChangeArgs.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> EntryRemoved2
    {
        add
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> current = entryRemovedHandler;
            EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>>)Delegate.Combine( previous, value );
                current = Interlocked.CompareExchange( ref entryRemovedHandler, combined, previous );
            }
            while( current != previous );
        }
        remove
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> current = entryRemovedHandler;
            EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>>)Delegate.Remove( previous, value );
                // The loop ends once entryRemovedHandler held exactly the list that reduced was
                // built from.
                current = Interlocked.CompareExchange( ref entryRemovedHandler, reduced, previous );
            }
            while( current != previous );
        }
    }
}
