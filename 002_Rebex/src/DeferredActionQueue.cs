using System;
using System.Collections.Concurrent;
using System.Threading;
using Rebex.IO.FileSystem.Internal;

/// <summary>
/// Queues actions and runs them in exclusive scopes, keeping track of the operations
/// that are currently running.
/// </summary>
internal class DeferredActionQueue : IDisposable
{
    // Container for work items.
    private readonly ConcurrentQueue<Action> queue;

    // Protects state variables.
    private readonly object syncRoot;

    // Container for deferred work items.
    private readonly ConcurrentQueue<Action> deferredQueue;

    // Number of operations running on the current thread.
    private readonly PerThreadValue<int> runningOperations;

    // Whether queued items are currently being run on the current thread.
    private readonly PerThreadValue<bool> blocked;

    // Whether this object is Dispose()-ed
    private bool disposed;

    // Number of running operations across all threads.
    private int operationCount;
    public DeferredActionQueue()
    {
        queue = new ConcurrentQueue<Action>();
        deferredQueue = new ConcurrentQueue<Action>();
        syncRoot = new object();
        operationCount = 0;
        runningOperations = new PerThreadValue<int>(() => 0);
        blocked = new PerThreadValue<bool>(() => false);
        disposed = false;
    }

    /// <summary>
    /// Returns the number of items in the queue.
    /// </summary>
    public int PendingCount => queue.Count;

