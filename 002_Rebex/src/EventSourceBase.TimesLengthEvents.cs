/*
 * Declares nine public events, each with its own private delegate field and hand-written add and
 * remove accessors. Every accessor runs the same loop. It snapshots the field, builds a new
 * invocation list with Delegate.Combine or Delegate.Remove, and publishes that list with
 * Interlocked.CompareExchange. It retries until no other thread has changed the field in between.
 * No lock is taken anywhere. Several events share a payload type but never a field, so each event
 * keeps its own subscriber list.
 */
using System;
using System.Threading;

internal abstract partial class EventSourceBase : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, System.IDisposable, INodeResolver, IDocumentVisitor, IScriptContext, System.IEquatable<EventSourceBase>
{
    private bool rootInitialized;
    private System.EventHandler<ValueChangedEventArgs<System.Tuple<string, INode>>> childCreatedHandler;
    /// <summary>
    /// Backing list for ExtentChanged. Null means no subscribers. The accessors below write it only
    /// through CompareExchange, so concurrent subscriptions are not lost.
    /// </summary>
    private System.EventHandler<CompletableItem<System.Tuple<INode, FileTimes>>> nodeOwnerHandler;
    /// <summary>
    /// Its handlers receive a CompletableItem holding the node and its FileTimes.
    /// </summary>
    public event System.EventHandler<CompletableItem<System.Tuple<INode, FileTimes>>> ExtentChanged {
        // Worked example: the field holds A, and two threads add B and C at once. Both take A as
        // their snapshot. Thread one swaps in A+B, gets A back, and leaves its loop. Thread two's
        // CompareExchange finds A+B, not A, so it writes nothing. It loops, combines A+B with C,
        // and publishes A+B+C.
        add {
            // Declared outside the loop because the while condition compares against it after each
            // attempt.
            System.EventHandler<CompletableItem<System.Tuple<INode, FileTimes>>> previous;
            // A plain read is enough here. A stale value only makes the first CompareExchange
            // fail, and the loop then continues from the fresh value it returns.
            System.EventHandler<CompletableItem<System.Tuple<INode, FileTimes>>> current = this.nodeOwnerHandler;
            // Lock-free subscribe: build a new list from a snapshot, then try to swap it in. If
            // another thread changed the field in between, retry from the value it left there so
            // neither change is lost.
            do
            {
                // If value is null, Combine returns previous itself. The swap then writes back the
                // same list, and the loop ends after one pass with nothing changed.
                previous = current;
                // Delegates are immutable, so Combine returns a new list and never touches one
                // that a raiser may be invoking. Combining with a null field gives value itself.
                // Adding the same handler twice adds it twice, and it runs twice.
                System.EventHandler<CompletableItem<System.Tuple<INode, FileTimes>>> updated =
                    (System.EventHandler<CompletableItem<System.Tuple<INode, FileTimes>>>)
                        global::System.Delegate.Combine(previous, value);
                // Publish the new list only if the field still holds the list it was built from.
                // CompareExchange always returns what the field held just before, so a match means
                // the swap happened.
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.nodeOwnerHandler,
                    updated,
                    previous);
            } while ((object) current != previous);
        } remove {
            // Delegate.Remove deletes the last occurrence of value's invocation list. For example,
            // removing A from A+B+A leaves A+B. Removing the only handler leaves null, which
            // restores the no-subscriber state.
            System.EventHandler<CompletableItem<System.Tuple<INode, FileTimes>>> previous;
            // For a handler that was never added, Remove returns previous unchanged. The first
            // CompareExchange then succeeds and the loop exits without altering the list.
            System.EventHandler<CompletableItem<System.Tuple<INode, FileTimes>>> current = this.nodeOwnerHandler;
            // Unsubscribe uses the same compare-and-swap retry as add, so a concurrent add or
            // remove on this event is never overwritten.
            do
            {
                previous = current;
                // The cast cannot fail, because Remove returns either null or a delegate of the
                // same type as its source.
                System.EventHandler<CompletableItem<System.Tuple<INode, FileTimes>>> updated =
                    (System.EventHandler<CompletableItem<System.Tuple<INode, FileTimes>>>)
                        global::System.Delegate.Remove(previous, value);
                // The object casts in the loop condition force a reference comparison. The
                // delegate == operator compares invocation lists by content. An equal but distinct
                // list written by another thread could then end the loop even though this swap
                // never happened, and the change would be lost.
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.nodeOwnerHandler,
                    updated,
                    previous);
            } while ((object) current != previous);
        }
    }
    /// <summary>
    /// Backing list for ExtentUpdated. It cannot share nodeOwnerHandler, because the two events'
    /// argument types differ even though both wrap a node with its FileTimes.
    /// </summary>
    private System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, FileTimes>>> nodeOwnerChangedHandler;
    /// <summary>
    /// Same lock-free pattern as ExtentChanged, but its handlers receive ValueChangedEventArgs over
    /// the node and its FileTimes.
    /// </summary>
    public event System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, FileTimes>>> ExtentUpdated {
        // A pass fails only when another thread writes this field between the read and the swap.
        // The loop retries once per such competing write and finishes in one pass when nothing
        // competes.
        add {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, FileTimes>>> previous;
            // Each event reads and swaps only its own field, so events never contend with one
            // another.
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, FileTimes>>> current = this.nodeOwnerChangedHandler;
            do
            {
                previous = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, FileTimes>>> updated =
                    (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, FileTimes>>>)
                        global::System.Delegate.Combine(previous, value);
                // As with the other events, only reference identity of the returned list decides
                // whether to retry.
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.nodeOwnerChangedHandler,
                    updated,
                    previous);
            } while ((object) current != previous);
        } remove {
            // Removing from a null field gives null. Unsubscribing when nobody is subscribed
            // writes null over null and exits at once.
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, FileTimes>>> previous;
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, FileTimes>>> current = this.nodeOwnerChangedHandler;
            do
            {
                previous = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, FileTimes>>> updated =
                    (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, FileTimes>>>)
                        global::System.Delegate.Remove(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.nodeOwnerChangedHandler,
                    updated,
                    previous);
            } while ((object) current != previous);
        }
    }
    /// <summary>
    /// Backing list for NodeSynced. Its accessors read and write no other field.
    /// </summary>
    private System.EventHandler<ValueChangedEventArgs<INode>> evictedHandlers;
    /// <summary>
    /// Lock-free subscription with a single node as the payload.
    /// </summary>
    public event System.EventHandler<ValueChangedEventArgs<INode>> NodeSynced {
        // If the same handler is subscribed twice and removed once, one copy stays subscribed.
        // Combine appends every time, and Remove takes off only the last match.
        add {
            System.EventHandler<ValueChangedEventArgs<INode>> previous;
            System.EventHandler<ValueChangedEventArgs<INode>> current = this.evictedHandlers;
            do
            {
                previous = current;
                System.EventHandler<ValueChangedEventArgs<INode>> updated =
                    (System.EventHandler<ValueChangedEventArgs<INode>>)
                        global::System.Delegate.Combine(previous, value);
                // The retry loop has no lock, so a handler may be added here while another thread
                // is raising the event. That raiser keeps invoking the list it already read.
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.evictedHandlers,
                    updated,
                    previous);
            } while ((object) current != previous);
        } remove {
            // Remove matches delegates by target and method. A new delegate built from the same
            // instance method on the same object therefore unsubscribes the one added earlier.
            System.EventHandler<ValueChangedEventArgs<INode>> previous;
            System.EventHandler<ValueChangedEventArgs<INode>> current = this.evictedHandlers;
            do
            {
                previous = current;
                System.EventHandler<ValueChangedEventArgs<INode>> updated =
                    (System.EventHandler<ValueChangedEventArgs<INode>>)
                        global::System.Delegate.Remove(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.evictedHandlers,
                    updated,
                    previous);
            } while ((object) current != previous);
        }
    }
    /// <summary>
    /// Backing list for NodeImported. It is kept apart from clearedHandlers even though
    /// NodeExported uses the same delegate type.
    /// </summary>
    private System.EventHandler<CompletableItem<INode>> nodeRefreshedHandler;
    /// <summary>
    /// CompletableItem payload, like ExtentChanged but holding the node alone.
    /// </summary>
    public event System.EventHandler<CompletableItem<INode>> NodeImported {
        // Combine throws only when its operands are of different delegate types. Here both are
        // EventHandler<CompletableItem<INode>>, so the cast after it succeeds, and two nulls
        // combine to null.
        add {
            System.EventHandler<CompletableItem<INode>> previous;
            System.EventHandler<CompletableItem<INode>> current = this.nodeRefreshedHandler;
            do
            {
                previous = current;
                System.EventHandler<CompletableItem<INode>> updated =
                    (System.EventHandler<CompletableItem<INode>>)
                        global::System.Delegate.Combine(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.nodeRefreshedHandler,
                    updated,
                    previous);
            } while ((object) current != previous);
        } remove {
            // Suppose a remove and an add with different handlers run at the same time. The loser
            // retries against the list the winner published, so the final list contains the added
            // handler and lacks the removed one.
            System.EventHandler<CompletableItem<INode>> previous;
            System.EventHandler<CompletableItem<INode>> current = this.nodeRefreshedHandler;
            do
            {
                previous = current;
                System.EventHandler<CompletableItem<INode>> updated =
                    (System.EventHandler<CompletableItem<INode>>)
                        global::System.Delegate.Remove(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.nodeRefreshedHandler,
                    updated,
                    previous);
            } while ((object) current != previous);
        }
    }
    /// <summary>
    /// Backing list for SizeChanged, whose payload pairs a node with a long.
    /// </summary>
    private System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> expiringHandlers;
    /// <summary>
    /// Payload pairs the node with a long value.
    /// </summary>
    public event System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> SizeChanged {
        add {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> previous;
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> current = this.expiringHandlers;
            do
            {
                previous = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> updated =
                    (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>>)
                        global::System.Delegate.Combine(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.expiringHandlers,
                    updated,
                    previous);
            } while ((object) current != previous);
        } remove {
            // Removal keeps order. Removing B from A+B+C yields A+C, so the remaining handlers
            // still run in subscription order.
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> previous;
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> current = this.expiringHandlers;
            do
            {
                previous = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> updated =
                    (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>>)
                        global::System.Delegate.Remove(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.expiringHandlers,
                    updated,
                    previous);
            } while ((object) current != previous);
        }
    }
    /// <summary>
    /// Backing list for SizeUpdated. It has the same delegate type as expiringHandlers, so each
    /// accessor must name its own field. If one named the other field, the compiler would not
    /// object and subscribers would land on the other event.
    /// </summary>
    private System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> refreshedHandlers;
    /// <summary>
    /// Same payload type as SizeChanged but a separate handler list. Subscribing to one never
    /// subscribes to the other.
    /// </summary>
    public event System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> SizeUpdated {
        add {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> previous;
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> current = this.refreshedHandlers;
            do
            {
                previous = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> updated =
                    (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>>)
                        global::System.Delegate.Combine(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.refreshedHandlers,
                    updated,
                    previous);
            } while ((object) current != previous);
        } remove {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> previous;
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> current = this.refreshedHandlers;
            do
            {
                previous = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>> updated =
                    (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, long>>>)
                        global::System.Delegate.Remove(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.refreshedHandlers,
                    updated,
                    previous);
            } while ((object) current != previous);
        }
    }
    /// <summary>
    /// Backing list for NodeExported, separate from nodeRefreshedHandler.
    /// </summary>
    private System.EventHandler<CompletableItem<INode>> clearedHandlers;
    /// <summary>
    /// Shares its payload type with NodeImported but keeps a separate list.
    /// </summary>
    public event System.EventHandler<CompletableItem<INode>> NodeExported {
        add {
            System.EventHandler<CompletableItem<INode>> previous;
            System.EventHandler<CompletableItem<INode>> current = this.clearedHandlers;
            do
            {
                previous = current;
                System.EventHandler<CompletableItem<INode>> updated =
                    (System.EventHandler<CompletableItem<INode>>)
                        global::System.Delegate.Combine(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.clearedHandlers,
                    updated,
                    previous);
            } while ((object) current != previous);
        } remove {
            System.EventHandler<CompletableItem<INode>> previous;
            System.EventHandler<CompletableItem<INode>> current = this.clearedHandlers;
            do
            {
                previous = current;
                System.EventHandler<CompletableItem<INode>> updated =
                    (System.EventHandler<CompletableItem<INode>>)
                        global::System.Delegate.Remove(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.clearedHandlers,
                    updated,
                    previous);
            } while ((object) current != previous);
        }
    }
    /// <summary>
    /// Backing list for TimeChanged, carrying a node with NodeAttributes.
    /// </summary>
    private System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> kindChangedHandler;
    /// <summary>
    /// Payload pairs the node with NodeAttributes.
    /// </summary>
    public event System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> TimeChanged {
        // Suppose a thread is interrupted between Combine and the swap. Other threads are not
        // blocked. At worst the interrupted thread makes one extra pass when it resumes, and no
        // update is dropped.
        add {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> previous;
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> current = this.kindChangedHandler;
            do
            {
                previous = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> updated =
                    (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>>)
                        global::System.Delegate.Combine(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.kindChangedHandler,
                    updated,
                    previous);
            } while ((object) current != previous);
        } remove {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> previous;
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> current = this.kindChangedHandler;
            do
            {
                previous = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> updated =
                    (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>>)
                        global::System.Delegate.Remove(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.kindChangedHandler,
                    updated,
                    previous);
            } while ((object) current != previous);
        }
    }
    /// <summary>
    /// Backing list for TimeUpdated. It shares its delegate type with kindChangedHandler, but its
    /// subscribers are never called through that field.
    /// </summary>
    private System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> kindUpdatedHandler;
    /// <summary>
    /// Same payload type as TimeChanged, kept in its own handler list.
    /// </summary>
    public event System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> TimeUpdated {
        add {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> previous;
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> current = this.kindUpdatedHandler;
            do
            {
                previous = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> updated =
                    (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>>)
                        global::System.Delegate.Combine(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.kindUpdatedHandler,
                    updated,
                    previous);
            } while ((object) current != previous);
        } remove {
            // When this loop exits, the field held previous at the moment of the swap. The
            // published list is exactly previous minus value, and any later concurrent add builds
            // on this list, not on an older snapshot.
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> previous;
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> current = this.kindUpdatedHandler;
            do
            {
                previous = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>> updated =
                    (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, NodeAttributes>>>)
                        global::System.Delegate.Remove(previous, value);
                current = global::System.Threading.Interlocked.CompareExchange(
                    ref this.kindUpdatedHandler,
                    updated,
                    previous);
            } while ((object) current != previous);
        }
    }
}
