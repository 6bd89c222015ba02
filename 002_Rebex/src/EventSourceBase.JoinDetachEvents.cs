/*
 * Custom add and remove accessors for nine events, each keeping its subscribers in its own
 * delegate field and updating that field without a lock. Every accessor reads the field and builds
 * a new combined or reduced delegate from that snapshot. It then publishes the result with
 * Interlocked.CompareExchange, which succeeds only if the field still holds the snapshot;
 * otherwise the accessor retries with the value another thread wrote. Because delegates are
 * immutable, a thread that copies one of these fields gets a complete list, never a half-updated
 * one. The nine accessor pairs differ only in delegate type and backing field, so a change to the
 * pattern usually belongs in all of them.
 */
using System;
using System.Threading;

internal abstract partial class EventSourceBase : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver, IDocumentVisitor, IScriptContext, IEquatable<EventSourceBase>
{
    /// <summary>
    /// LinkUpdated subscriptions are kept in nodesSyncedHandler, and both accessors below touch
    /// only that field, so code raising LinkUpdated has to invoke nodesSyncedHandler to reach these
    /// handlers.
    /// </summary>
    public event EventHandler<CompletableItem<Tuple<INode, INode>>> LinkUpdated
    {
        add
        {
            // A single read of the field gives the first snapshot; later attempts take their
            // snapshot from the CompareExchange result instead of reading the field again.
            EventHandler<CompletableItem<Tuple<INode, INode>>> current = nodesSyncedHandler;
            EventHandler<CompletableItem<Tuple<INode, INode>>> previous;
            do
            {
                previous = current;
                // Delegate.Combine returns a new delegate and leaves previous unchanged, so a
                // failed attempt discards nothing shared. With previous null the result is just
                // value, and with value null it is previous, so subscribing null leaves the list
                // as it was. Adding the same handler twice puts it in the list twice.
                var combined = (EventHandler<CompletableItem<Tuple<INode, INode>>>)Delegate.Combine(previous, value);
                // CompareExchange writes combined only if the field still equals previous, and
                // returns what the field held either way. Example: threads A and B both read list
                // L; A swaps in L+a and gets L back, so it stops; B's exchange finds L+a, gets
                // that back, loops, and retries to produce L+a+b, so neither subscription is lost.
                current = Interlocked.CompareExchange(ref nodesSyncedHandler, combined, previous);
            }
            while (current != previous);
        }
        remove
        {
            // Removal runs the same read-build-swap loop as add, so concurrent adds and removes on
            // one event are ordered through retries rather than a lock.
            EventHandler<CompletableItem<Tuple<INode, INode>>> current = nodesSyncedHandler;
            EventHandler<CompletableItem<Tuple<INode, INode>>> previous;
            do
            {
                previous = current;
                // Delegate.Remove takes out the last occurrence of value's invocation list. If
                // value is not subscribed, the result equals previous and the swap stores an equal
                // list. Removing the only handler yields null, returning the field to its
                // unsubscribed state.
                var reduced = (EventHandler<CompletableItem<Tuple<INode, INode>>>)Delegate.Remove(previous, value);
                // A failed exchange means another thread changed the list in between; the loop
                // recomputes the removal against that newer list so the other thread's change is
                // kept.
                current = Interlocked.CompareExchange(ref nodesSyncedHandler, reduced, previous);
            }
            while (current != previous);
        }
    }

