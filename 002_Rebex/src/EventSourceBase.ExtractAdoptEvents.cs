/*
 * Keeps the subscriber lists for the document's path and node notifications and implements their
 * add and remove accessors without locks. Each accessor reads its delegate field, builds a new
 * combined or reduced delegate, and publishes it with Interlocked.CompareExchange. If another
 * thread replaced the field in between, the accessor retries. Delegates are immutable, so code
 * that raises an event from a copy of the field sees a complete invocation list. Each event is
 * tied to one private field, and the accessors decide the pairing, not the field names.
 */
using System;
using System.Threading;

internal abstract partial class EventSourceBase : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver, IDocumentVisitor, IScriptContext, IEquatable<EventSourceBase>
{
    private bool rootInitialized;
    /// <summary>
    /// Subscriber list behind PathChanged. It is null while nobody is subscribed, so code that
    /// raises the event has to handle null.
    /// </summary>
    private EventHandler<CompletableItem<INodePath>> nodeCreatedHandler;
    /// <summary>
    /// Subscriber list behind PathNodeAdded. The accessors below replace it with compare-and-swap.
    /// </summary>
    private EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> nodeAdoptedHandler;
    /// <summary>
    /// Subscriber list behind PathNodeRemoved. It has the same argument type as nodeAdoptedHandler,
    /// so swapping the two in an accessor would still compile.
    /// </summary>
    private EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> nodeDetachedHandler;
    /// <summary>
    /// Subscriber list behind NodeChanged.
    /// </summary>
    private EventHandler<CompletableItem<INode>> nodeRenamedHandler;
    /// <summary>
    /// Subscriber list behind NodeFlagChanged. It shares its argument type with nodeShownHandler.
    /// </summary>
    private EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> enabledHandler;
    /// <summary>
    /// Subscriber list behind NodeFlagUpdated.
    /// </summary>
    private EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> nodeShownHandler;
    /// <summary>
    /// Subscriber list behind NodeCreated, despite its name.
    /// </summary>
    private EventHandler<CompletableItem<INode>> nodeDeletedHandler;
    /// <summary>
    /// Subscriber list behind NodeDeleted.
    /// </summary>
    private EventHandler<ValueChangedEventArgs<INode>> failedHandler;
    /// <summary>
    /// Subscriber list behind NodeRenamed.
    /// </summary>
    private EventHandler<ValueChangedEventArgs<INode>> completedHandler;
    private EventHandler<ValueChangedEventArgs<Tuple<string, INode>>> childCreatedHandler;

    #region Public events

