using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Extensions for transitioning a TaskCompletionSource into a final state.
/// </summary>
static internal class TaskCompletionExtensions
{
    /// <summary>
    /// The message used when a Set* call finds the task already in a final state, or finds another
    /// transition for the same task already pending.
    /// </summary>
    public const string AlreadyCompletedMessage = "An attempt was made to transition a task to a final state when it had already completed.";

    /// <summary>
    /// The number of pending transitions per TCS task, keyed by task id.
    /// </summary>
    private static readonly ConcurrentDictionary<int, int> _transferredTcsCollection =
        new ConcurrentDictionary<int, int>();

    /// <summary>
    /// The first pending transition for a task id starts the count at 1.
    /// </summary>
    private static readonly Func<int, int> _addValueFactory = taskId => 1;

    /// <summary>
    /// Each later transition for the same task id raises the count by one.
    /// </summary>
    private static readonly Func<int, int, int> _updateValueFactory = (taskId, count) => count + 1;

    /// <summary>
    /// Cached delegates, created once, so that each call does not allocate a new closure for the
    /// dictionary or the thread pool.
    /// </summary>
    private static readonly WaitCallback _executeCallback = state =>
    {
        var entry = (CompletionOperationBase)state;
        try
        {
            entry.Execute();
        }
        finally
        {
            entry.Release();
        }
    };

    #region TrySetResult

    /// <summary>
    /// Transitions the underlying Task into the TaskStatus.RanToCompletion state.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="taskCompletionSource">The task completion source.</param>
    /// <param name="result">The result value with which to complete the Task.</param>
    /// <returns>Returns true if the operation was successful; otherwise return false.</returns>
    public static bool TrySetResult<TResult>(
        this TaskCompletionSource<TResult> taskCompletionSource,
        TResult result)
    {
        // The null check runs before an entry is taken from the pool, so a null argument never
        // leaves an entry outstanding.
        if (taskCompletionSource == null)
            throw new ArgumentNullException(nameof(taskCompletionSource));

        return TryTransitionToFinalStateWithPreWait(
            CompletionOperationBase.CreateSetResult(taskCompletionSource, result), false);
    }

    /// <summary>
    /// Transitions the underlying Task into the TaskStatus.RanToCompletion state.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="taskCompletionSource">The task completion source.</param>
    /// <param name="result">The result value with which to complete the Task.</param>
    public static void SetResult<TResult>(
        this TaskCompletionSource<TResult> taskCompletionSource,
        TResult result)
    {
        if (taskCompletionSource == null)
            throw new ArgumentNullException(nameof(taskCompletionSource));

        TryTransitionToFinalStateWithPreWait(
            CompletionOperationBase.CreateTrySetResult(taskCompletionSource, result), true);
    }
    #endregion

    #region TrySetException

    /// <summary>
    /// Transitions the underlying Task into the TaskStatus.Faulted state.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="taskCompletionSource">The task completion source.</param>
    /// <param name="exception">The exception with which to complete the Task.</param>
    /// <returns>Returns true if the operation was successful; otherwise return false.</returns>
    public static bool TrySetException<TResult>(
        this TaskCompletionSource<TResult> taskCompletionSource,
        Exception exception)
    {
        if (taskCompletionSource == null)
            throw new ArgumentNullException(nameof(taskCompletionSource));

        return TryTransitionToFinalStateWithPreWait(
            CompletionOperationBase.CreateTrySetException(taskCompletionSource, exception), false);
    }

    /// <summary>
    /// Transitions the underlying Task into the TaskStatus.Faulted state.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="taskCompletionSource">The task completion source.</param>
    /// <param name="exception">The exception with which to complete the Task.</param>
    public static void SetException<TResult>(
        this TaskCompletionSource<TResult> taskCompletionSource,
        Exception exception)
    {
        if (taskCompletionSource == null)
            throw new ArgumentNullException(nameof(taskCompletionSource));

        TryTransitionToFinalStateWithPreWait(
            CompletionOperationBase.CreateSetException(taskCompletionSource, exception), true);
    }

    /// <summary>
    /// Transitions the underlying Task into the TaskStatus.Faulted state.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="taskCompletionSource">The task completion source.</param>
    /// <param name="exceptions">The exceptions with which to complete the Task.</param>
    /// <returns>Returns true if the operation was successful; otherwise return false.</returns>
    public static bool TrySetExceptions<TResult>(
        this TaskCompletionSource<TResult> taskCompletionSource,
        IEnumerable<Exception> exceptions)
    {
        if (taskCompletionSource == null)
            throw new ArgumentNullException(nameof(taskCompletionSource));

        return TryTransitionToFinalStateWithPreWait(
            CompletionOperationBase.CreateTrySetExceptions(taskCompletionSource, exceptions), false);
    }