    /// <summary>
    /// A second call does nothing. Later calls to Execute or Enter still touch the disposed
    /// per-thread values.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        runningOperations.Dispose();
        blocked.Dispose();
        disposed = true;
    }

    /// <summary>
    /// Queues an action.
    /// </summary>
    /// <param name="item">The action to be queued.</param>
    public void Enqueue(Action item)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        queue.Enqueue(item);
    }

    /// <summary>
    /// Queues an action that is moved to the main queue when an operation ends.
    /// </summary>
    /// <param name="item">The action to be queued.</param>
    public void EnqueueDeferred(Action item) => deferredQueue.Enqueue(item);

    /// <summary>
    /// Queues an action and runs the queued items in an exclusive scope.
    /// If queued items are already being run on the current thread, the action is run immediately.
    /// </summary>
    /// <param name="action">The action to be executed.</param>
    /// <param name="skipContext">If true, the action is run without the current operation context.</param>
    public void Execute(Action action, bool skipContext = false)
    {
        if (action == null) throw new ArgumentNullException(nameof(action));
        // When the current thread is already draining the queue, the action runs at once. Queuing
        // it there and waiting for the drain would deadlock.
        bool isBlocked = IsBlocked();
        if (isBlocked) {
            action();
            return;
        }
        // The context is captured on the calling thread, because the queued delegate may run on
        // whichever thread drains the queue.
        FspOperationContext context = GetContext(skipContext);
        EnqueueWithContext(action, context);
        // This thread's running count is released so that other threads waiting for a zero count
        // are not held up by their own caller. For example, with 2 running on this thread and 3
        // overall, Release(2) leaves 1. The finally block adds the 2 back.
        int running = runningOperations.Value;
        Release(running, false);
        try {
            // The empty using block exists for its side effects. Enter waits for other operations
            // and drains the queue, and disposal releases the scope's own count.
            using (Enter()) {
            }
        }
        finally {
            Acquire(running);
        }
    }

    /// <summary>
    /// Returns true if queued items are currently being run on the current thread.
    /// </summary>
    private bool IsBlocked() => blocked.Value;

    /// <summary>
    /// Opens an exclusive scope. Unless queued items are already being run on the current thread,
    /// waits until all other running operations have finished and runs the queued items.
    /// </summary>
    public IDisposable Enter()
    {
        ExclusiveScope scope = new ExclusiveScope(this);
        bool isBlocked = IsBlocked();
        // If the current thread is already draining, Exit is skipped, because a nested wait would
        // never see the count reach zero.
        if (!isBlocked) {
            scope.Exit();
        }
        return scope;
    }

    /// <summary>
    /// This scope only counts as a running operation and never drains the queue.
    /// </summary>
    public IDisposable BeginScope() => new ExclusiveScope(this);

    private void EnqueueWithContext(Action action, FspOperationContext context)
    {
        Enqueue(delegate {
            FspOperationContext fspOperationContext = context;
            if (fspOperationContext != null) {
                // Each run works on a duplicate of the captured context, disposed afterwards, so
                // the caller's context object is never disposed by the queue.
                fspOperationContext = FspOperationContext.Duplicate(fspOperationContext);
                try {
                    action();
                }
                finally {
                    ((IDisposable)fspOperationContext)?.Dispose();
                }
            }
            else {
                action();
            }
        });
    }

    private static FspOperationContext GetContext(bool skipContext)
    {
        FspOperationContext context = default(FspOperationContext);
        if (skipContext) {
            return context;
        }
        if (!FspOperationContext.RunningInContext) {
            return context;
        }
        context = FspOperationContext.Current;
        return context;
    }

    private int Acquire(int count = 1)
    {
        object lockObject = syncRoot;
        bool lockTaken = default(bool);
        try {;
            Monitor.Enter(lockObject, ref lockTaken);
            int previous = this.operationCount;
            this.operationCount += count;
            // The per-thread count is changed together with the global count, under the same lock,
            // so the two stay in step.
            this.runningOperations.Value += count;
            return previous;
        }
        finally {
            if (lockTaken) {
                Monitor.Exit(lockObject);
            }
        }
    }

    /// <summary>
    /// Notifies the instance that operations have ended.
    /// </summary>
    /// <returns>The number of running operations before the call.</returns>
    private int Release(int count = 1, bool flushDeferred = true)
    {
        object lockObject = syncRoot;
        bool lockTaken = default(bool);
        try {;
            Monitor.Enter(lockObject, ref lockTaken);
            int previous = this.operationCount;
            this.operationCount -= count;
            this.runningOperations.Value -= count;
            // Waiters in Exit are woken only when no operation is running on any thread.
            if (this.operationCount == 0) {
                Monitor.PulseAll(syncRoot);
            }
            // Execute passes false here so that deferred items are not moved into the queue while
            // its own action is being queued.
            if (flushDeferred) {
                FlushDeferred();
            }
            return previous;
        }
        finally {
            if (lockTaken) {
                Monitor.Exit(lockObject);
            }
        }
    }

    private void FlushDeferred()
    {
        while (deferredQueue.TryDequeue(out var result)) {
            queue.Enqueue(result);
        }
    }

    private int GetOperationCount()
    {
        object lockObject = syncRoot;
        bool lockTaken = default(bool);
        try {
            Monitor.Enter(lockObject, ref lockTaken);
            return operationCount;
        }
        finally {
            if (lockTaken) {
                Monitor.Exit(lockObject);
            }
        }
    }

    private void Unblock() => blocked.Value = false;

    private void Block() => blocked.Value = true;

    private class NoOpScope : IDisposable
    {
        public static IDisposable Instance => instance;

        public void Dispose() { }

        public NoOpScope() { }

        private static readonly NoOpScope instance = new NoOpScope();
    }

    private class ExclusiveScope : IDisposable
    {
        private readonly DeferredActionQueue owner;

        private volatile bool disposed;

        public ExclusiveScope(DeferredActionQueue owner)
        {
            this.owner = owner;
            owner.Acquire();
            disposed = false;
        }

        public void Dispose()
        {
            // The flag is checked before the lock, and disposal releases only once.
            if (disposed) return;
            object lockObject = owner.syncRoot;
            bool lockTaken = default(bool);
            try {;
                Monitor.Enter(lockObject, ref lockTaken);
                owner.Release(1, true);
                disposed = true;
            }
            finally {
                if (lockTaken) {
                    Monitor.Exit(lockObject);
                }
            }
        }

        public void Exit()
        {
            // Nothing is pending, so the scope keeps its count and Dispose releases it later.
            if (IsQueueEmpty()) return;
            object lockObject = owner.syncRoot;
            bool lockTaken = default(bool);
            try {;
                Monitor.Enter(lockObject, ref lockTaken);
                try {
                    // The scope's own count is released before waiting, or the count could never
                    // reach zero. Every path afterwards re-acquires it, so Dispose still releases
                    // exactly one.
                    owner.Release(1, true);
                    int num = owner.GetOperationCount();
                    while (num > 0) {
                        // Monitor.Wait gives up syncRoot while waiting, so other threads can
                        // Acquire and Release.
                        Monitor.Wait(owner.syncRoot);
                        // After waking, if another thread has already drained the queue, there is
                        // nothing left to run.
                        if (IsQueueEmpty()) {
                            owner.Acquire();
                            return;
                        }
                        num = owner.GetOperationCount();
                    }
                    // The items run while syncRoot is still held. Block sends nested Execute calls
                    // on this thread straight to their actions.
                    owner.Block();
                    RunQueued();
                    owner.Acquire();
                }
                finally {
                    owner.Unblock();
                }
            }
            finally {
                if (lockTaken) {
                    Monitor.Exit(lockObject);
                }
            }
        }

        private void RunQueued()
        {
            while (owner.queue.TryDequeue(out var result)) {;
                result();
            }
        }

        private bool IsQueueEmpty() => owner.PendingCount == 0;
    }
}