    /// <inheritdoc />
    public event EventHandler<CompletableItem<INodePath>> PathChanged
    {
        // Adds a subscriber with a compare-and-swap loop, so concurrent subscribers never
        // overwrite each other.
        add
        {
            // Read the field once before the loop. Later passes reuse the value that
            // CompareExchange returned instead of reading the field again.
            EventHandler<CompletableItem<INodePath>> current = nodeCreatedHandler;
            EventHandler<CompletableItem<INodePath>> original;
            do
            {
                original = current;
                // Combine returns a new delegate and leaves original unchanged. A null original
                // yields value itself, and a null value leaves original as it is. The cast is
                // needed because Combine returns Delegate.
                var combined = (EventHandler<CompletableItem<INodePath>>)Delegate.Combine(original, value);
                // Store combined only if the field still holds original. Example: the field holds
                // A and two threads add B and C. The first swap stores A+B. The second finds A+B
                // instead of A, loops, and stores A+B+C, so neither subscription is lost.
                current = Interlocked.CompareExchange(ref nodeCreatedHandler, combined, original);
            }
            while (current != original);
        }
        // Mirrors add but uses Delegate.Remove. Removing a handler that is not subscribed produces
        // an equal list, so the swap succeeds and nothing changes.
        remove
        {
            EventHandler<CompletableItem<INodePath>> current = nodeCreatedHandler;
            EventHandler<CompletableItem<INodePath>> original;
            // The loop ends once CompareExchange reports the field still held original, which
            // means the reduced list was written.
            do
            {
                original = current;
                // Remove drops only the last matching entry, so a handler added twice must be
                // removed twice. Removing the sole handler gives null, which returns the event to
                // its empty state.
                var reduced = (EventHandler<CompletableItem<INodePath>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref nodeCreatedHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> PathNodeAdded
    {
        // Same lock-free add and remove pattern as PathChanged, applied to nodeAdoptedHandler.
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> current = nodeAdoptedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> original;
            do
            {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref nodeAdoptedHandler, combined, original);
            }
            while (current != original);
        }
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> current = nodeAdoptedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref nodeAdoptedHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> PathNodeRemoved
    {
        // Same lock-free pattern, applied to nodeDetachedHandler.
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> current = nodeDetachedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> original;
            do
            {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref nodeDetachedHandler, combined, original);
            }
            while (current != original);
        }
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> current = nodeDetachedHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref nodeDetachedHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<CompletableItem<INode>> NodeChanged
    {
        // Same lock-free pattern, applied to nodeRenamedHandler.
        add
        {
            EventHandler<CompletableItem<INode>> current = nodeRenamedHandler;
            EventHandler<CompletableItem<INode>> original;
            do
            {
                original = current;
                var combined = (EventHandler<CompletableItem<INode>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref nodeRenamedHandler, combined, original);
            }
            while (current != original);
        }
        remove
        {
            EventHandler<CompletableItem<INode>> current = nodeRenamedHandler;
            EventHandler<CompletableItem<INode>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<CompletableItem<INode>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref nodeRenamedHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> NodeFlagChanged
    {
        // Same lock-free pattern, applied to enabledHandler.
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> current = enabledHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> original;
            do
            {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref enabledHandler, combined, original);
            }
            while (current != original);
        }
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> current = enabledHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref enabledHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> NodeFlagUpdated
    {
        // Same lock-free pattern, applied to nodeShownHandler. The only difference from
        // NodeFlagChanged is which field it uses.
        add
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> current = nodeShownHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> original;
            do
            {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref nodeShownHandler, combined, original);
            }
            while (current != original);
        }
        remove
        {
            EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> current = nodeShownHandler;
            EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref nodeShownHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<CompletableItem<INode>> NodeCreated
    {
        // Same lock-free pattern, applied to nodeDeletedHandler, so NodeCreated subscribers are
        // stored in that field.
        add
        {
            EventHandler<CompletableItem<INode>> current = nodeDeletedHandler;
            EventHandler<CompletableItem<INode>> original;
            do
            {
                original = current;
                var combined = (EventHandler<CompletableItem<INode>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref nodeDeletedHandler, combined, original);
            }
            while (current != original);
        }
        remove
        {
            EventHandler<CompletableItem<INode>> current = nodeDeletedHandler;
            EventHandler<CompletableItem<INode>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<CompletableItem<INode>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref nodeDeletedHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<ValueChangedEventArgs<INode>> NodeDeleted
    {
        // Same lock-free pattern, applied to failedHandler, so NodeDeleted subscribers are stored
        // in that field.
        add
        {
            EventHandler<ValueChangedEventArgs<INode>> current = failedHandler;
            EventHandler<ValueChangedEventArgs<INode>> original;
            do
            {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<INode>>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref failedHandler, combined, original);
            }
            while (current != original);
        }
        remove
        {
            EventHandler<ValueChangedEventArgs<INode>> current = failedHandler;
            EventHandler<ValueChangedEventArgs<INode>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<ValueChangedEventArgs<INode>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref failedHandler, reduced, original);
            }
            while (current != original);
        }
    }

    /// <inheritdoc />
    public event EventHandler<ValueChangedEventArgs<INode>> NodeRenamed
    {
        // Same lock-free pattern, applied to completedHandler, so NodeRenamed subscribers are
        // stored in that field.
        add
        {
            EventHandler<ValueChangedEventArgs<INode>> current = completedHandler;
            EventHandler<ValueChangedEventArgs<INode>> original;
            do
            {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<INode>>)Delegate.Combine(original, value);
                // As in every accessor here, a failed swap returns the newer list, and the next
                // pass combines with it rather than with the stale snapshot.
                current = Interlocked.CompareExchange(ref completedHandler, combined, original);
            }
            while (current != original);
        }
        remove
        {
            EventHandler<ValueChangedEventArgs<INode>> current = completedHandler;
            EventHandler<ValueChangedEventArgs<INode>> original;
            do
            {
                original = current;
                var reduced = (EventHandler<ValueChangedEventArgs<INode>>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref completedHandler, reduced, original);
            }
            while (current != original);
        }
    }

    #endregion
}