    /// <summary>
    /// Transitions the underlying Task into the TaskStatus.Faulted state.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="taskCompletionSource">The task completion source.</param>
    /// <param name="exceptions">The exceptions with which to complete the Task.</param>
    public static void SetExceptions<TResult>(
        this TaskCompletionSource<TResult> taskCompletionSource,
        IEnumerable<Exception> exceptions)
    {
        if (taskCompletionSource == null)
            throw new ArgumentNullException(nameof(taskCompletionSource));

        TryTransitionToFinalStateWithPreWait(
            CompletionOperationBase.CreateSetExceptions(taskCompletionSource, exceptions), true);
    }
    #endregion

    #region TrySetCanceled

    /// <summary>
    /// Transitions the underlying Task into the TaskStatus.Canceled state.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="taskCompletionSource">The task completion source.</param>
    /// <returns>Returns true if the operation was successful; otherwise return false.</returns>
    public static bool TrySetCanceled<TResult>(
        this TaskCompletionSource<TResult> taskCompletionSource)
    {
        if (taskCompletionSource == null)
            throw new ArgumentNullException(nameof(taskCompletionSource));

        return TryTransitionToFinalStateWithPreWait(
            CompletionOperationBase.CreateTrySetCanceled(taskCompletionSource), false);
    }

    /// <summary>
    /// Transitions the underlying Task into the TaskStatus.Canceled state.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="taskCompletionSource">The task completion source.</param>
    public static void SetCanceled<TResult>(
        this TaskCompletionSource<TResult> taskCompletionSource)
    {
        if (taskCompletionSource == null)
            throw new ArgumentNullException(nameof(taskCompletionSource));

        TryTransitionToFinalStateWithPreWait(
            CompletionOperationBase.CreateSetCanceled(taskCompletionSource), true);
    }
    #endregion

    #region SetFromTask

    /// <summary>
    /// Transitions the underlying Task into a final state
    /// with state and result derived from the specified task.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <typeparam name="TSourceResult">The type of the specified task's result.</typeparam>
    /// <param name="taskCompletionSource">The task completion source.</param>
    /// <param name="sourceTask">The completed task of the same type whose state and result to use to complete the TaskCompletionSource.</param>
    public static void TrySetFromResultTask<TResult, TSourceResult>(
        this TaskCompletionSource<TResult> taskCompletionSource, Task<TSourceResult> sourceTask)
        where TSourceResult : TResult
    {
        if (taskCompletionSource == null)
            throw new ArgumentNullException("tcs");

        if (sourceTask == null)
            throw new ArgumentNullException(nameof(sourceTask));

        // Only a task that has already completed is accepted, because its state and result are
        // read straight away without waiting.
        if (!sourceTask.IsCompleted)
            throw new ArgumentException(nameof(sourceTask));

        // When the source task is neither faulted nor canceled it ran to completion, so reading
        // Result here does not block.
        if (!TryTransitionToFinalState(taskCompletionSource, sourceTask))
            taskCompletionSource.TrySetResult( sourceTask.Result);
    }

    /// <summary>
    /// Transitions the underlying Task into a final state
    /// with state and result derived from the specified task.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="taskCompletionSource">The task completion source.</param>
    /// <param name="sourceTask">The completed task whose state and result to use to complete the TaskCompletionSource.</param>
    public static void TrySetFromTask<TResult>(
        this TaskCompletionSource<TResult> taskCompletionSource, Task sourceTask)
    {
        if (taskCompletionSource == null)
            throw new ArgumentNullException("tcs");

        if (sourceTask == null)
            throw new ArgumentNullException(nameof(sourceTask));

        if (!sourceTask.IsCompleted)
            throw new ArgumentException(nameof(sourceTask));

        // A non-generic source task carries no value, so success is passed on as the default of
        // TResult.
        if (!TryTransitionToFinalState(taskCompletionSource, sourceTask))
            taskCompletionSource.TrySetResult(default(TResult));
    }

    /// <summary>
    /// Transitions the underlying Task into the faulted or canceled state
    /// when the specified task ended in that state.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="taskCompletionSource">The task completion source.</param>
    /// <param name="sourceTask">The completed task whose state and result to use to complete the TaskCompletionSource.</param>
    /// <returns>true if the specified task was faulted or canceled and that state was applied;
    /// false if the specified task ran to completion.</returns>
    private static bool TryTransitionToFinalState<TResult>(
        this TaskCompletionSource<TResult> taskCompletionSource, Task sourceTask)
    {
        // Faulted is tested before canceled. The two states are exclusive, so the order only
        // decides which property is read first.
        var sourceTaskIsFaulted = sourceTask.IsFaulted;

        if (sourceTaskIsFaulted)
        {
            // The inner exceptions are passed on rather than the AggregateException itself, so the
            // target task is not wrapped one level deeper.
            taskCompletionSource.TrySetException(sourceTask.Exception.InnerExceptions);
            return true;
        }

        var bSoureTaskIsCanceled = sourceTask.IsCanceled;

        if (bSoureTaskIsCanceled)
        {
            taskCompletionSource.TrySetCanceled();
            return true;
        }

        // false means the source task ran to completion and the caller has to supply the result.
        return false;
    }

