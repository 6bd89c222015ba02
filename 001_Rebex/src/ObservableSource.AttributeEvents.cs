/*
 * Lets callers attach and detach handlers for nine node-related events without taking a lock. Each
 * event gets explicit add and remove accessors that update a private delegate field with a
 * compare-and-swap retry loop, so concurrent subscribers cannot overwrite each other's changes.
 * The nine accessor pairs repeat one pattern and differ only in delegate type and backing field.
 * Event arguments come in two shapes: ChangeArgs and ActivatableHolder, each wrapping a node or a
 * tuple of a node with attributes, a string, or a string and an object.
 */
using System;
using System.Threading;

internal abstract partial class ObservableSource : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource>
{
    /// <summary>
    /// Handlers subscribed to StateChanged are stored in the nodeDeleted field, so whatever invokes
    /// nodeDeleted reaches them.
    /// </summary>
    public event EventHandler<ChangeArgs<VfsNode>> StateChanged
    {
        add
        {
            // Takes a snapshot of the field; another thread may replace it before the write below,
            // which is why the write sits in a loop.
            var current = nodeDeleted;
            EventHandler<ChangeArgs<VfsNode>> previous;
            do
            {
                previous = current;
                // Delegates are immutable, so Combine builds a new invocation list and leaves
                // previous intact; if previous is null the result is value itself, and if value is
                // null the result is previous.
                var combined = (EventHandler<ChangeArgs<VfsNode>>)Delegate.Combine(previous, value);
                // Writes combined only if the field still references previous and returns whatever
                // the field held. Example: threads A and B both read null, B's swap stores B, then
                // A's swap returns B, which is not null, so A retries with current = B and stores
                // the list [B, A].
                current = Interlocked.CompareExchange(ref nodeDeleted, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }
        remove
        {
            // Removal needs the same retry loop as add; without it, a concurrent add could be lost
            // when this thread writes back its reduced list.
            var current = nodeDeleted;
            EventHandler<ChangeArgs<VfsNode>> previous;
            do
            {
                previous = current;
                // Remove drops the last occurrence of value from the list. If value was never
                // added, it returns previous unchanged, so the swap succeeds at once and nothing
                // changes. Removing the only handler returns null, which empties the field.
                var reduced = (EventHandler<ChangeArgs<VfsNode>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref nodeDeleted, reduced, previous);
            } while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Completed is backed by completedHandler, and its argument wraps a node paired with its
    /// NodeAttributes in an ActivatableHolder.
    /// </summary>
    public event EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>> Completed
    {
        add
        {
            var current = completedHandler;
            EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>>)Delegate.Combine(previous, value);
                // The loop ends only when the swap observed the same reference it combined from,
                // so no concurrent subscription is dropped.
                current = Interlocked.CompareExchange(ref completedHandler, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }
        remove
        {
            var current = completedHandler;
            EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>> previous;
            do
            {
                previous = current;
                // A handler added twice must be removed twice, because each Remove call takes out
                // only one occurrence.
                var reduced = (EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref completedHandler, reduced, previous);
            } while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Progressed stores its handlers in nodePropertyChanged and carries the node with its
    /// NodeAttributes in ChangeArgs.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> Progressed
    {
        add
        {
            var current = nodePropertyChanged;
            EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>>)Delegate.Combine(previous, value);
                // ReferenceEquals compares identity, not delegate equality, so the loop detects
                // any replacement, even one holding an equal list.
                current = Interlocked.CompareExchange(ref nodePropertyChanged, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }
        remove
        {
            var current = nodePropertyChanged;
            EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref nodePropertyChanged, reduced, previous);
            } while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Started is backed by nodeFlushed and shares its ChangeArgs&lt;VfsNode&gt; argument type with
    /// StateChanged, but the two use separate fields.
    /// </summary>
    public event EventHandler<ChangeArgs<VfsNode>> Started
    {
        add
        {
            var current = nodeFlushed;
            EventHandler<ChangeArgs<VfsNode>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ChangeArgs<VfsNode>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref nodeFlushed, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }
        remove
        {
            var current = nodeFlushed;
            EventHandler<ChangeArgs<VfsNode>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ChangeArgs<VfsNode>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref nodeFlushed, reduced, previous);
            } while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Failed stores its handlers in failedHandler; its argument pairs the node with a string
    /// inside an ActivatableHolder.
    /// </summary>
    public event EventHandler<ActivatableHolder<Tuple<VfsNode, string>>> Failed
    {
        add
        {
            var current = failedHandler;
            EventHandler<ActivatableHolder<Tuple<VfsNode, string>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ActivatableHolder<Tuple<VfsNode, string>>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref failedHandler, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }
        remove
        {
            var current = failedHandler;
            EventHandler<ActivatableHolder<Tuple<VfsNode, string>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ActivatableHolder<Tuple<VfsNode, string>>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref failedHandler, reduced, previous);
            } while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// ValueSet stores its handlers in nodeValueChanged, while ValueUpdated below stores its
    /// handlers in nodeValueSet. Both have the same delegate type, so only the field decides which
    /// subscribers get a call.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> ValueSet
    {
        add
        {
            var current = nodeValueChanged;
            EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref nodeValueChanged, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }
        remove
        {
            var current = nodeValueChanged;
            EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref nodeValueChanged, reduced, previous);
            } while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// ValueUpdated is backed by nodeValueSet, with the node, a string and an object passed in
    /// ChangeArgs.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> ValueUpdated
    {
        add
        {
            var current = nodeValueSet;
            EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref nodeValueSet, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }
        remove
        {
            var current = nodeValueSet;
            EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref nodeValueSet, reduced, previous);
            } while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Rejected uses nodeValueChanging and the same node, string and object tuple, but wrapped in
    /// an ActivatableHolder rather than ChangeArgs.
    /// </summary>
    public event EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>> Rejected
    {
        add
        {
            var current = nodeValueChanging;
            EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref nodeValueChanging, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }
        remove
        {
            var current = nodeValueChanging;
            EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref nodeValueChanging, reduced, previous);
            } while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Cancelled is backed by cancelledHandler and takes the same ChangeArgs tuple type as ValueSet
    /// and ValueUpdated.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> Cancelled
    {
        add
        {
            var current = cancelledHandler;
            EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref cancelledHandler, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }
        remove
        {
            var current = cancelledHandler;
            EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> previous;
            do
            {
                previous = current;
                var reduced = (EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>)Delegate.Remove(previous, value);
                // This is the same compare-and-swap step as in every accessor above. A failed swap
                // hands back the newer list, which becomes the base for the next Remove attempt.
                current = Interlocked.CompareExchange(ref cancelledHandler, reduced, previous);
            } while (!ReferenceEquals(current, previous));
        }
    }
}
