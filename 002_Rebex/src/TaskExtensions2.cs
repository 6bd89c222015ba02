using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal static partial class TaskExtensions2
{
   /// <summary>Waits for the task to complete, unwrapping any exceptions, and returns its result.</summary>
   /// <typeparam name="T">Specifies the type of data contained in the task.</typeparam>
   /// <param name="task">The task.</param>
   /// <returns>The result of the task.</returns>
   public static T GetResultSynchronously<T>(this Task<T> task)
   {
      WaitForCompletion(task);
      return task.Result;
   }

   /// <summary>Waits for the task to complete within the given time and returns its result if it did.</summary>
   /// <typeparam name="T">Specifies the type of data contained in the task.</typeparam>
   /// <param name="task">The task.</param>
   /// <param name="millisecondsTimeout">The number of milliseconds to wait.</param>
   /// <param name="result">The result of the task, or the default value if the task hasn't completed.</param>
   /// <returns>True if the task completed in time.</returns>
   public static bool TryGetResult<T>(this Task<T> task, int millisecondsTimeout, out T result)
   {
      bool completed = TryWaitForCompletion(task, millisecondsTimeout);
      if (!completed)
      {
         // On timeout the caller gets default(T) and must rely on the return value, not on result.
         result = default;
         return false;
      }

      // The task is known to have run to completion here, so Result does not block.
      result = task.Result;
      return true;
   }

   /// <summary>Waits for the task to complete, unwrapping any exceptions.</summary>
   /// <param name="task">The task. May not be null.</param>
   public static void WaitForCompletion(this Task task)
   {
      try
      {
         task.Wait();
      }
      catch (AggregateException ex)
      {
         // Wait reports a failure wrapped in an AggregateException. The first inner exception is
         // raised in its place, and the aggregate itself is used only when it has no inner one.
         var innerException = ex.InnerException ?? ex;
         ExceptionDispatch.Rethrow(innerException);
      }

      // Reached only when Wait returned normally, and any status other than RanToCompletion is
      // reported as an error.
      CheckTaskState(task);
   }

   /// <summary>Waits for the task to complete within the given time, unwrapping any exceptions.</summary>
   /// <param name="task">The task. May not be null.</param>
   /// <param name="millisecondsTimeout">The number of milliseconds to wait.</param>
   /// <returns>True if the task completed in time.</returns>
   public static bool TryWaitForCompletion(this Task task, int millisecondsTimeout)
   {
      try
      {
         // A timeout returns false without raising, and the task keeps running.
         if (!task.Wait(millisecondsTimeout)) return false;
      }
      catch (AggregateException ex)
      {
         var innerException = ex.InnerException ?? ex;
         ExceptionDispatch.Rethrow(innerException);
      }

      CheckTaskState(task);
      return true;
   }

   /// <summary>Runs the continuation when the task completes.</summary>
   /// <param name="task">The task.</param>
   /// <param name="continuation">The continuation.</param>
   /// <returns>The continuation task.</returns>
   public static Task ThenRun(this Task task, Action<Task> continuation)
   {
      if (task == null) throw new ArgumentNullException(nameof(task));
      if (continuation == null) throw new ArgumentNullException(nameof(continuation));
      return ContinueWith(task, continuation, CancellationToken.None, TaskContinuationOptions.None);
   }

   /// <summary>Runs the continuation with the given state when the task completes.</summary>
   /// <param name="task">The task.</param>
   /// <param name="continuation">The continuation.</param>
   /// <param name="state">The state passed to the continuation.</param>
   /// <returns>The continuation task.</returns>
   public static Task ThenRunWithState(this Task task, Action<Task, object> continuation, object state)
   {
      if (task == null) throw new ArgumentNullException(nameof(task));
      if (continuation == null) throw new ArgumentNullException(nameof(continuation));
      // The state object is passed through to the continuation, so the callers can use static
      // delegates instead of closures.
      return task.ContinueWith(continuation, state, CancellationToken.None, TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default);
   }

   /// <summary>Runs the continuation when the task completes and returns its result.</summary>
   /// <typeparam name="TResult">The type of the continuation result.</typeparam>
   /// <param name="task">The task.</param>
   /// <param name="continuation">The continuation.</param>
   /// <returns>The continuation task.</returns>
   public static Task<TResult> ThenSelect<TResult>(this Task task, Func<Task, TResult> continuation)
   {
      if (task == null) throw new ArgumentNullException(nameof(task));
      if (continuation == null) throw new ArgumentNullException(nameof(continuation));
      return ContinueWith(task, continuation, CancellationToken.None, TaskContinuationOptions.None);
   }

   /// <summary>Runs the continuation when the task completes and returns its result.</summary>
   /// <typeparam name="T">The type of the task result.</typeparam>
   /// <typeparam name="TResult">The type of the continuation result.</typeparam>
   /// <param name="task">The task.</param>
   /// <param name="continuation">The continuation.</param>
   /// <returns>The continuation task.</returns>
   public static Task<TResult> ThenSelectResult<T, TResult>(this Task<T> task, Func<Task<T>, TResult> continuation)
   {
      if (task == null) throw new ArgumentNullException(nameof(task));
      if (continuation == null) throw new ArgumentNullException(nameof(continuation));
      return ContinueWith(task, continuation, CancellationToken.None, TaskContinuationOptions.None);
   }

   /// <summary>Creates a completed task holding the specified value.</summary>
   /// <typeparam name="TResult">Specifies the type of data contained in the task.</typeparam>
   /// <param name="task">The value.</param>
   /// <returns>The new Task.</returns>
   public static Task<TResult> WrapInTask<TResult>(this TResult task) => CompletedTasks.FromResult(task);

   /// <summary>Returns the specified task.</summary>
   /// <param name="task">The task.</param>
   /// <returns>The same Task.</returns>
   public static Task AsTask(this Task task) => task;

   /// <summary>Waits for the task to complete, throwing the first inner exception if it fails.</summary>
   /// <param name="task">The task. May not be null.</param>
   public static void ThrowFirstInnerException(this Task task)
   {
      try
      {
         task.Wait();
      }
      catch (AggregateException ex)
      {
         // Only the first inner exception is raised. Any others in the aggregate are not passed
         // on.
         var firstException = ex.InnerExceptions.First();
         throw firstException;
      }
   }

   private static readonly Action<Task, object?> _NothrowTaskCompletedTask = (task, state) =>
   {
      TaskCompletionSource<object?>? tcs = null;
      try
      {
         tcs = (TaskCompletionSource<object?>)state!;
         // The source was stored as AsyncState by WithTimeoutNonGeneric, so the cast holds for
         // state set up there.
         var cts = (CancellationTokenSource)tcs.Task.AsyncState!;
         TaskCompletionExtensions.TrySetFromTask(tcs, task);
         // Stopping the timer here keeps _NothrowTaskCompletedTimer from reporting a timeout for a
         // task that already ended.
         cts.Cancel(false);
      }
      catch (Exception ex)
      {
         if (tcs != null) tcs.SetException(ex);
      }
   };

   private static readonly Action<Task, object?> _NothrowTaskCompletedTimer = (task, state) =>
   {
      TaskCompletionSource<object?>? tcs = null;
      try
      {
         tcs = (TaskCompletionSource<object?>)state!;
         // IsCanceled is true only when the source task's callback stopped the timer first.
         if (!task.IsCanceled)
            tcs.TrySetException(new TimeoutException());
      }
      catch (Exception ex)
      {
         tcs!.TrySetException(ex);
      }
   };

   /// <summary>
   /// Each T gets its own cached delegates, so WithTimeout allocates no new callback per call.
   /// </summary>
   private static class TimeoutCallbacks<T>
   {
      // ReSharper disable once StaticMemberInGenericType
      public static readonly Action<Task, object?> ForwardResultCallback = (task, state) =>
      {
         TaskCompletionSource<T>? tcs = null;
         try
         {
            var sourceTask = (Task<T>)task;
            tcs = (TaskCompletionSource<T>)state!;
            // This is the same source that was passed as state to the wrapping task in
            // WithTimeout.
            var cts = (CancellationTokenSource)tcs.Task.AsyncState!;
            TaskCompletionExtensions.TrySetFromResultTask<T, T>(tcs, sourceTask);
            // Cancelling the delay makes TimeoutExpiredCallback see IsCanceled, so it adds no
            // TimeoutException after the result has been forwarded.
            cts.Cancel(false);
         }
         catch (Exception ex)
         {
            tcs!.TrySetException(ex);
         }
      };

      // ReSharper disable once StaticMemberInGenericType
      public static readonly Action<Task, object?> TimeoutExpiredCallback = (task, state) =>
      {
         TaskCompletionSource<T>? tcs = null;
         try
         {
            tcs = (TaskCompletionSource<T>)state!;
            // A cancelled delay means the source task finished first, so only a delay that ran out
            // turns into a timeout.
            if (!task.IsCanceled) tcs.TrySetException(new TimeoutException());
         }
         catch (Exception ex)
         {
            tcs!.TrySetException(ex);
         }
      };
   }

   /// <summary>
   /// A cached delegate that receives the completion source as state. It only tries to cancel, so
   /// it does nothing once the wrapper has already finished.
   /// </summary>
   private static class CancelCallbacks<T>
   {
      // ReSharper disable once StaticMemberInGenericType
      public static readonly Action<object?> CancelAction = state => ((TaskCompletionSource<T>)state!).TrySetCanceled();
   }

   /// <summary>
   /// Creates a task that will complete when the specified <paramref name="task"/> completes.
   /// Supports cleanly canceling the asynchronous wait without canceling the underlying task being wrapped.
   /// </summary>
   /// <typeparam name="T">Specifies the type of data contained in the task.</typeparam>
   /// <param name="task">The task.</param>
   /// <param name="timeout">The timeout after which the returned Task will fail with a <see cref="TimeoutException"/> if <paramref name="task"/> hasn't completed</param>
   /// <returns>The new Task.</returns>
   public static Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout)
   {
      if (task is null) throw new ArgumentNullException(nameof(task));

      // An already finished task is handed back as is, with no timer started and no wrapper made.
      if (task.IsCompleted) return task;

      var cts = new CancellationTokenSource();

      // The CancellationTokenSource rides along as the AsyncState of the wrapping task, so the
      // callbacks can reach it through tcs.Task.AsyncState without a closure.
      var tcs = new TaskCompletionSource<T>(cts);
      // Whichever of these two callbacks runs first decides the outcome; both only use TrySet*
      // methods, so the later one cannot overwrite it.
      ThenRunWithState(task, TimeoutCallbacks<T>.ForwardResultCallback, tcs);
      // The TimeSpan is cut to whole milliseconds, for example 1.5 s becomes 1500 and -1 ms stays
      // -1, the infinite wait. Cancelling cts when the source task finishes ends this delay early.
      ThenRunWithState(CompletedTasks.Delay((int)timeout.TotalMilliseconds, cts.Token), TimeoutCallbacks<T>.TimeoutExpiredCallback, tcs);

      return tcs.Task;
   }

   /// <summary>
   /// Creates a task that will complete when the specified <paramref name="task"/> completes.
   /// Supports cleanly canceling the asynchronous wait without canceling the underlying task being wrapped.
   /// </summary>
   /// <param name="task">The task.</param>
   /// <param name="timeout">The timeout after which the returned Task will fail with a <see cref="TimeoutException"/> if <paramref name="task"/> hasn't completed</param>
   /// <returns>The new Task.</returns>
   public static Task WithTimeoutNonGeneric(this Task task, TimeSpan timeout)
   {
      if (task is null) throw new ArgumentNullException(nameof(task));

      if (task.IsCompleted) return task;

      var cts = new CancellationTokenSource();

      var tcs = new TaskCompletionSource<object?>(cts);
      ThenRunWithState(task, _NothrowTaskCompletedTask, tcs);
      ThenRunWithState(CompletedTasks.Delay((int)timeout.TotalMilliseconds, cts.Token), _NothrowTaskCompletedTimer, tcs);

      return tcs.Task;
   }

   /// <summary>
   /// Creates a task that will complete when either the underlying <paramref name="task"/> completes or the timeout has passed.
   /// Supports cleanly canceling the asynchronous wait without canceling the underlying task being wrapped.
   /// </summary>
   /// <typeparam name="T">Specifies the type of data contained in the task.</typeparam>
   /// <param name="task">The task to wrap.</param>
   /// <param name="milliseconds">The number of milliseconds (non-negative integer, or -1 for infinite) to wait before completing the returned task, if it hasn't already.</param>
   /// <returns>The wrapping task.</returns>
   public static Task<T> WithMillisecondsTimeout<T>(this Task<T> task, int milliseconds)
   {
      // -1 is let through because it means an infinite wait. Anything lower is rejected before a
      // TimeSpan is built.
      if (milliseconds < -1) throw new ArgumentOutOfRangeException(nameof(milliseconds));

      // For example, 250 becomes a 250 ms TimeSpan, and -1 becomes -1 ms, which WithTimeout turns
      // back into -1.
      var timeout = new TimeSpan(0, 0, 0, 0, milliseconds);
      return WithTimeout(task, timeout);
   }

   /// <summary>
   /// Creates a task that will complete when either the underlying <paramref name="task"/> completes or the timeout has passed.
   /// Supports cleanly canceling the asynchronous wait without canceling the underlying task being wrapped.
   /// </summary>
   /// <param name="task">The task.</param>
   /// <param name="milliseconds">The timeout after which the returned Task will fail if <paramref name="task"/> hasn't completed</param>
   /// <returns>The wrapping task.</returns>
   public static Task WithMillisecondsTimeoutNonGeneric(this Task task, int milliseconds)
   {
      if (milliseconds < -1) throw new ArgumentOutOfRangeException(nameof(milliseconds));

      var timeout = new TimeSpan(0, 0, 0, 0, milliseconds);
      return WithTimeoutNonGeneric(task, timeout);
   }

   /// <summary>Creates a task that completes when either the original task completes or cancellation is requested.</summary>
   /// <typeparam name="T">Specifies the type of data contained in the task.</typeparam>
   /// <param name="task">The task. May not be null.</param>
   /// <param name="cancellationToken">The cancellation token.</param>
   /// <returns>The new Task.</returns>
   public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
   {
      if (task == null) throw new ArgumentNullException(nameof(task));
      // With a finished task or a token that can never be cancelled there is nothing to race, so
      // the original task is returned.
      if (task.IsCompleted || cancellationToken.Equals(CancellationToken.None)) return task;
      // A token that is already cancelled throws here, before the call returns, and no wrapping
      // task is made.
      cancellationToken.ThrowIfCancellationRequested();

      var tcs = new TaskCompletionSource<T>();
      var registration = cancellationToken.Register(CancelCallbacks<T>.CancelAction, tcs);
      ThenSelectResult<T, Unit>(task, sourceTask =>
      {
         // Dropping the registration once the task ends stops the token from holding the
         // completion source any longer.
         registration.Dispose();
         // If the token fired first, the wrapper is already cancelled and this Try call does
         // nothing.
         TaskCompletionExtensions.TrySetFromResultTask<T, T>(tcs, sourceTask);
         return Unit.Default;
      });
      return tcs.Task;
   }

   /// <summary>Creates a task that completes when either the original task completes or cancellation is requested.</summary>
   /// <param name="task">The task. May not be null.</param>
   /// <param name="cancellationToken">The cancellation token.</param>
   /// <returns>The new Task.</returns>
   public static Task WithCancellationNonGeneric(this Task task, CancellationToken cancellationToken)
   {
      if (task == null) throw new ArgumentNullException(nameof(task));
      if (task.IsCompleted || cancellationToken.Equals(CancellationToken.None)) return task;
      cancellationToken.ThrowIfCancellationRequested();

      var tcs = new TaskCompletionSource<object?>();
      var registration = cancellationToken.Register(CancelCallbacks<object?>.CancelAction, tcs);
      ThenRun(task, sourceTask =>
      {
         registration.Dispose();
         TaskCompletionExtensions.TrySetFromTask(tcs, sourceTask);
      });
      return tcs.Task;
   }

   private static Task ContinueWith(this Task task, Action<Task> continuation, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions)
   {
      // DenyChildAttach is always added, so a task started inside the continuation cannot attach
      // to it and hold back its completion.
      continuationOptions |= TaskContinuationOptions.DenyChildAttach;
      // Continuations run on the thread pool scheduler, not on whatever scheduler is current for
      // the caller.
      return task.ContinueWith(continuation, cancellationToken, continuationOptions, TaskScheduler.Default);
   }

   private static Task<TResult> ContinueWith<TResult>(this Task task, Func<Task, TResult> continuation, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions)
   {
      continuationOptions |= TaskContinuationOptions.DenyChildAttach;
      return task.ContinueWith(continuation, cancellationToken, continuationOptions, TaskScheduler.Default);
   }

   private static Task<TResult> ContinueWith<T, TResult>(this Task<T> task, Func<Task<T>, TResult> continuation, CancellationToken cancellationToken, TaskContinuationOptions continuationOptions)
   {
      continuationOptions |= TaskContinuationOptions.DenyChildAttach;
      return task.ContinueWith(continuation, cancellationToken, continuationOptions, TaskScheduler.Default);
   }

   private static void CheckTaskState(Task task)
   {
      // Covers the case where Wait returns but the task still did not finish normally, turning it
      // into an InvalidOperationException.
      if (task.Status != TaskStatus.RanToCompletion) throw new InvalidOperationException("Unexpected task state: " + task.Status);
   }
}
