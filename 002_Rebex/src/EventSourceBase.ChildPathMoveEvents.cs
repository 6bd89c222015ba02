internal abstract partial class EventSourceBase : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, System.IDisposable, INodeResolver, IDocumentVisitor, IScriptContext, System.IEquatable<EventSourceBase>
{
    /// <summary>
    /// Subscribers to NamedNodeAdded are kept in the entryAddedHandler field. Both accessors update
    /// that field without a lock, so add and remove calls from different threads cannot overwrite
    /// each other's change.
    /// </summary>
    public event System.EventHandler<CompletableItem<System.Tuple<string, INode>>> NamedNodeAdded
    {
        add
        {
            // The loop starts from a snapshot of the field. Each pass builds a new delegate from
            // that snapshot, because delegates are immutable and the field can only be swapped as
            // a whole, never edited in place.
            System.EventHandler<CompletableItem<System.Tuple<string, INode>>> current = entryAddedHandler;
            while (true)
            {
                System.EventHandler<CompletableItem<System.Tuple<string, INode>>> expected = current;
                // Delegate.Combine appends value to the end of the invocation list, so handlers
                // keep their subscription order. Combining with a null field yields value itself,
                // and adding a null value leaves the snapshot unchanged.
                System.EventHandler<CompletableItem<System.Tuple<string, INode>>> combined = (System.EventHandler<CompletableItem<System.Tuple<string, INode>>>)System.Delegate.Combine(expected, value);
                // CompareExchange stores combined only if the field still holds expected, and
                // returns whatever the field held at that moment. Example: this thread reads null,
                // then another thread stores handler B. The exchange sees B, stores nothing and
                // returns B, so the next pass combines B with value to give [B, value].
                current = System.Threading.Interlocked.CompareExchange(ref entryAddedHandler, combined, expected);
                // The cast to object makes this a reference-identity test. The delegate equality
                // operator compares invocation lists by content, so an equal but distinct delegate
                // written by another thread would end the loop even though this thread's swap
                // failed.
                if ((object)current == (object)expected)
                    return;
            }
        }
        remove
        {
            // Removal uses the same snapshot-and-swap loop as add. It reads entryAddedHandler
            // again only through the value returned by a failed exchange.
            System.EventHandler<CompletableItem<System.Tuple<string, INode>>> current = entryAddedHandler;
            while (true)
            {
                System.EventHandler<CompletableItem<System.Tuple<string, INode>>> expected = current;
                // Delegate.Remove drops only the last occurrence of value. Example: [A, B, A]
                // minus A gives [A, B]. Removing a handler that is not subscribed returns the
                // snapshot unchanged, and removing the only handler gives null, so the field
                // returns to its empty state.
                System.EventHandler<CompletableItem<System.Tuple<string, INode>>> reduced = (System.EventHandler<CompletableItem<System.Tuple<string, INode>>>)System.Delegate.Remove(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref entryAddedHandler, reduced, expected);
                // If another thread changed the field after the snapshot, the returned value
                // becomes the new snapshot and the removal is recomputed from it. This way a
                // concurrent add is kept rather than lost.
                if ((object)current == (object)expected)
                    return;
            }
        }
    }

    /// <summary>
    /// NamedNodeRemoved stores its subscribers in childCreatedHandler and follows the same
    /// lock-free combine and compare-exchange pattern.
    /// </summary>
    public event System.EventHandler<ValueChangedEventArgs<System.Tuple<string, INode>>> NamedNodeRemoved
    {
        add
        {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<string, INode>>> current = childCreatedHandler;
            while (true)
            {
                System.EventHandler<ValueChangedEventArgs<System.Tuple<string, INode>>> expected = current;
                // Example: subscribing the same handler twice produces a two-entry list, and one
                // remove call takes out only one of those entries.
                System.EventHandler<ValueChangedEventArgs<System.Tuple<string, INode>>> combined = (System.EventHandler<ValueChangedEventArgs<System.Tuple<string, INode>>>)System.Delegate.Combine(expected, value);
                // A failed exchange costs only another pass. The loop ends on the first pass in
                // which no other thread wrote childCreatedHandler between the read and the
                // exchange.
                current = System.Threading.Interlocked.CompareExchange(ref childCreatedHandler, combined, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
        remove
        {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<string, INode>>> current = childCreatedHandler;
            while (true)
            {
                System.EventHandler<ValueChangedEventArgs<System.Tuple<string, INode>>> expected = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<string, INode>>> reduced = (System.EventHandler<ValueChangedEventArgs<System.Tuple<string, INode>>>)System.Delegate.Remove(expected, value);
                // Storing reduced when it equals expected, as happens for an unknown handler, is
                // harmless: the field keeps the same reference.
                current = System.Threading.Interlocked.CompareExchange(ref childCreatedHandler, reduced, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
    }

    /// <summary>
    /// NodeLinked is backed by linkChangedHandler. LinkAdded has the same delegate type but its own
    /// field, so subscribing to one event never adds a handler to the other.
    /// </summary>
    public event System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> NodeLinked
    {
        add
        {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> current = linkChangedHandler;
            while (true)
            {
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> expected = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> combined = (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>>)System.Delegate.Combine(expected, value);
                // The exchange publishes the combined list and checks it against the snapshot in
                // one atomic step. A separate read followed by a plain write could drop a handler
                // added in between.
                current = System.Threading.Interlocked.CompareExchange(ref linkChangedHandler, combined, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
        remove
        {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> current = linkChangedHandler;
            while (true)
            {
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> expected = current;
                // Removing a handler list removes it only where it appears as one contiguous run
                // at the end of the matching positions. Otherwise Delegate.Remove leaves the list
                // unchanged.
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> reduced = (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>>)System.Delegate.Remove(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref linkChangedHandler, reduced, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
    }

    /// <summary>
    /// NodeMoved keeps its subscribers in itemDeletedHandler and carries a CompletableItem of
    /// INode. Its accessors repeat the retry loop used by the other events.
    /// </summary>
    public event System.EventHandler<CompletableItem<INode>> NodeMoved
    {
        add
        {
            System.EventHandler<CompletableItem<INode>> current = itemDeletedHandler;
            while (true)
            {
                System.EventHandler<CompletableItem<INode>> expected = current;
                System.EventHandler<CompletableItem<INode>> combined = (System.EventHandler<CompletableItem<INode>>)System.Delegate.Combine(expected, value);
                // Under contention several threads may each retry, but each pass rebuilds from the
                // latest stored list, so every successful add ends up in the final list.
                current = System.Threading.Interlocked.CompareExchange(ref itemDeletedHandler, combined, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
        remove
        {
            System.EventHandler<CompletableItem<INode>> current = itemDeletedHandler;
            while (true)
            {
                System.EventHandler<CompletableItem<INode>> expected = current;
                System.EventHandler<CompletableItem<INode>> reduced = (System.EventHandler<CompletableItem<INode>>)System.Delegate.Remove(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref itemDeletedHandler, reduced, expected);
                // Only a reference match with the snapshot shows that this thread's reduced list,
                // possibly null, is now the stored value.
                if ((object)current == (object)expected)
                    return;
            }
        }
    }

    /// <summary>
    /// NodePathLinked stores its subscribers in propertyAddedHandler. NodePathUnlinked uses the
    /// same delegate type with a separate field, so the two subscriber lists change independently.
    /// </summary>
    public event System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> NodePathLinked
    {
        add
        {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> current = propertyAddedHandler;
            while (true)
            {
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> expected = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> combined = (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>>)System.Delegate.Combine(expected, value);
                // When the field is null and value is the first handler, combined is value itself,
                // and the exchange installs it directly.
                current = System.Threading.Interlocked.CompareExchange(ref propertyAddedHandler, combined, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
        remove
        {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> current = propertyAddedHandler;
            while (true)
            {
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> expected = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> reduced = (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>>)System.Delegate.Remove(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref propertyAddedHandler, reduced, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
    }

    /// <summary>
    /// NodePathUnlinked is backed by modeChangedHandler. Add and remove use the same
    /// compare-exchange loop as the rest of the events here.
    /// </summary>
    public event System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> NodePathUnlinked
    {
        add
        {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> current = modeChangedHandler;
            while (true)
            {
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> expected = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> combined = (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>>)System.Delegate.Combine(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref modeChangedHandler, combined, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
        remove
        {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> current = modeChangedHandler;
            while (true)
            {
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> expected = current;
                // Removing the last remaining handler yields null, which the exchange stores, so a
                // later add starts again from an empty list.
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>> reduced = (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INodePath>>>)System.Delegate.Remove(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref modeChangedHandler, reduced, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
    }

    /// <summary>
    /// NodeTargetsChanged keeps its subscribers in nodesMergedHandler and carries a CompletableItem
    /// of an INode pair.
    /// </summary>
    public event System.EventHandler<CompletableItem<System.Tuple<INode, INode>>> NodeTargetsChanged
    {
        add
        {
            System.EventHandler<CompletableItem<System.Tuple<INode, INode>>> current = nodesMergedHandler;
            while (true)
            {
                System.EventHandler<CompletableItem<System.Tuple<INode, INode>>> expected = current;
                System.EventHandler<CompletableItem<System.Tuple<INode, INode>>> combined = (System.EventHandler<CompletableItem<System.Tuple<INode, INode>>>)System.Delegate.Combine(expected, value);
                // If the exchange returns a different list, the next pass combines value with that
                // newer list instead of the stale snapshot.
                current = System.Threading.Interlocked.CompareExchange(ref nodesMergedHandler, combined, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
        remove
        {
            System.EventHandler<CompletableItem<System.Tuple<INode, INode>>> current = nodesMergedHandler;
            while (true)
            {
                System.EventHandler<CompletableItem<System.Tuple<INode, INode>>> expected = current;
                System.EventHandler<CompletableItem<System.Tuple<INode, INode>>> reduced = (System.EventHandler<CompletableItem<System.Tuple<INode, INode>>>)System.Delegate.Remove(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref nodesMergedHandler, reduced, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
    }

    /// <summary>
    /// LinkChanged is backed by nodesConcatenatedHandler. Its payload pairs an INodePath with two
    /// INode values inside ValueChangedEventArgs.
    /// </summary>
    public event System.EventHandler<ValueChangedEventArgs<System.Tuple<INodePath, INode, INode>>> LinkChanged
    {
        add
        {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INodePath, INode, INode>>> current = nodesConcatenatedHandler;
            while (true)
            {
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INodePath, INode, INode>>> expected = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INodePath, INode, INode>>> combined = (System.EventHandler<ValueChangedEventArgs<System.Tuple<INodePath, INode, INode>>>)System.Delegate.Combine(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref nodesConcatenatedHandler, combined, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
        remove
        {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INodePath, INode, INode>>> current = nodesConcatenatedHandler;
            while (true)
            {
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INodePath, INode, INode>>> expected = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INodePath, INode, INode>>> reduced = (System.EventHandler<ValueChangedEventArgs<System.Tuple<INodePath, INode, INode>>>)System.Delegate.Remove(expected, value);
                // A retry after a failed exchange removes value from the newer list. A handler
                // that another thread removed first is therefore not removed twice.
                current = System.Threading.Interlocked.CompareExchange(ref nodesConcatenatedHandler, reduced, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
    }

    /// <summary>
    /// LinkAdded stores its subscribers in linkUpdatedHandler, apart from NodeLinked despite the
    /// shared delegate type.
    /// </summary>
    public event System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> LinkAdded
    {
        add
        {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> current = linkUpdatedHandler;
            while (true)
            {
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> expected = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> combined = (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>>)System.Delegate.Combine(expected, value);
                // The loop has no retry limit. It relies on every competing accessor eventually
                // completing its own exchange.
                current = System.Threading.Interlocked.CompareExchange(ref linkUpdatedHandler, combined, expected);
                if ((object)current == (object)expected)
                    return;
            }
        }
        remove
        {
            System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> current = linkUpdatedHandler;
            while (true)
            {
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> expected = current;
                System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>> reduced = (System.EventHandler<ValueChangedEventArgs<System.Tuple<INode, INode>>>)System.Delegate.Remove(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref linkUpdatedHandler, reduced, expected);
                // The identity test ends the loop only when reduced has actually replaced the
                // snapshot in linkUpdatedHandler.
                if ((object)current == (object)expected)
                    return;
            }
        }
    }
}
