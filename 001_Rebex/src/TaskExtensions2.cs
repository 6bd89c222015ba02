/*
 * Blocks on tasks and surfaces their first failure directly, chains continuations on the default
 * scheduler with child attachment denied, composes tasks query-style, and wraps a task so it fails
 * on a timeout or cancels with a token. The timeout wrappers race the source task against a delay.
 * A TaskCompletionSource carries the delay's CancellationTokenSource as its AsyncState, and shared
 * static callbacks read it back, so whichever side ends first settles the result and the task side
 * stops the delay. The cancellation wrappers register on the token and dispose that registration
 * once the source ends.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Required for fluency but generates false positives")]
[DebuggerStepThrough]
internal static class TaskExtensions2 {
  /// <summary>
  /// Reading Result is safe here because WaitUnwrapped has already confirmed the task ran to
  /// completion; a faulted or canceled task makes WaitUnwrapped throw first.
  /// </summary>
  public static T GetResultAfterWait<T>(this Task<T> task) {
    WaitUnwrapped(task);
    return task.Result;
  }

  /// <summary>
  /// On timeout the out value is default(T). For example, a Task&lt;int&gt; still running after 100
  /// ms gives false and 0. A faulted or canceled task throws from TryWait instead of returning
  /// false.
  /// </summary>
  public static bool TryGetResult<T>(this Task<T> task, int millisecondsTimeout, out T result) {
    if (TryWait(task, millisecondsTimeout)) {
      result = task.Result;
      return true;
    }

    result = default(T);
    return false;
  }

  /// <summary>
  /// Wait wraps a fault or cancellation in an AggregateException; its first inner exception is
  /// handed to ExceptionDispatcher.Throw, falling back to the aggregate when there is no inner one.
  /// </summary>
  public static void WaitUnwrapped(this Task task) {
    try {
      task.Wait();
    } catch (AggregateException aggregateException) {
      var exception = aggregateException.InnerException ?? aggregateException;
      ExceptionDispatcher.Throw(exception);
    }

    // Runs only when the catch did not leave the method, and turns any status other than
    // RanToCompletion into an InvalidOperationException.
    EnsureRanToCompletion(task);
  }

  /// <summary>
  /// millisecondsTimeout follows Task.Wait: -1 waits indefinitely and 0 just checks the current
  /// state.
  /// </summary>
  public static bool TryWait(this Task task, int millisecondsTimeout) {
    try {
      if (!task.Wait(millisecondsTimeout))
        return false;
    } catch (AggregateException aggregateException) {
      var exception = aggregateException.InnerException ?? aggregateException;
      ExceptionDispatcher.Throw(exception);
    }

    EnsureRanToCompletion(task);
    return true;
  }

  /// <summary>
  /// The option is always None here; ContinueWithCore adds DenyChildAttach and the default
  /// scheduler.
  /// </summary>
  public static Task ContinueWithNoAttach(this Task task, Action<Task> continuation) {
    if (task == null)
      throw new ArgumentNullException(nameof(task));
    if (continuation == null)
      throw new ArgumentNullException(nameof(continuation));

    return ContinueWithCore(task, continuation, CancellationToken.None, TaskContinuationOptions.None);
  }

  /// <summary>
  /// State is passed through ContinueWith, so cached static delegates can be reused without
  /// capturing locals; the timeout wrappers rely on this.
  /// </summary>
  public static Task ContinueWithState(this Task task, Action<Task, object> continuation, object state) {
    if (task == null)
      throw new ArgumentNullException(nameof(task));
    if (continuation == null)
      throw new ArgumentNullException(nameof(continuation));

    // The continuation carries no OnlyOn option, so it runs whether the antecedent succeeded,
    // faulted or was canceled.
    return task.ContinueWith(continuation, state, CancellationToken.None, TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default);
  }

  public static Task<TResult> ContinueWithFunc<TResult>(this Task task, Func<Task, TResult> continuation) {
    if (task == null)
      throw new ArgumentNullException(nameof(task));
    if (continuation == null)
      throw new ArgumentNullException(nameof(continuation));

    return ContinueWithFuncCore(task, continuation, CancellationToken.None, TaskContinuationOptions.None);
  }

  public static Task<TResult> ContinueWithResultFunc<TSource, TResult>(this Task<TSource> task, Func<Task<TSource>, TResult> continuation) {
    if (task == null)
      throw new ArgumentNullException(nameof(task));
    if (continuation == null)
      throw new ArgumentNullException(nameof(continuation));

    return ContinueWithResultFuncCore(task, continuation, CancellationToken.None, TaskContinuationOptions.None);
  }

  public static Task<T> WrapInTask<T>(this T value) => CompletedTasks.FromResult(value);

  public static Task AsTask(this Task task) => task;

  /// <summary>
  /// Rethrows the first inner exception object itself, so callers catch its original type rather
  /// than AggregateException.
  /// </summary>
  public static void WaitRethrowFirst(this Task task) {
    try {
      task.Wait();
    } catch (AggregateException aggregateException) {
      throw aggregateException.InnerExceptions.First();
    }
  }

  /// <summary>
  /// Arguments are checked in this non-async method so bad arguments throw at the call instead of
  /// faulting the returned task.
  /// </summary>
  public static Task<TResult> SelectAsync<TSource, TResult>(this Task<TSource> sourceTask, Func<TSource, TResult> selectFunc) {
    if (sourceTask == null)
      throw new ArgumentNullException(nameof(sourceTask));
    if (selectFunc == null)
      throw new ArgumentNullException(nameof(selectFunc));

    return SelectAsyncImpl(sourceTask, selectFunc);
  }

  public static async Task<TResult> SelectAsyncImpl<TSource, TResult>(this Task<TSource> sourceTask, Func<TSource, TResult> selectFunc) {
    // ConfigureAwait(false) keeps the continuation off any captured synchronization context.
    return selectFunc(await sourceTask.ConfigureAwait(false));
  }

  public static Task<TResult> SelectManyAsync<TSource, TResult>(this Task<TSource> sourceTask, Func<TSource, Task<TResult>> selectManyFunc) {
    if (sourceTask == null)
      throw new ArgumentNullException(nameof(sourceTask));
    if (selectManyFunc == null)
      throw new ArgumentNullException(nameof(selectManyFunc));

    return SelectManyAsyncImpl(sourceTask, selectManyFunc);
  }

  public static async Task<TResult> SelectManyAsyncImpl<TSource, TResult>(this Task<TSource> sourceTask, Func<TSource, Task<TResult>> selectManyFunc) {
    return await selectManyFunc(await sourceTask.ConfigureAwait(false)).ConfigureAwait(false);
  }

  /// <summary>
  /// Nests two binds. For example, with a source of 2, an inner task yielding 3 and a projection
  /// that adds them, the result task yields 5; projectionFunc still sees the outer value through
  /// the closure.
  /// </summary>
  public static Task<TResult> SelectManyWithProjection<TSource, TInner, TResult>(this Task<TSource> sourceTask, Func<TSource, Task<TInner>> selectManyFunc, Func<TSource, TInner, TResult> projectionFunc) {
    if (sourceTask == null)
      throw new ArgumentNullException(nameof(sourceTask));
    if (selectManyFunc == null)
      throw new ArgumentNullException(nameof(selectManyFunc));
    if (projectionFunc == null)
      throw new ArgumentNullException(nameof(projectionFunc));

    return SelectManyAsync(sourceTask, sourceValue =>
      SelectManyAsync(selectManyFunc(sourceValue), innerValue => WrapInTask(projectionFunc(sourceValue, innerValue))));
  }

  public static Task<TResult> SelectManyAsyncOverload<TSource, TResult>(this Task<TSource> sourceTask, Func<TSource, Task<TResult>> selectManyFunc) =>
    SelectManyAsync(sourceTask, selectManyFunc);

  public static Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout) {
    if (task == null)
      throw new ArgumentNullException(nameof(task));
    // An already finished task needs no race and is returned as-is.
    if (task.IsCompleted)
      return task;

    var cts = new CancellationTokenSource();
    // The token source is stored as the completion source's AsyncState, so the callbacks can reach
    // it without a closure.
    var tcs = new TaskCompletionSource<T>(cts);
    ContinueWithState(task, ResultCallbacks<T>.ResultCallback, tcs);
    // The timeout is truncated to whole milliseconds, so 2.5 s becomes a 2500 ms delay. The delay
    // shares the token that ResultCallback cancels once the task finishes.
    ContinueWithState(CompletedTasks.Delay((int)timeout.TotalMilliseconds, cts.Token), ResultCallbacks<T>.TimeoutExceptionCallback, tcs);
    return tcs.Task;
  }

  public static Task WithTimeout2(this Task task, TimeSpan timeout) {
    if (task == null)
      throw new ArgumentNullException(nameof(task));
    if (task.IsCompleted)
      return task;

    var cts = new CancellationTokenSource();
    var tcs = new TaskCompletionSource<object>(cts);
    ContinueWithState(task, CompleteAndCancelCallback, tcs);
    ContinueWithState(CompletedTasks.Delay((int)timeout.TotalMilliseconds, cts.Token), TimeoutCallback, tcs);
    return tcs.Task;
  }

  public static Task<T> WithTimeoutMilliseconds<T>(this Task<T> task, int milliseconds) {
    if (milliseconds < -1)
      throw new ArgumentOutOfRangeException(nameof(milliseconds));

    // Converting to a TimeSpan and back preserves the value: 1500 becomes 1.5 s and then 1500 ms
    // again, and -1 passes through as an infinite delay.
    var timeout = new TimeSpan(0, 0, 0, 0, milliseconds);
    return WithTimeout(task, timeout);
  }

  public static Task WithTimeoutMilliseconds2(this Task task, int milliseconds) {
    if (milliseconds < -1)
      throw new ArgumentOutOfRangeException(nameof(milliseconds));

    var timeout = new TimeSpan(0, 0, 0, 0, milliseconds);
    return WithTimeout2(task, timeout);
  }

  public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken) {
    if (task == null)
      throw new ArgumentNullException(nameof(task));
    // A default token can never be canceled, so the task is returned unwrapped.
    if (task.IsCompleted || cancellationToken.Equals(CancellationToken.None))
      return task;

    // An already canceled token throws synchronously rather than returning a canceled task.
    cancellationToken.ThrowIfCancellationRequested();

    var completionSource = new TaskCompletionSource<T>();
    // Canceling the token makes the returned task canceled even while the source task keeps
    // running.
    var registration = cancellationToken.Register(CancelCallbackHolder<T>.CancelCallback, completionSource);
    // Disposing the registration once the source ends stops the token from holding the completion
    // source. Unit.Default is returned only because ContinueWithResultFunc needs a Func.
    ContinueWithResultFunc(task, t => {
      registration.Dispose();
      completionSource.DoTrySetResultFrom(t);
      return Unit.Default;
    });
    return completionSource.Task;
  }

  public static Task WithCancellation2(this Task task, CancellationToken cancellationToken) {
    if (task == null)
      throw new ArgumentNullException(nameof(task));
    if (task.IsCompleted || cancellationToken.Equals(CancellationToken.None))
      return task;

    cancellationToken.ThrowIfCancellationRequested();

    var completionSource = new TaskCompletionSource<object>();
    var registration = cancellationToken.Register(CancelCallbackHolder<object>.CancelCallback, completionSource);
    ContinueWithNoAttach(task, t => {
      registration.Dispose();
      completionSource.DoTrySetResultFrom(t);
    });
    return completionSource.Task;
  }

  private static Task ContinueWithCore(Task task, Action<Task> continuation, CancellationToken cancellationToken, TaskContinuationOptions options) {
    // DenyChildAttach stops tasks started with AttachedToParent inside the continuation from
    // delaying its completion. Passing TaskScheduler.Default avoids running on whatever
    // TaskScheduler.Current happens to be.
    options |= TaskContinuationOptions.DenyChildAttach;
    return task.ContinueWith(continuation, cancellationToken, options, TaskScheduler.Default);
  }

  private static Task<TResult> ContinueWithFuncCore<TResult>(Task task, Func<Task, TResult> continuation, CancellationToken cancellationToken, TaskContinuationOptions options) {
    options |= TaskContinuationOptions.DenyChildAttach;
    return task.ContinueWith(continuation, cancellationToken, options, TaskScheduler.Default);
  }

  private static Task<TResult> ContinueWithResultFuncCore<TSource, TResult>(Task<TSource> task, Func<Task<TSource>, TResult> continuation, CancellationToken cancellationToken, TaskContinuationOptions options) {
    options |= TaskContinuationOptions.DenyChildAttach;
    return task.ContinueWith(continuation, cancellationToken, options, TaskScheduler.Default);
  }

  private static void EnsureRanToCompletion(this Task task) {
    // The message carries the status name, for example "Unexpected task state: Canceled".
    if (task.Status != TaskStatus.RanToCompletion)
      throw new InvalidOperationException("Unexpected task state: " + task.Status.ToString());
  }

  private static readonly Action<Task, object> CompleteAndCancelCallback = (t, s) => {
    var tcs = null as TaskCompletionSource<object>;

    try {
      tcs = (TaskCompletionSource<object>)s;

      // This is the token source handed to the TaskCompletionSource constructor in WithTimeout2.
      var cts = (CancellationTokenSource)tcs.Task.AsyncState;
      tcs.DoTrySetResultFrom(t);
      // Canceling the delay's token after copying the task's outcome lets TimeoutCallback see a
      // canceled delay rather than report a timeout. throwOnFirstException false runs every
      // registered callback before any exceptions surface.
      cts.Cancel(throwOnFirstException: false);
    } catch (Exception exception) {
      tcs?.SetException(exception);
    }
  };

  private static readonly Action<Task, object> TimeoutCallback = (t, s) => {
    var tcs = null as TaskCompletionSource<object>;

    try {
      tcs = (TaskCompletionSource<object>)s;

      // The delay continuation runs for every outcome, so a delay that ended as canceled, because
      // the task finished first, must not report a timeout.
      if (!t.IsCanceled)
        tcs.TrySetException(new TimeoutException());
    } catch (Exception exception) {
      tcs.TrySetException(exception);
    }
  };

  /// <summary>
  /// A generic nested class caches one delegate pair per T, so each WithTimeout call reuses them
  /// instead of allocating new lambdas.
  /// </summary>
  private static class ResultCallbacks<T> {
    public static readonly Action<Task, object> ResultCallback = (t, s) => {
      var c = default(Task<T>);
      var tcs = default(TaskCompletionSource<T>);
      var cts = null as CancellationTokenSource;

      try {
        c = (Task<T>)t;
        tcs = (TaskCompletionSource<T>)s;
        cts = (CancellationTokenSource)tcs.Task.AsyncState;
        // The task's outcome is copied first and the delay is stopped second, mirroring
        // CompleteAndCancelCallback for typed results.
        tcs.DoTrySetResultFrom(c);
        cts.Cancel(throwOnFirstException: false);
      } catch (Exception exception) {
        tcs.TrySetException(exception);
      }
    };

    public static readonly Action<Task, object> TimeoutExceptionCallback = (result, data) => {
      var tcs = null as TaskCompletionSource<T>;

      try {
        tcs = (TaskCompletionSource<T>)data;

        // TrySetException leaves the result alone if the task side already settled it.
        if (!result.IsCanceled)
          tcs.TrySetException(new TimeoutException());
      } catch (Exception exception) {
        tcs.TrySetException(exception);
      }
    };
  }

  /// <summary>
  /// Caching the callback per T lets Register take the completion source as state instead of
  /// allocating a closure on each call.
  /// </summary>
  private static class CancelCallbackHolder<T> {
    public static readonly Action<object> CancelCallback = s =>
      ((TaskCompletionSource<T>)s).TrySetCanceled();
  }
}