    #endregion

    /// <summary>
    /// Blocks the caller until the task reaches a final state, with the state change itself run on
    /// a thread-pool thread. Returns true only for the caller that queued the change; any other
    /// caller gets false, or an InvalidOperationException when throwIfFailed is set.
    /// </summary>
    private static bool TryTransitionToFinalStateWithPreWait<TResult>(
        CompletionOperation<TResult> transitEntry,
        bool throwIfFailed)
    {
        var taskCompletionSource = transitEntry.TaskSource;
        var taskId = taskCompletionSource.Task.Id;
        // AddOrUpdate returns the count after this call, so only the caller that finds no entry
        // for the task id sees 1 and becomes the one that queues the completion; every later or
        // concurrent caller sees 2 or more and only waits.
        var isFirstTransition = _transferredTcsCollection.AddOrUpdate(taskId, _addValueFactory, _updateValueFactory) == 1;
        // A task that already finished before the first caller arrived is never queued, so the
        // call ends up on the "already completed" path below.
        var transitionQueued = isFirstTransition && !taskCompletionSource.Task.IsCompleted;
        var entryHandedOff = false;

        try
        {
            if (transitionQueued)
            {
                ThreadPoolHelper.QueueSafe(_executeCallback, transitEntry);
                entryHandedOff = true;
            }

            // Wait for the task to complete
            taskCompletionSource.Task.Wait();
        }
        catch (Exception exp)
        {
            TraceException(exp);
        }
        finally
        {
            // An entry that was queued goes back to the pool from the callback once it has run;
            // every other entry goes back here. It must not be touched after this point.
            if (!entryHandedOff)
                transitEntry.Release();

            // Only the caller that added the key removes it, and only once the task has completed,
            // so the counter stays in place for the whole time other callers may still be
            // arriving.
            if (isFirstTransition)
                _transferredTcsCollection.TryRemove(taskId, out _);
        }

        // Returns true for the queuing caller even when the queued Try* call returned false,
        // because the result of Execute is not read here.
        if (transitionQueued)
            return true;
        
        if(throwIfFailed)
            throw new InvalidOperationException(AlreadyCompletedMessage);
        
        return false; 
    }

    private static void TraceException(Exception exception)
    {
    }

    /// <summary>
    /// Non-generic base, so the thread-pool callback can run an entry without knowing its result
    /// type.
    /// </summary>
    private abstract class CompletionOperationBase
    {
        /// <summary>
        /// Unset is the value after Reset. Execute rejects it, so an entry has to be given a kind
        /// before it is queued.
        /// </summary>
        public enum OperationKind
        {
            Unset = 0x00,
            TrySetResult = 0x01,
            SetResult = 0x02,
            TrySetException = 0x03,
            SetException = 0x04,
            TrySetExceptions = 0x05,
            SetExceptions = 0x06,
            TrySetCanceled = 0x07,
            SetCanceled = 0x08
        }

        public abstract bool Execute();
        
        public abstract void Reset();
        public abstract void Release();

        #region Static Operation Routines

        public static CompletionOperation<TResult> CreateSetResult<TResult>(
            TaskCompletionSource<TResult> tcs,
            TResult result)
        {
            var entry = GetFreeObject(tcs);
            entry.Result = result;
            entry.Kind = OperationKind.TrySetResult;
            return entry;
        }

        public static CompletionOperation<TResult> CreateTrySetResult<TResult>(
            TaskCompletionSource<TResult> tcs,
            TResult result)
        {
            var entry = GetFreeObject(tcs);
            entry.Result = result;
            entry.Kind = OperationKind.SetResult;
            return entry;
        }

        public static CompletionOperation<TResult> CreateTrySetException<TResult>(
            TaskCompletionSource<TResult> tcs,
            Exception exception)
        {
            var entry = GetFreeObject(tcs);
            entry.Exception = exception;
            entry.Kind = OperationKind.TrySetException;
            return entry;
        }

        public static CompletionOperation<TResult> CreateSetException<TResult>(
            TaskCompletionSource<TResult> tcs,
            Exception exception)
        {
            var entry = GetFreeObject(tcs);
            entry.Exception = exception;
            entry.Kind = OperationKind.SetException;
            return entry;
        }

