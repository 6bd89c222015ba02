/*
 * Runs queued callbacks in batches, only once no scope is open, so work posted from nested calls
 * executes after the surrounding scopes have closed. Scopes come from EnterScope or CreateScope;
 * disposing one lowers the shared count, wakes blocked drainers at zero and promotes deferred
 * actions. InvokeGuarded enqueues an action under the captured operation context, lifts the
 * caller's own scopes, drains, then restores them.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Rebex.IO.FileSystem.Internal;

internal class ActionQueue : IDisposable
{
    /// <summary>
    /// RunAll drains this in FIFO order and also picks up actions enqueued while it runs.
    /// </summary>
    private readonly ConcurrentQueue<Action> queue;

    private readonly object syncRoot;

    /// <summary>
    /// Actions here move into queue only when a scope is released with promoteDeferred set.
    /// </summary>
    private readonly ConcurrentQueue<Action> deferredQueue;

    /// <summary>
    /// Kept in step with scopeCount; InvokeGuarded reads it to know how many scopes to lift and
    /// later restore.
    /// </summary>
    private readonly ReentrancyCounter<int> depth;

    /// <summary>
    /// True while RunAll executes; nested InvokeGuarded calls then run their action inline and
    /// EnterScope skips draining.
    /// </summary>
    private readonly ReentrancyCounter<bool> draining;

    private bool disposed;

    private int scopeCount;

    public ActionQueue()
    {
        queue = new ConcurrentQueue<Action>();
        deferredQueue = new ConcurrentQueue<Action>();
        scopeCount = 0;
        syncRoot = new object();
        depth = new ReentrancyCounter<int>(() => 0);
        draining = new ReentrancyCounter<bool>(() => false);
        disposed = false;
    }

    public int PendingCount => queue.Count;

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        depth.Dispose();
        draining.Dispose();
        disposed = true;
    }

    public void Enqueue(Action item)
    {
        if (item == null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        queue.Enqueue(item);
    }

    public void EnqueueDeferred(Action item) => deferredQueue.Enqueue(item);

    public void InvokeGuarded(Action action, bool ignoreContext = false)
    {
        if (action == null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        if (IsDraining())
        {
            action();
            return;
        }

        FspOperationContext context = CaptureContext(ignoreContext);
        EnqueueInContext(action, context);

        // Example: a caller holding 2 scopes drops scopeCount from 2 to 0; EnterScope adds 1,
        // Drain releases it, sees 0, runs the queue and re-adds 1; disposal returns the count to
        // 0; finally restores 2.
        int released = depth.Value;
        // Passing false means deferred actions are not promoted before this drain.
        ReleaseScopes(released, false);
        try
        {
            using (EnterScope())
            {
            }
        }
        finally
        {
            AddScopes(released);
        }
    }

    /// <summary>
    /// The caller must dispose the result to release the count, or a Drain elsewhere keeps waiting.
    /// </summary>
    public IDisposable EnterScope()
    {
        var scope = new QueueScope(this);
        if (!IsDraining())
        {
            scope.Drain();
        }

        return scope;
    }

    public IDisposable CreateScope() => new QueueScope(this);

    private bool IsDraining() => draining.Value;

    private void EnqueueInContext(Action action, FspOperationContext context)
    {
        // The action runs later inside a duplicate of the captured context, or bare when none was
        // captured.
        Enqueue(() =>
        {
            if (context == null)
            {
                action();
                return;
            }

            using (FspOperationContext.Duplicate(context))
            {
                action();
            }
        });
    }

    private static FspOperationContext CaptureContext(bool ignoreContext)
    {
        FspOperationContext context = null;
        if (!ignoreContext && FspOperationContext.RunningInContext)
        {
            context = FspOperationContext.Current;
        }

        return context;
    }

    private int AddScopes(int count = 1)
    {
        lock (syncRoot)
        {
            int previous = scopeCount;
            scopeCount += count;
            depth.Value += count;

            return previous;
        }
    }

    private int ReleaseScopes(int count = 1, bool promoteDeferred = true)
    {
        lock (syncRoot)
        {
            int previous = scopeCount;
            scopeCount -= count;
            depth.Value -= count;
            // Lets a blocked Drain recheck the queue.
            if (scopeCount == 0)
            {
                Monitor.PulseAll(syncRoot);
            }

            if (promoteDeferred)
            {
                PromoteDeferred();
            }

            return previous;
        }
    }

    private void PromoteDeferred()
    {
        while (deferredQueue.TryDequeue(out var action))
        {
            queue.Enqueue(action);
        }
    }

    private int GetScopeCount()
    {
        lock (syncRoot)
        {
            return scopeCount;
        }
    }

    private void EndDraining() => draining.Value = false;

    private void BeginDraining() => draining.Value = true;

    private class QueueScope : IDisposable
    {
        private readonly ActionQueue owner;

        private volatile bool disposed;

        public QueueScope(ActionQueue owner)
        {
            this.owner = owner;
            owner.AddScopes(1);
            disposed = false;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            lock (owner.syncRoot)
            {
                owner.ReleaseScopes(1, true);
                disposed = true;
            }
        }

        public void Drain()
        {
            if (IsQueueEmpty())
            {
                return;
            }

            lock (owner.syncRoot)
            {
                try
                {
                    // Releases its own count first so it alone cannot keep scopeCount above zero
                    // while waiting.
                    owner.ReleaseScopes(1, true);
                    int count = owner.GetScopeCount();
                    while (count > 0)
                    {
                        // Wait releases syncRoot so others can dispose scopes; on waking, an empty
                        // queue means another drainer already ran it.
                        Monitor.Wait(owner.syncRoot);
                        if (IsQueueEmpty())
                        {
                            owner.AddScopes(1);
                            return;
                        }

                        count = owner.GetScopeCount();
                    }

                    // Actions run while syncRoot is held, so other drainers stay blocked until the
                    // batch ends.
                    owner.BeginDraining();
                    RunAll();
                    owner.AddScopes(1);
                }
                finally
                {
                    owner.EndDraining();
                }
            }
        }

        private void RunAll()
        {
            while (owner.queue.TryDequeue(out var action))
            {
                action();
            }
        }

        private bool IsQueueEmpty() => owner.PendingCount == 0;
    }
}
