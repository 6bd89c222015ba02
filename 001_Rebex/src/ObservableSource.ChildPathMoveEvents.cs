/*
 * Implements subscribe and unsubscribe for nine events without taking a lock. Each accessor copies
 * its delegate field, builds a new combined or reduced delegate from that copy, and publishes it
 * with Interlocked.CompareExchange, retrying whenever another thread changed the field in between.
 * Delegates are immutable, so any code that copies one of these fields gets a complete invocation
 * list, never a half-updated one. Each event has its own backing field, shared by its add and
 * remove accessors and by any other code in the class that reads it. Add and remove may run
 * concurrently from any thread, in any order.
 */
using System;
using System.Threading;

internal abstract partial class ObservableSource : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource>
{
    /// <summary>
    /// ItemAdded stores its subscribers in itemAddedHandler; subscribing the same handler twice
    /// adds it twice, because Delegate.Combine appends without checking for duplicates.
    /// </summary>
    public event EventHandler<ChangeArgs<VfsNode>> ItemAdded
    {
        add
        {
            // original holds the snapshot the new delegate is built from; it is declared outside
            // the loop so each retry can overwrite it.
            EventHandler<ChangeArgs<VfsNode>> original;
            // Read the field once up front; later passes reuse what CompareExchange returned
            // instead of reading the field again.
            EventHandler<ChangeArgs<VfsNode>> current = this.itemAddedHandler;
            // Retry loop: it ends only once the exchange found the field still holding the
            // snapshot, so a subscription from a racing thread is never overwritten and lost.
            while (true)
            {
                original = current;
                // Combine returns a new delegate and leaves original untouched; with a null
                // original the result is just value, and a null value yields original.
                EventHandler<ChangeArgs<VfsNode>> updated = (EventHandler<ChangeArgs<VfsNode>>)Delegate.Combine(original, value);
                // CompareExchange writes updated only if the field still holds original, and
                // returns what the field held. Example: the field holds A, and two threads add B
                // and C at once. The first installs A+B; the second's exchange fails and returns
                // A+B, so it rebuilds A+B+C on the next pass.
                current = Interlocked.CompareExchange<EventHandler<ChangeArgs<VfsNode>>>(ref this.itemAddedHandler, updated, original);
                // A match means the write happened; otherwise current already holds the newer list
                // for the retry.
                if (current == original)
                {
                    break;
                }
            }
        }
        // Unsubscribing follows the same snapshot, rebuild and exchange pattern as add, but
        // shrinks the list instead of extending it.
        remove
        {
            EventHandler<ChangeArgs<VfsNode>> original;
            EventHandler<ChangeArgs<VfsNode>> current = this.itemAddedHandler;
            while (true)
            {
                original = current;
                // Remove drops the last occurrence of value's invocation list. If value was never
                // subscribed, original comes back unchanged and is simply written back. Removing
                // the only handler yields null, so the field returns to its empty state.
                EventHandler<ChangeArgs<VfsNode>> updated = (EventHandler<ChangeArgs<VfsNode>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<EventHandler<ChangeArgs<VfsNode>>>(ref this.itemAddedHandler, updated, original);
                // On a mismatch, current holds the competing thread's result, and the handler is
                // removed from that newer list instead.
                if (current == original)
                {
                    break;
                }
            }
        }
    }
    /// <summary>
    /// EntryChanged is backed by entryChangedHandler and carries a string and node pair wrapped in
    /// ActivatableHolder rather than ChangeArgs.
    /// </summary>
    public event EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> EntryChanged
    {
        add
        {
            EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> original;
            // Snapshot of entryChangedHandler; the loop below writes the field only through
            // CompareExchange, never with a plain assignment.
            EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> current = this.entryChangedHandler;
            while (true)
            {
                original = current;
                EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> updated = (EventHandler<ActivatableHolder<Tuple<string, VfsNode>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<EventHandler<ActivatableHolder<Tuple<string, VfsNode>>>>(ref this.entryChangedHandler, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
        // Removal is the mirror of the add accessor above: same field, same retry rule.
        remove
        {
            EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> original;
            EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> current = this.entryChangedHandler;
            while (true)
            {
                original = current;
                // Removing an absent handler, or a null one, leaves the list as it was.
                EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> updated = (EventHandler<ActivatableHolder<Tuple<string, VfsNode>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<EventHandler<ActivatableHolder<Tuple<string, VfsNode>>>>(ref this.entryChangedHandler, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
    }
    /// <summary>
    /// EntryRenamed keeps its subscribers in entryRenamedHandler; its payload is a string and node
    /// pair inside ChangeArgs.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<string, VfsNode>>> EntryRenamed
    {
        add
        {
            EventHandler<ChangeArgs<Tuple<string, VfsNode>>> original;
            EventHandler<ChangeArgs<Tuple<string, VfsNode>>> current = this.entryRenamedHandler;
            while (true)
            {
                original = current;
                // The combined list keeps subscription order, so handlers run in the order they
                // were added.
                EventHandler<ChangeArgs<Tuple<string, VfsNode>>> updated = (EventHandler<ChangeArgs<Tuple<string, VfsNode>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<EventHandler<ChangeArgs<Tuple<string, VfsNode>>>>(ref this.entryRenamedHandler, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
        // Unsubscribe for EntryRenamed, bound to the same entryRenamedHandler field as add.
        remove
        {
            EventHandler<ChangeArgs<Tuple<string, VfsNode>>> original;
            EventHandler<ChangeArgs<Tuple<string, VfsNode>>> current = this.entryRenamedHandler;
            while (true)
            {
                original = current;
                // Only the most recently added copy of a handler subscribed more than once is
                // removed per call.
                EventHandler<ChangeArgs<Tuple<string, VfsNode>>> updated = (EventHandler<ChangeArgs<Tuple<string, VfsNode>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<EventHandler<ChangeArgs<Tuple<string, VfsNode>>>>(ref this.entryRenamedHandler, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
    }
    /// <summary>
    /// PairAdded is backed by the field nodeLinked, not by a field named after the event; code that
    /// raises PairAdded must read nodeLinked.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairAdded
    {
        add
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> original;
            // Starting snapshot of nodeLinked.
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> current = this.nodeLinked;
            while (true)
            {
                original = current;
                EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> updated = (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>>(ref this.nodeLinked, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
        // Unsubscribe retries against nodeLinked until the exchange sees an unchanged field.
        remove
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> original;
            EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> current = this.nodeLinked;
            while (true)
            {
                original = current;
                EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> updated = (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>>(ref this.nodeLinked, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
    }
    /// <summary>
    /// ItemRemoved uses itemRemovedHandler and wraps a single node in ActivatableHolder.
    /// </summary>
    public event EventHandler<ActivatableHolder<VfsNode>> ItemRemoved
    {
        add
        {
            EventHandler<ActivatableHolder<VfsNode>> original;
            EventHandler<ActivatableHolder<VfsNode>> current = this.itemRemovedHandler;
            while (true)
            {
                original = current;
                // Same append as the other accessors; only the field and payload type differ.
                EventHandler<ActivatableHolder<VfsNode>> updated = (EventHandler<ActivatableHolder<VfsNode>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<EventHandler<ActivatableHolder<VfsNode>>>(ref this.itemRemovedHandler, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
        // Concurrent removals of different handlers both take effect, because each failed exchange
        // rebuilds from the latest list.
        remove
        {
            EventHandler<ActivatableHolder<VfsNode>> original;
            EventHandler<ActivatableHolder<VfsNode>> current = this.itemRemovedHandler;
            while (true)
            {
                original = current;
                // A null result here means ItemRemoved has no subscribers left.
                EventHandler<ActivatableHolder<VfsNode>> updated = (EventHandler<ActivatableHolder<VfsNode>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<EventHandler<ActivatableHolder<VfsNode>>>(ref this.itemRemovedHandler, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
    }
    /// <summary>
    /// RecordUpdated stores its subscribers in the field nodeLocated; the payload pairs a node with
    /// a NodePath.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> RecordUpdated
    {
        add
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> original;
            // Snapshot of nodeLocated, refreshed by CompareExchange after a failed attempt.
            EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> current = this.nodeLocated;
            while (true)
            {
                original = current;
                EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> updated = (EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>>(ref this.nodeLocated, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
        // Remove for RecordUpdated goes through nodeLocated as well.
        remove
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> original;
            EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> current = this.nodeLocated;
            while (true)
            {
                original = current;
                EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> updated = (EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>>(ref this.nodeLocated, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
    }
    /// <summary>
    /// RecordDeleted has the same payload type as RecordUpdated but its own field, nodeRelocated,
    /// so the two subscriber lists never mix.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> RecordDeleted
    {
        add
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> original;
            // Snapshot of nodeRelocated.
            EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> current = this.nodeRelocated;
            while (true)
            {
                original = current;
                EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> updated = (EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>>(ref this.nodeRelocated, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
        // Unsubscribe from RecordDeleted; it touches only nodeRelocated.
        remove
        {
            EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> original;
            EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> current = this.nodeRelocated;
            while (true)
            {
                original = current;
                EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> updated = (EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>>(ref this.nodeRelocated, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
    }
    /// <summary>
    /// PairChanged is backed by nodeCopying and carries a node pair in ActivatableHolder.
    /// </summary>
    public event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> PairChanged
    {
        add
        {
            EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> original;
            // Snapshot of nodeCopying.
            EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> current = this.nodeCopying;
            while (true)
            {
                original = current;
                EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> updated = (EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>>>(ref this.nodeCopying, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
        // Mirror of the PairChanged add accessor; it writes nodeCopying only through
        // CompareExchange.
        remove
        {
            EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> original;
            EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> current = this.nodeCopying;
            while (true)
            {
                original = current;
                EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> updated = (EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>>>(ref this.nodeCopying, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
    }
    /// <summary>
    /// TripleChanged keeps its handlers in nodeCopied, with a NodePath and two nodes as payload.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> TripleChanged
    {
        add
        {
            EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> original;
            // Snapshot of nodeCopied that seeds the retry loop.
            EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> current = this.nodeCopied;
            while (true)
            {
                original = current;
                EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> updated = (EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>>>(ref this.nodeCopied, updated, original);
                if (current == original)
                {
                    break;
                }
            }
        }
        // Unsubscribe for TripleChanged; the loop can spin several times under contention but
        // stops once no other thread writes nodeCopied between read and exchange.
        remove
        {
            EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> original;
            EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> current = this.nodeCopied;
            while (true)
            {
                original = current;
                // Same removal rule as above: the last matching entry goes, and an empty list
                // becomes null.
                EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> updated = (EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>>>(ref this.nodeCopied, updated, original);
                if (current == original)
                {
                    // Loop exit: the reduced list has been published to nodeCopied.
                    break;
                }
            }
        }
    }
}
