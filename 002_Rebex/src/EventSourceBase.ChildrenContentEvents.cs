/*
 * Implements nine events with explicit add and remove accessors that update their delegate fields
 * without a lock. Each accessor reads the field, builds a new invocation list with
 * Delegate.Combine or Delegate.Remove, and publishes it with Interlocked.CompareExchange, retrying
 * whenever another thread replaced the field in between. Because the whole list is swapped in one
 * atomic write, handlers added or removed at the same time on different threads are all kept. Each
 * event touches only its own field, and subscribing and unsubscribing may happen in any order.
 */
using System;
using System.Collections.Generic;
using System.Threading;

internal abstract partial class EventSourceBase :
    IDocumentEvents,
    IDocument,
    IGenericAccessor,
    INodeFactory,
    IDisposable,
    INodeResolver,
    IDocumentVisitor,
    IScriptContext,
    IEquatable<EventSourceBase>
{
    /// <inheritdoc />
    public event EventHandler<CompletableItem<INode>> NodeReset
    {
        // Adds a NodeReset handler to the list held in itemAddedBacking. If the same handler is
        // added twice, it appears twice in the list and runs twice.
        add
        {
            // Takes a snapshot of the field. The rest of the loop works only on this local copy,
            // so other threads can change the field meanwhile.
            EventHandler<CompletableItem<INode>> current = itemAddedBacking;
            EventHandler<CompletableItem<INode>> original;
            do
            {
                original = current;
                // Delegates are immutable, so Combine builds a new list and leaves original as it
                // was. With a null original the result is value alone. With a null value the
                // result is original.
                var combined = (EventHandler<CompletableItem<INode>>)Delegate.Combine(original, value);
                // CompareExchange writes combined only if the field still holds original, and it
                // always returns what it found. Example: threads adding A and B both start from
                // null. A's exchange succeeds, and B's returns A, which differs from null, so B
                // loops and publishes A+B.
                current = Interlocked.CompareExchange(ref itemAddedBacking, combined, original);
            }
            while (current != original);
        }
        // Removes a NodeReset handler from itemAddedBacking, using the same retry loop as the add
        // accessor.
        remove
        {
            EventHandler<CompletableItem<INode>> current = itemAddedBacking;
            EventHandler<CompletableItem<INode>> original;
            do
            {
                original = current;
                // Remove drops only the last occurrence of value. If value is not in the list, the
                // result is original unchanged, so the exchange rewrites the same list. Removing
                // the only handler leaves null.
                var reduced = (EventHandler<CompletableItem<INode>>)Delegate.Remove(original, value);
                // On a lost race the loop repeats with the newer list that CompareExchange
                // returned, so a handler added meanwhile by another thread is not dropped.
                current = Interlocked.CompareExchange(ref itemAddedBacking, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> AttributeChanged
    {
        // Subscribes to AttributeChanged by appending to attributesChangedHandler, retrying until
        // no other thread has changed the field between the read and the exchange.
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> current = attributesChangedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> original;
            do
            {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>)Delegate.Combine(original, value);
                // The loop condition compares the returned value with the snapshot, and a mismatch
                // means the combined list was not stored.
                current = Interlocked.CompareExchange(ref attributesChangedHandler, combined, original);
            }
            while (current != original);
        }
        // Unsubscribes from AttributeChanged. A handler that was never added leaves
        // attributesChangedHandler as it was.
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> current = attributesChangedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref attributesChangedHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> AttributeUpdated
    {
        // Subscribes to AttributeUpdated. The list is kept in attributesUpdatedHandler, a field
        // separate from AttributeChanged, so each event's handlers run only for that event.
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> current = attributesUpdatedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> original;
            do
            {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref attributesUpdatedHandler, combined, original);
            }
            while (current != original);
        }
        // Unsubscribes from AttributeUpdated by removing the last matching entry from
        // attributesUpdatedHandler.
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> current = attributesUpdatedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref attributesUpdatedHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<CompletableItem<INode>> NodeRenewed
    {
        // Subscribes to NodeRenewed, whose handlers are stored in itemClearedHandler2. NodeRenewed
        // and NodeReset share a handler type but use different fields.
        add
        {
            EventHandler<CompletableItem<INode>> current = itemClearedHandler2;
            EventHandler<CompletableItem<INode>> original;
            do
            {
                original = current;
                var combined = (EventHandler<CompletableItem<INode>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref itemClearedHandler2, combined, original);
            }
            while (current != original);
        }
        // Unsubscribes from NodeRenewed. When the last handler is removed, itemClearedHandler2
        // becomes null.
        remove
        {
            EventHandler<CompletableItem<INode>> current = itemClearedHandler2;
            EventHandler<CompletableItem<INode>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<CompletableItem<INode>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref itemClearedHandler2, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> ChildrenChanged
    {
        // Subscribes to ChildrenChanged through childrenSortedHandler. Its arguments carry the
        // node, a SearchScope and a sequence of nodes in one tuple.
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> current = childrenSortedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> original;
            do
            {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>>)Delegate.Combine(original, value);
                // Under contention each retry rebuilds combined from the newest list, so the cost
                // grows with the number of competing writers but no update is lost.
                current = Interlocked.CompareExchange(ref childrenSortedHandler, combined, original);
            }
            while (current != original);
        }
        // Unsubscribes from ChildrenChanged by removing value from childrenSortedHandler.
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> current = childrenSortedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref childrenSortedHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> ChildrenUpdated
    {
        // Subscribes to ChildrenUpdated. It uses the same argument type as ChildrenChanged but
        // stores its handlers in childrenFilteredHandler.
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> current = childrenFilteredHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> original;
            do
            {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref childrenFilteredHandler, combined, original);
            }
            while (current != original);
        }
        // Unsubscribes from ChildrenUpdated. Removing a handler that is absent from
        // childrenFilteredHandler changes nothing.
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> current = childrenFilteredHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref childrenFilteredHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<CompletableItem<Tuple<INode, AccessOptions>>> OwnerChanged
    {
        // Subscribes to OwnerChanged, whose handlers get a CompletableItem wrapping the node and
        // its AccessOptions. The list is kept in itemRenamedHandler.
        add
        {
            EventHandler<CompletableItem<Tuple<INode, AccessOptions>>> current = itemRenamedHandler;
            EventHandler<CompletableItem<Tuple<INode, AccessOptions>>> original;
            do
            {
                original = current;
                var combined = (EventHandler<CompletableItem<Tuple<INode, AccessOptions>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref itemRenamedHandler, combined, original);
            }
            while (current != original);
        }
        // Unsubscribes from OwnerChanged by removing value from itemRenamedHandler.
        remove
        {
            EventHandler<CompletableItem<Tuple<INode, AccessOptions>>> current = itemRenamedHandler;
            EventHandler<CompletableItem<Tuple<INode, AccessOptions>>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<CompletableItem<Tuple<INode, AccessOptions>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref itemRenamedHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> OwnerDetailsChanged
    {
        // Subscribes to OwnerDetailsChanged, storing the handler in itemChangingHandler. Its
        // arguments add a NodeInfo to the node and AccessOptions.
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> current = itemChangingHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> original;
            do
            {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref itemChangingHandler, combined, original);
            }
            while (current != original);
        }
        // Unsubscribes from OwnerDetailsChanged. If a handler was added several times, each
        // removal takes out one copy, the most recently added.
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> current = itemChangingHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref itemChangingHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> OwnerDetailsUpdated
    {
        // Subscribes to OwnerDetailsUpdated, which shares its argument type with
        // OwnerDetailsChanged but keeps its handlers in itemChangedHandler.
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> current = itemChangedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> original;
            do
            {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref itemChangedHandler, combined, original);
            }
            while (current != original);
        }
        // Unsubscribes from OwnerDetailsUpdated. As in every accessor here, the loop ends only
        // after the exchange has found the snapshot it started from.
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> current = itemChangedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref itemChangedHandler, reduced, original);
            }
            while (current != original);
        }
    }
}
