/*
 * Declares eight events whose subscriber lists live in delegate fields and are changed only
 * through two lock-free helpers. Each add or remove reads the field, builds a new combined or
 * reduced delegate, and publishes it with a compare-and-swap, retrying if another thread changed
 * the field meanwhile. Delegates are immutable, so a thread copying a field sees a whole list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

internal abstract partial class ObservableSource : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource>
{
    /// <summary>
    /// Opened subscribers are stored in nodeStatusSet, so code raising this event must invoke that
    /// field.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> Opened
    {
        add { AddHandlerAtomic(ref nodeStatusSet, value); }
        remove { RemoveHandlerAtomic(ref nodeStatusSet, value); }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> Closed
    {
        add { AddHandlerAtomic(ref closedHandler, value); }
        remove { RemoveHandlerAtomic(ref closedHandler, value); }
    }

    /// <summary>
    /// Renamed subscribers are stored in nodeMetadataChanged.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> Renamed
    {
        add { AddHandlerAtomic(ref nodeMetadataChanged, value); }
        remove { RemoveHandlerAtomic(ref nodeMetadataChanged, value); }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> Moved
    {
        add { AddHandlerAtomic(ref movedHandler, value); }
        remove { RemoveHandlerAtomic(ref movedHandler, value); }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> Deleted
    {
        add { AddHandlerAtomic(ref deletedHandler, value); }
        remove { RemoveHandlerAtomic(ref deletedHandler, value); }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> Copied
    {
        add { AddHandlerAtomic(ref copiedHandler, value); }
        remove { RemoveHandlerAtomic(ref copiedHandler, value); }
    }

    /// <summary>
    /// Shared subscribers are stored in nodeChildrenSet.
    /// </summary>
    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> Shared
    {
        add { AddHandlerAtomic(ref nodeChildrenSet, value); }
        remove { RemoveHandlerAtomic(ref nodeChildrenSet, value); }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, AccessOptions>>> Flagged
    {
        add { AddHandlerAtomic(ref flaggedHandler, value); }
        remove { RemoveHandlerAtomic(ref flaggedHandler, value); }
    }

    private static void AddHandlerAtomic<T>(ref T field, T value) where T : Delegate
    {
        // The field is read once; after a failed swap, current already holds the newer value, so
        // the loop needs no re-read.
        T current = field;
        T observed;
        do
        {
            observed = current;
            T combined = (T)Delegate.Combine(observed, value);
            // CompareExchange returns the field's prior value; only when it equals observed did
            // the swap take effect.
            current = Interlocked.CompareExchange(ref field, combined, observed);
        }
        while (!ReferenceEquals(current, observed));
    }

    private static void RemoveHandlerAtomic<T>(ref T field, T value) where T : Delegate
    {
        T current = field;
        T observed;
        do
        {
            observed = current;
            // Removing a handler that is absent returns observed unchanged; removing the last one
            // yields null.
            T reduced = (T)Delegate.Remove(observed, value);
            current = Interlocked.CompareExchange(ref field, reduced, observed);
        }
        while (!ReferenceEquals(current, observed));
    }
}