    /// <summary>
    /// LinkRemoved subscriptions live in nodeLockedHandler, updated with the same retry loop as
    /// LinkUpdated.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkRemoved
    {
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> current = nodeLockedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref nodeLockedHandler, combined, previous);
            }
            while (current != previous);
        }
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> current = nodeLockedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref nodeLockedHandler, reduced, previous);
            }
            while (current != previous);
        }
    }

    /// <summary>
    /// LinkSet subscribers are held in itemUpdatedHandler; its argument type matches LinkRemoved,
    /// but the two events keep separate lists.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkSet
    {
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> current = itemUpdatedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref itemUpdatedHandler, combined, previous);
            }
            while (current != previous);
        }
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> current = itemUpdatedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref itemUpdatedHandler, reduced, previous);
            }
            while (current != previous);
        }
    }

    /// <summary>
    /// NodeStateChanged is backed by itemAddedHandler, and its argument is a CompletableItem of a
    /// single node rather than a pair.
    /// </summary>
    public event EventHandler<CompletableItem<INode>> NodeStateChanged
    {
        add
        {
            EventHandler<CompletableItem<INode>> current = itemAddedHandler;
            EventHandler<CompletableItem<INode>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<CompletableItem<INode>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref itemAddedHandler, combined, previous);
            }
            while (current != previous);
        }
        remove
        {
            EventHandler<CompletableItem<INode>> current = itemAddedHandler;
            EventHandler<CompletableItem<INode>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<CompletableItem<INode>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref itemAddedHandler, reduced, previous);
            }
            while (current != previous);
        }
    }

    /// <summary>
    /// NodeUpdated is backed by itemRemovedHandler.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<INode>> NodeUpdated
    {
        add
        {
            EventHandler<ValueChangedEventArgs<INode>> current = itemRemovedHandler;
            EventHandler<ValueChangedEventArgs<INode>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ValueChangedEventArgs<INode>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref itemRemovedHandler, combined, previous);
            }
            while (current != previous);
        }
        remove
        {
            EventHandler<ValueChangedEventArgs<INode>> current = itemRemovedHandler;
            EventHandler<ValueChangedEventArgs<INode>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ValueChangedEventArgs<INode>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref itemRemovedHandler, reduced, previous);
            }
            while (current != previous);
        }
    }

    /// <summary>
    /// NodeRefreshed is backed by itemClearedHandler. It shares NodeUpdated's delegate type, so one
    /// handler method can subscribe to both, and removing it from one leaves the other untouched.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<INode>> NodeRefreshed
    {
        add
        {
            EventHandler<ValueChangedEventArgs<INode>> current = itemClearedHandler;
            EventHandler<ValueChangedEventArgs<INode>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ValueChangedEventArgs<INode>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref itemClearedHandler, combined, previous);
            }
            while (current != previous);
        }
        remove
        {
            EventHandler<ValueChangedEventArgs<INode>> current = itemClearedHandler;
            EventHandler<ValueChangedEventArgs<INode>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ValueChangedEventArgs<INode>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref itemClearedHandler, reduced, previous);
            }
            while (current != previous);
        }
    }

    /// <summary>
    /// EntryChanged is backed by keyAddedHandler, and its argument pairs a node with its NodeInfo.
    /// </summary>
    public event EventHandler<CompletableItem<Tuple<INode, NodeInfo>>> EntryChanged
    {
        add
        {
            EventHandler<CompletableItem<Tuple<INode, NodeInfo>>> current = keyAddedHandler;
            EventHandler<CompletableItem<Tuple<INode, NodeInfo>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<CompletableItem<Tuple<INode, NodeInfo>>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref keyAddedHandler, combined, previous);
            }
            while (current != previous);
        }
        remove
        {
            EventHandler<CompletableItem<Tuple<INode, NodeInfo>>> current = keyAddedHandler;
            EventHandler<CompletableItem<Tuple<INode, NodeInfo>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<CompletableItem<Tuple<INode, NodeInfo>>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref keyAddedHandler, reduced, previous);
            }
            while (current != previous);
        }
    }

    /// <summary>
    /// EntryUpdated is backed by keyRemovedHandler and uses the same node and NodeInfo pair.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>> EntryUpdated
    {
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>> current = keyRemovedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref keyRemovedHandler, combined, previous);
            }
            while (current != previous);
        }
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>> current = keyRemovedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref keyRemovedHandler, reduced, previous);
            }
            while (current != previous);
        }
    }

    /// <summary>
    /// NodeStored is backed by nodeWrittenHandler, the last of the nine fields updated this way.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<INode>> NodeStored
    {
        add
        {
            EventHandler<ValueChangedEventArgs<INode>> current = nodeWrittenHandler;
            EventHandler<ValueChangedEventArgs<INode>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ValueChangedEventArgs<INode>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref nodeWrittenHandler, combined, previous);
            }
            while (current != previous);
        }
        remove
        {
            EventHandler<ValueChangedEventArgs<INode>> current = nodeWrittenHandler;
            EventHandler<ValueChangedEventArgs<INode>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ValueChangedEventArgs<INode>>)Delegate.Remove(previous, value);
                // As in every remove accessor, the loop repeats while the exchange returns
                // something other than the snapshot, so it ends only after this thread's own
                // reduced list has been stored.
                current = Interlocked.CompareExchange(ref nodeWrittenHandler, reduced, previous);
            }
            while (current != previous);
        }
    }
}
