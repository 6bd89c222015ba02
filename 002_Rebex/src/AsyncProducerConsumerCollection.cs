/*
 * An awaitable queue that lets producers hand items to one waiting consumer. Add and AddAsync
 * enqueue an item. Awaiting TakeAsync or WithCancellation(token) uses the instance as its own
 * awaiter. IsCompleted reports whether items are queued, and if none are, OnCompleted parks one
 * continuation in a single slot and can register it with the token. The next Add, or a
 * cancellation, takes the continuation under the lock and runs it. GetResult then reports any
 * captured failure, honours cancellation, or dequeues one item. All shared state is guarded by
 * locking the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Utils.Functional;

internal class AsyncProducerConsumerCollection<T> : IChannelQueue<T>, IDisposable, INotifyCompletion
{
    /// <summary>
    /// Message of the InvalidOperationException that GetResult throws to wrap an exception captured
    /// while registering or dispatching a continuation.
    /// </summary>
    private const string _awaiterExceptionMessage = "Awaiter operation failed.";

    /// <summary>
    /// Fixed at construction; it applies both when an Add releases the waiter and when a
    /// cancellation releases it.
    /// </summary>
    readonly bool _asyncContinuationsEnabled;

    public AsyncProducerConsumerCollection() : this(false)
    {
    }

    public AsyncProducerConsumerCollection(bool asyncContinuationsEnabled)
    {
        _asyncContinuationsEnabled = asyncContinuationsEnabled;
    }

    /// <summary>
    /// Token for the pending await; WithCancellation sets it and it stays in place until the next
    /// WithCancellation call.
    /// </summary>
    CancellationToken _waitCancellationToken;
    /// <summary>
    /// The single parked consumer continuation; both release paths clear it under the lock before
    /// running it, so only one of them gets it.
    /// </summary>
    Action _waitContinuation;
    CancellationTokenRegistration _waitCancellationTokenRegistration;
    /// <summary>
    /// Besides holding items, this queue is the lock object for every field shared between
    /// producers, the consumer and the cancellation callback.
    /// </summary>
    readonly Queue<T> _completedOperations = new Queue<T>();
    bool _disposed;
    /// <summary>
    /// Set when scheduling or running a continuation throws; GetResult wraps and rethrows it, then
    /// clears it.
    /// </summary>
    Exception _continuationException;

    /// <exception cref="ObjectDisposedException"/>
    public void Add(T operation)
    {
        ThrowIfDisposed();
        AddCore(operation);
    }

    /// <exception cref="ObjectDisposedException"/>
    public Task AddAsync(T operation)
    {
        ThrowIfDisposed();
        AddCore(operation);
        return Task.CompletedTask;
    }

    /// <exception cref="ObjectDisposedException"/>
    /// <exception cref="OperationCanceledException">Operation has been canceled.</exception>
    public async Task<T> TakeAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // Awaiting the returned instance goes through IsCompleted, OnCompleted and GetResult with
        // the token just stored.
        return await WithCancellation(cancellationToken);
    }

    /// <exception cref="ObjectDisposedException"/>
    public AsyncProducerConsumerCollection<T> WithCancellation(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // Stored without taking the lock; it applies to whichever await follows.
        _waitCancellationToken = cancellationToken;
        return this;
    }

    /// <exception cref="ObjectDisposedException"/>
    public T[] ToArray()
    {
        ThrowIfDisposed();
        lock (_completedOperations)
        {
            return _completedOperations.ToArray();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        FuncUtils.WithExceptionGuard(DisposeCore);
        _disposed = true;
    }

    protected void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException("SimpleAsyncProducerConsumerCollection");
        }
    }

    private void AddCore(T operation)
    {
        // Passing true both enqueues the item and releases a parked continuation, if any.
        AddOperationsAndInvokeContinuation(this, operation, true);
    }

    public AsyncProducerConsumerCollection<T> GetAwaiter() => this;

    public bool HasItems
    {
        get
        {
            ThrowIfDisposed();
            lock (_completedOperations)
            {
                return _completedOperations.Count > 0;
            }
        }
    }

    /// <summary>
    /// When items are already queued the awaiting method continues synchronously and GetResult
    /// dequeues straight away.
    /// </summary>
    public bool IsCompleted => HasItems;

    public T GetResult()
    {
        ThrowIfDisposed();
        try
        {
            lock (_completedOperations)
            {
                if (_continuationException != null)
                {
                    throw new InvalidOperationException(_awaiterExceptionMessage, _continuationException);
                }
                // Cancellation is checked before dequeuing, so a canceled token throws even while
                // items are queued.
                _waitCancellationToken.ThrowIfCancellationRequested();
                // The caller holds the lock; Dequeue on an empty queue throws
                // InvalidOperationException.
                return TryTakeCore();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            // Clearing the error means it is reported only once; disposing the registration
            // detaches this await from later cancellation.
            _continuationException = null;
            if (_waitCancellationToken.CanBeCanceled)
            {
                _waitCancellationTokenRegistration.Dispose();
            }
        }
    }

    public void OnCompleted(Action continuation)
    {
        ThrowIfDisposed();

        // An item may have arrived after IsCompleted returned false, so the continuation runs
        // inline instead of parking.
        if (HasItems)
        {
            continuation();
            return;
        }

        lock (_completedOperations)
        {
            try
            {
                _waitContinuation = continuation;
                if (_waitCancellationToken.CanBeCanceled)
                {
                    // The instance is passed as state; if the token is already canceled, Register
                    // invokes the handler at once on this thread, which re-enters this same lock.
                    _waitCancellationTokenRegistration = _waitCancellationToken.Register(_invokeContinuationFromCancellationHandler, this);
                }
            }
            catch (Exception exception)
            {
                _continuationException = exception;
            }
        }

        // This closes the race with an Add that ran between the HasItems check and parking. With
        // false, nothing is enqueued and the continuation runs only if items are already queued.
        AddOperationsAndInvokeContinuation(this, default, false);
    }

    private void DisposeCore() => _waitCancellationTokenRegistration.Dispose();


    private static readonly WaitCallback _dispatchWaitCallback = state => ((Action) state)();

    /// <summary>
    /// A cached static delegate with the instance passed as state, so registering allocates no
    /// closure.
    /// </summary>
    private static readonly Action<object> _invokeContinuationFromCancellationHandler = awaiter => InvokeContinuationFromCancellationHandler((AsyncProducerConsumerCollection<T>) awaiter);

    private static void AddOperationsAndInvokeContinuation(AsyncProducerConsumerCollection<T> awaiter, T operation, bool addOperation)
    {
        Action continuation = null;
        bool lockTaken = false;
        try
        {
            lock (awaiter._completedOperations)
            {
                try
                {
                    // Example: with a parked waiter and an empty queue, Add gives 0>0 | true =
                    // true and the slot is cleared. The call from OnCompleted gives false, so the
                    // slot is kept and the method returns below.
                    lockTaken = awaiter._waitContinuation != null && (awaiter._completedOperations.Count > 0 | addOperation);
                    continuation = awaiter._waitContinuation;
                    if (addOperation)
                    {
                        awaiter._completedOperations.Enqueue(operation);
                    }
                    if (continuation == null || awaiter._completedOperations.Count == 0) return;
                }
                catch (Exception)
                {
                    // On failure the slot is cleared so the continuation cannot stay parked.
                    lockTaken = true;
                    throw;
                }
                finally
                {
                    if (lockTaken)
                    {
                        awaiter._waitContinuation = null;
                    }
                }
            }
            // When false, the continuation runs inline on the producer's thread after the lock is
            // released; otherwise it is posted to the thread pool.
            if (!awaiter._asyncContinuationsEnabled)
            {
                // Nulling the local before the call stops the catch block from queuing the
                // continuation a second time if it throws.
                Action continuation1 = continuation;
                continuation = null;
                continuation1();
            }
            else
            {
                ThreadPool.QueueUserWorkItem(_dispatchWaitCallback, continuation);
            }

        }
        catch (Exception exception)
        {
            // The re-queued continuation will reach GetResult, which rethrows this captured
            // exception.
            awaiter._continuationException = exception;
            if (continuation != null)
            {
                ThreadPool.QueueUserWorkItem(_dispatchWaitCallback, continuation);
            }
        }
    }

    private T TryTakeCore() => _completedOperations.Dequeue();

    private static void InvokeContinuationFromCancellationHandler(AsyncProducerConsumerCollection<T> awaiter)
    {
        Action continuation = null;
        bool lockTaken = false;
        try
        {
            lock (awaiter._completedOperations)
            {
                try
                {
                    lockTaken = awaiter._waitContinuation != null;
                    continuation = awaiter._waitContinuation;
                    if (continuation == null) return;
                    awaiter._waitContinuation = null;
                    // Reset so the finally block does not wipe out a continuation that the inline
                    // run may park again.
                    lockTaken = false;
                    if (!awaiter._asyncContinuationsEnabled)
                    {
                        Action continuation1 = continuation;
                        continuation = null;
                        // Unlike the Add path, this runs while the lock is still held.
                        continuation1();
                    }
                    else
                    {
                        ThreadPool.QueueUserWorkItem(_dispatchWaitCallback, continuation);
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        awaiter._waitContinuation = null;
                    }
                }
            }
        }
        catch (Exception exception)
        {
            awaiter._continuationException = exception;
            if (continuation != null)
            {
                ThreadPool.QueueUserWorkItem(_dispatchWaitCallback, continuation);
            }
        }
    }
}
