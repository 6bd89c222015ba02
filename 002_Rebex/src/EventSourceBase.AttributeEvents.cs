/*
 * Implements the subscribe and unsubscribe accessors of nine events that report attribute, name
 * and named-value activity on document nodes, each storing its handlers in a delegate field of
 * this partial class. Each accessor reads the field, builds a new combined or reduced delegate,
 * and publishes it with Interlocked.CompareExchange, retrying until no other thread changed the
 * field in between. Because delegates are immutable, code that later reads one of these fields and
 * invokes it sees a complete invocation list, never a half-updated one. Three events carry a
 * CompletableItem payload and six carry ValueChangedEventArgs.
 */
using System;

#nullable enable

internal abstract partial class EventSourceBase : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver, IDocumentVisitor, IScriptContext, IEquatable<EventSourceBase> {

    /// <summary>
    /// Handlers subscribed here are kept in attributeReadHandler, so whatever raises PropertyStored
    /// must read that field; the payload pairs the node with its NodeAttributes.
    /// </summary>
    public event EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>>? PropertyStored {
        add {
            // The default value is only a placeholder, since the first pass of the loop always
            // assigns it before use.
            EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>>? original = default;
            // This read is a plain snapshot; if it is stale, the CompareExchange below fails and
            // the loop retries, so a stale read costs only an extra pass.
            EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>>? current = this.attributeReadHandler;
            do {
                original = current;
                // Delegate.Combine returns a new delegate and leaves original untouched, which is
                // what lets the swap below be retried without undoing anything; combining with a
                // null original yields value itself.
                var combined = (EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>>)Delegate.Combine(original, value);
                // CompareExchange writes combined only if the field still holds original, and
                // returns what it found. Example: this thread reads A and builds A+B while another
                // thread stores A+C; the call returns A+C, which is not original, so the loop
                // repeats with A+C and publishes A+C+B.
                current = System.Threading.Interlocked.CompareExchange(ref this.attributeReadHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }

        // Removal uses the same compare-and-retry loop as add, so a concurrent add and remove
        // never overwrite each other's result.
        remove {
            EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>>? original = default;
            EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>>? current = this.attributeReadHandler;
            do {
                original = current;
                // Delegate.Remove drops only the last occurrence of value, so for a list A+B+A
                // removing A leaves A+B. If value is absent the original is returned unchanged,
                // and if it was the only handler the result is null, returning the field to its
                // empty state.
                var combined = (EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>>?)Delegate.Remove(original, value);
                // When Remove returned the same reference, this exchange writes that reference
                // back and the loop ends after one pass.
                current = System.Threading.Interlocked.CompareExchange(ref this.attributeReadHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }
    }

    /// <summary>
    /// Handlers are kept in attributeChangedHandler; the ValueChangedEventArgs payload pairs a node
    /// with NodeAttributes.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>? PropertyUpdated {
        add {
            EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>? original = default;
            EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>? current = this.attributeChangedHandler;
            do {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>)Delegate.Combine(original, value);
                // Same retry rule as the other add accessors: the loop exits only once the field
                // held exactly the snapshot this pass combined from.
                current = System.Threading.Interlocked.CompareExchange(ref this.attributeChangedHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }

        remove {
            EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>? original = default;
            EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>? current = this.attributeChangedHandler;
            do {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>?)Delegate.Remove(original, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.attributeChangedHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }
    }

    /// <summary>
    /// Handlers for NodeLoaded are stored in nodeTruncatedHandler, so the raising code must read
    /// that field; the payload is the INode itself.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<INode>>? NodeLoaded {
        add {
            EventHandler<ValueChangedEventArgs<INode>>? original = default;
            EventHandler<ValueChangedEventArgs<INode>>? current = this.nodeTruncatedHandler;
            do {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<INode>>)Delegate.Combine(original, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.nodeTruncatedHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }

        remove {
            EventHandler<ValueChangedEventArgs<INode>>? original = default;
            EventHandler<ValueChangedEventArgs<INode>>? current = this.nodeTruncatedHandler;
            do {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<INode>>?)Delegate.Remove(original, value);
                // A lost race here makes the loop retry the removal against the newer list, so a
                // handler added concurrently by another thread is kept.
                current = System.Threading.Interlocked.CompareExchange(ref this.nodeTruncatedHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }
    }

    /// <summary>
    /// Handlers are kept in childRenamedHandler; the CompletableItem payload pairs a node with a
    /// string.
    /// </summary>
    public event EventHandler<CompletableItem<Tuple<INode, string>>>? NameChanged {
        add {
            EventHandler<CompletableItem<Tuple<INode, string>>>? original = default;
            EventHandler<CompletableItem<Tuple<INode, string>>>? current = this.childRenamedHandler;
            do {
                original = current;
                var combined = (EventHandler<CompletableItem<Tuple<INode, string>>>)Delegate.Combine(original, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.childRenamedHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }

        remove {
            EventHandler<CompletableItem<Tuple<INode, string>>>? original = default;
            EventHandler<CompletableItem<Tuple<INode, string>>>? current = this.childRenamedHandler;
            do {
                original = current;
                var combined = (EventHandler<CompletableItem<Tuple<INode, string>>>?)Delegate.Remove(original, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.childRenamedHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }
    }

    /// <summary>
    /// Handlers are kept in propertyTouchedHandler. This event shares its payload type, a node with
    /// a string and an object, with NamedValueUpdated and NamedValueStored, but each of the three
    /// has its own field, so subscribing to one never delivers the others.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? NamedValueChanged {
        add {
            EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? original = default;
            EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? current = this.propertyTouchedHandler;
            do {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>)Delegate.Combine(original, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.propertyTouchedHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }

        remove {
            EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? original = default;
            EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? current = this.propertyTouchedHandler;
            do {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>?)Delegate.Remove(original, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.propertyTouchedHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }
    }

    /// <summary>
    /// Handlers are kept in propertyUpdatedHandler, separate from the other two events with the
    /// same payload type.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? NamedValueUpdated {
        add {
            EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? original = default;
            EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? current = this.propertyUpdatedHandler;
            do {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>)Delegate.Combine(original, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.propertyUpdatedHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }

        remove {
            EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? original = default;
            EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? current = this.propertyUpdatedHandler;
            do {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>?)Delegate.Remove(original, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.propertyUpdatedHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }
    }

    /// <summary>
    /// Handlers are kept in propertySetHandler; unlike its three siblings, this event's node,
    /// string and object payload is wrapped in a CompletableItem.
    /// </summary>
    public event EventHandler<CompletableItem<Tuple<INode, string, object>>>? NamedValueSet {
        add {
            EventHandler<CompletableItem<Tuple<INode, string, object>>>? original = default;
            EventHandler<CompletableItem<Tuple<INode, string, object>>>? current = this.propertySetHandler;
            do {
                original = current;
                var combined = (EventHandler<CompletableItem<Tuple<INode, string, object>>>)Delegate.Combine(original, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.propertySetHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }

        remove {
            EventHandler<CompletableItem<Tuple<INode, string, object>>>? original = default;
            EventHandler<CompletableItem<Tuple<INode, string, object>>>? current = this.propertySetHandler;
            do {
                original = current;
                var combined = (EventHandler<CompletableItem<Tuple<INode, string, object>>>?)Delegate.Remove(original, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.propertySetHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }
    }

    /// <summary>
    /// Handlers for NamedValueStored are stored in errorRaisedHandler, so the raising code must
    /// read that field.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? NamedValueStored {
        add {
            EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? original = default;
            EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? current = this.errorRaisedHandler;
            do {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>)Delegate.Combine(original, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.errorRaisedHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }

        remove {
            EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? original = default;
            EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>? current = this.errorRaisedHandler;
            do {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>?)Delegate.Remove(original, value);
                // Unsubscribing a handler that was never added leaves errorRaisedHandler as it
                // was, because Remove returns the list unchanged.
                current = System.Threading.Interlocked.CompareExchange(ref this.errorRaisedHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }
    }

    /// <summary>
    /// Handlers for NameUpdated are stored in messageHandler; the payload pairs a node with a
    /// string, as NameChanged's does, but arrives as ValueChangedEventArgs.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, string>>>? NameUpdated {
        add {
            EventHandler<ValueChangedEventArgs<Tuple<INode, string>>>? original = default;
            EventHandler<ValueChangedEventArgs<Tuple<INode, string>>>? current = this.messageHandler;
            do {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, string>>>)Delegate.Combine(original, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.messageHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }

        remove {
            EventHandler<ValueChangedEventArgs<Tuple<INode, string>>>? original = default;
            EventHandler<ValueChangedEventArgs<Tuple<INode, string>>>? current = this.messageHandler;
            do {
                original = current;
                var combined = (EventHandler<ValueChangedEventArgs<Tuple<INode, string>>>?)Delegate.Remove(original, value);
                // Once the last handler is removed the field becomes null, so code raising this
                // event must check for null before invoking it.
                current = System.Threading.Interlocked.CompareExchange(ref this.messageHandler, combined, original);
            } while (!object.ReferenceEquals(original, current));
        }
    }
}
