/*
 * Provides an unbounded queue that producers fill without waiting and a single consumer can await,
 * with the queue object serving as its own awaiter. DequeueAsync stores a token through
 * WithCancellation and awaits the instance, so the await pattern calls IsCompleted, then
 * OnCompleted when the queue is empty, and finally GetResult to take an item. A waiting consumer's
 * continuation is kept in one field and is handed off by the __Notify overloads, inline or on the
 * thread pool. This hand-off is triggered by an enqueue, by the cancellation callback, or by
 * OnCompleted's own recheck. Failures during that hand-off are stored and surface from GetResult,
 * and reads and writes of the queue and the stored continuation take a lock on __queue.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Rebex.Utils.Functional;

/// <summary>
/// This class provides a simple asynchronous producer/consumer collection.
/// </summary>
internal class AwaitableQueue<T> : IMessageBuffer<T>, IDisposable, INotifyCompletion
{
    /// <summary>
    /// When true, a continuation woken by an enqueue or by cancellation runs on the notifying
    /// thread; when false it is queued to the thread pool. The error paths in both __Notify
    /// overloads use the thread pool either way.
    /// </summary>
    readonly bool synchronousContinuations;
    private const string __operationFailed = "Awaiter operation failed.";

    /// <summary>
    /// Set by WithCancellation and read by OnCompleted and GetResult; there is one per instance,
    /// and it stays in place for later awaits until replaced.
    /// </summary>
    private CancellationToken __cancellationToken;
    /// <summary>
    /// The one pending consumer continuation, or null when nobody waits; dispatchers clear it under
    /// the lock before running it, so a later notification finds nothing to wake.
    /// </summary>
    private Action __continuation;
    private CancellationTokenRegistration __registration;
    private readonly Queue<T> __queue;
    private bool __disposed;
    /// <summary>
    /// An exception caught while storing or dispatching a continuation; GetResult rethrows it
    /// wrapped in InvalidOperationException.
    /// </summary>
    private Exception __error;

    #region Public methods

    /// <summary>
    /// Constructs a new instance of the <see cref="AwaitableQueue{T}" /> class.
    /// </summary>
    public AwaitableQueue()
        : this(false)
    {
    }

    /// <summary>
    /// Constructs a new instance of the <see cref="AwaitableQueue{T}" /> class.
    /// </summary>
    /// <param name="synchronousContinuations"><c>true</c> to run continuations synchronously; otherwise,
    /// <c>false</c> to queue them to the thread pool.</param>
    public AwaitableQueue(bool synchronousContinuations)
    {
        this.synchronousContinuations = synchronousContinuations;

        __error = null;
        __continuation = null;
        __cancellationToken = CancellationToken.None;
        __disposed = false;
        __queue = new Queue<T>();
    }

    public void Enqueue(T item)
    {
        ThrowIfDisposed();

        __Add(item);
    }

    public Task EnqueueAsync(T item)
    {
        ThrowIfDisposed();

        __Add(item);

        // The item is already queued when this returns, so an already completed task is handed
        // back.
        return CompletedTasks.Completed;
    }

    public async Task<T> DequeueAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // Awaiting the instance drives GetAwaiter, IsCompleted, OnCompleted and GetResult below;
        // with items present, the value is dequeued without suspending.
        return await this.WithCancellation(cancellationToken);
    }

    /// <summary>
    /// Prepare a cancellation token for use with <see cref="DequeueAsync"/>.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public AwaitableQueue<T> WithCancellation(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // The token is stored in a field because the awaiter members take no arguments.
        this.__cancellationToken = cancellationToken;
        return this;
    }

    public T[] ToArray()
    {
        ThrowIfDisposed();

        lock (__queue)
        {
            return __queue.ToArray();
        }
    }

    #endregion

    #region Protected methods

    protected void ThrowIfDisposed()
    {
        if (__disposed)
        {
            throw new ObjectDisposedException("SimpleAsyncProducerConsumerCollection");
        }
    }

    /// <summary>
    /// Adds an element to the collection.
    /// </summary>
    /// <param name="item">The element to add to the collection.</param>
    private void __Add(T item)
    {
        __Notify(this, item, enqueue: true);
    }

    #endregion

    #region INotifyCompletion implementation

    /// <summary>
    /// Gets the awaiter for this collection.
    /// </summary>
    /// <returns>The AwaitableQueue object.</returns>
    public AwaitableQueue<T> GetAwaiter()
    {
        return this;
    }

    /// <summary>
    /// Gets a value indicating whether the collection is occupied (i.e. non-empty).
    /// </summary>
    public bool HasItems
    {
        get
        {
            ThrowIfDisposed();

            lock (__queue)
            {
                return __queue.Count > 0;
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether an element can be taken without waiting.
    /// </summary>
    public bool IsCompleted
    {
        // When this is true, the await pattern skips OnCompleted and calls GetResult directly.
        get { return HasItems; }
    }

    /// <summary>
    /// Takes an element off the collection, if available.
    /// </summary>
    /// <returns>The collection element.</returns>
    public T GetResult()
    {
        ThrowIfDisposed();

        try
        {
            lock (__queue)
            {
                // A recorded error takes precedence over both cancellation and queued items.
                if (__error != null)
                {
                    throw new InvalidOperationException(__operationFailed, __error);
                }

                // A consumer woken by the cancellation callback ends here with
                // OperationCanceledException instead of dequeuing.
                __cancellationToken.ThrowIfCancellationRequested();

                return __Dequeue();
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
            // This runs on success and on failure, so a stored error is reported to one GetResult
            // call only.
            __error = null;

            // A registration exists only if OnCompleted registered one for a cancelable token.
            if (__cancellationToken.CanBeCanceled)
            {
                __registration.Dispose();
            }
        }
    }

    public void OnCompleted(Action continuation)
    {
        ThrowIfDisposed();

        var synchronous = false;
        lock (__queue)
        {
            // This check lets the consumer run at once if an item arrived after IsCompleted
            // returned false.
            if (__queue.Count > 0)
            {
                synchronous = true;
            }
        }

        if (synchronous)
        {
            continuation();
        }
        else
        {
            // Storing the continuation and registering happen under the lock __Notify uses, so an
            // enqueue never reads __continuation midway.
            lock (__queue)
            {
                try
                {
                    __continuation = continuation;

                    if (__cancellationToken.CanBeCanceled)
                    {
                        // If the token is already cancelled, Register invokes the callback on this
                        // thread; its __Notify re-enters this lock, which Monitor allows, and
                        // wakes the continuation just stored.
                        __registration = __cancellationToken.Register(
                            __cancellationCallback, this);
                    }
                }
                catch (Exception error)
                {
                    // The failure is saved rather than thrown, so the consumer receives it from
                    // GetResult.
                    __error = error;
                }
            }

            // If an item was enqueued between the first check and the store, that enqueue saw no
            // continuation; this recheck finds the item and dispatches the consumer itself.
            __Notify(this, default(T), enqueue: false);
        }
    }

    private static void __Notify(AwaitableQueue<T> self, T item, bool enqueue)
    {
        Action localContinuation = null;
        try
        {
            lock (self.__queue)
            {
                var synchronous = false;
                try
                {
                    // Example: a consumer waits on an empty queue and Enqueue(5) runs; synchronous
                    // is true, the count becomes 1, the return is skipped, finally clears
                    // __continuation, and the consumer's GetResult receives 5.
                    synchronous = (self.__continuation != null) && (self.__queue.Count > 0 || enqueue);
                    localContinuation = self.__continuation;
                    if (enqueue)
                    {
                        self.__queue.Enqueue(item);
                    }

                    // With nothing to wake, or nothing yet to hand over on the recheck, the
                    // continuation stays stored.
                    if (localContinuation == null || self.__queue.Count == 0)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    synchronous = true;
                    throw;
                }
                finally
                {
                    // Clears the continuation when it is about to be dispatched, including when an
                    // exception set synchronous to true.
                    if (synchronous)
                    {
                        self.__continuation = null;
                    }
                }
            }

            if (self.synchronousContinuations)
            {
                // Nulling localContinuation first keeps the catch below from queuing this
                // continuation again if it throws.
                var lc = localContinuation;
                localContinuation = null;
                lc();
            }
            else
            {
                ThreadPool.QueueUserWorkItem(AwaitableQueue<T>.__invokeCallback, localContinuation);
            }
        }
        catch (Exception error)
        {
            // The continuation is still dispatched, so the waiting consumer wakes and sees the
            // error from GetResult.
            self.__error = error;

            if (localContinuation != null)
            {
                ThreadPool.QueueUserWorkItem(AwaitableQueue<T>.__invokeCallback, localContinuation);
            }
        }
    }

    /// <summary>
    /// Dequeues a value from the collection.
    /// </summary>
    /// <returns>The collection element.</returns>
    private T __Dequeue()
    {
        return __queue.Dequeue();
    }

    private static readonly WaitCallback __invokeCallback = c => { ((Action)c)(); };

    /// <summary>
    /// The queue itself is passed as state, so this one static delegate serves every instance.
    /// </summary>
    private static readonly Action<object> __cancellationCallback = s =>
    {
        __Notify((AwaitableQueue<T>)s);
    };

    /// <summary>
    /// Wakes a stored continuation whatever the queue holds; unlike the enqueue overload, an inline
    /// run happens while the lock is held.
    /// </summary>
    private static void __Notify(AwaitableQueue<T> self)
    {
        Action localContinuation = null;
        try
        {
            lock (self.__queue)
            {
                var synchronous = false;
                try
                {
                    synchronous = self.__continuation != null;
                    localContinuation = self.__continuation;

                    if (localContinuation == null)
                    {
                        return;
                    }

                    self.__continuation = null;
                    synchronous = false;

                    if (self.synchronousContinuations)
                    {
                        var lc = localContinuation;
                        localContinuation = null;
                        lc();
                    }
                    else
                    {
                        ThreadPool.QueueUserWorkItem(AwaitableQueue<T>.__invokeCallback, localContinuation);
                    }
                }
                finally
                {
                    if (synchronous)
                    {
                        self.__continuation = null;
                    }
                }
            }
        }
        catch (Exception error)
        {
            self.__error = error;

            if (localContinuation != null)
            {
                ThreadPool.QueueUserWorkItem(AwaitableQueue<T>.__invokeCallback, localContinuation);
            }
        }
    }

    #endregion

    #region IDisposable implementation

    /// <summary>
    /// Releases resources used by the <see cref="AwaitableQueue{T}" />.
    /// </summary>
    public void Dispose()
    {
        if (!__disposed)
        {
            // The registration is disposed through FuncUtils.WithExceptionGuard before the
            // instance is marked disposed.
            FuncUtils.WithExceptionGuard(__DisposeRegistration);

            __disposed = true;
        }
    }

    private void __DisposeRegistration()
    {
        __registration.Dispose();
    }

    #endregion
}