        public static CompletionOperation<TResult> CreateTrySetExceptions<TResult>(
            TaskCompletionSource<TResult> tcs,
            IEnumerable<Exception> exceptions)
        {
            var entry = GetFreeObject(tcs);
            entry.Exceptions = exceptions;
            entry.Kind = OperationKind.TrySetExceptions;
            return entry;
        }

        public static CompletionOperation<TResult> CreateSetExceptions<TResult>(
            TaskCompletionSource<TResult> tcs,
            IEnumerable<Exception> exceptions)
        {
            var entry = GetFreeObject(tcs);
            entry.Exceptions = exceptions;
            entry.Kind = OperationKind.SetExceptions;
            return entry;
        }

        public static CompletionOperation<TResult> CreateTrySetCanceled<TResult>(
            TaskCompletionSource<TResult> tcs)
        {
            var entry = GetFreeObject(tcs);
            entry.Kind = OperationKind.TrySetCanceled;
            return entry;
        }

        public static CompletionOperation<TResult> CreateSetCanceled<TResult>(
            TaskCompletionSource<TResult> tcs)
        {
            var entry = GetFreeObject(tcs);
            entry.Kind = OperationKind.SetCanceled;
            return entry;
        }

        private static CompletionOperation<TResult> GetFreeObject<TResult>(
            TaskCompletionSource<TResult> tcs)
        {
            // Every entry taken here has to be handed back through Release, which
            // TryTransitionToFinalStateWithPreWait or the queued callback does.
            var entry = CompletionOperation<TResult>.Pool.Allocate();
            entry.TaskSource = tcs;
            return entry;
        }

        protected CompletionOperationBase()
        {
        }
        #endregion
    }

    private class CompletionOperation<TResult> : CompletionOperationBase
    {
        /// <summary>
        /// The pool is static per closed generic type, so each TResult has its own pool of 10
        /// entries.
        /// </summary>
        private static readonly ObjectPool<CompletionOperation<TResult>> m_pool =
            new ObjectPool<CompletionOperation<TResult>>(
                10,
                () => new CompletionOperation<TResult>(),
                entry => entry.Reset(),
                entry => { });

        private TaskCompletionSource<TResult> m_tcs;
        private TResult m_result;
        private OperationKind m_operation;
        private Exception m_exception;
        private IEnumerable<Exception> m_exceptions;

        public TaskCompletionSource<TResult> TaskSource
        {
            get => m_tcs;
            set => m_tcs = value;
        }
        public TResult Result
        {
            get => m_result;
            set => m_result = value;
        }
        public OperationKind Kind
        {
            get => m_operation;
            set => m_operation = value;
        }
        public static ObjectPool<CompletionOperation<TResult>> Pool
        {
            get { return m_pool; }
        }
        public Exception Exception
        {
            get => m_exception;
            set => m_exception = value;
        }
        public IEnumerable<Exception> Exceptions
        {
            get => m_exceptions;
            set => m_exceptions = value;
        }

        /// <summary>
        /// Runs on a thread-pool thread. The Set* kinds throw if the task is already final, and
        /// they return false even when they succeed.
        /// </summary>
        public override bool Execute()
        {
            switch(m_operation)
            {
                case OperationKind.TrySetResult:
                    return m_tcs.TrySetResult(m_result);

                case OperationKind.SetResult:
                    m_tcs.SetResult(m_result);
                    return false;

                case OperationKind.TrySetException:
                    return m_tcs.TrySetException(m_exception);

                case OperationKind.SetException:
                    m_tcs.SetException(m_exception);
                    return false;

                case OperationKind.TrySetExceptions:
                    return m_tcs.TrySetException(m_exceptions);

                case OperationKind.SetExceptions:
                    m_tcs.SetException(m_exceptions);
                    return false;

                case OperationKind.TrySetCanceled:
                    return m_tcs.TrySetCanceled();

                case OperationKind.SetCanceled:
                    m_tcs.SetCanceled();
                    return false;

                // Reached for Unset, which means an entry that was reset or never filled in was
                // queued.
                default:
                    throw new InvalidOperationException("Invalid operation.");
            }
        }

        /// <summary>
        /// Clears every reference, so a pooled entry does not keep the task source, result or
        /// exceptions alive while it waits to be reused.
        /// </summary>
        public override void Reset()
        {
            m_operation = OperationKind.Unset;
            m_tcs = null;
            m_result = default(TResult);
            m_exceptions = null;
            m_exception = null;
        }
        /// <summary>
        /// After this call the entry may be handed to another caller at once, so its fields cannot
        /// be relied on any more.
        /// </summary>
        public override void Release()
        {
            m_pool.Release(this);
        }
    }
}
