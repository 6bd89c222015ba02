using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Completes a task completion source from a thread-pool thread, so continuations that were
/// registered without RunContinuationsAsynchronously never run inline on the caller's thread.
/// The caller still waits until the completion has been made.
/// </summary>
internal static class TaskCompletionHelper
{
	public static bool TrySetResult<T>(TaskCompletionSource<T> source, T result)
		=> TryComplete(source, s => s.TrySetResult(result));

	public static void SetResult<T>(TaskCompletionSource<T> source, T result)
		=> Complete(source, s => s.SetResult(result));

	public static bool TrySetException<T>(TaskCompletionSource<T> source, Exception exception)
		=> TryComplete(source, s => s.TrySetException(exception));

	public static void SetException<T>(TaskCompletionSource<T> source, Exception exception)
		=> Complete(source, s => s.SetException(exception));

	public static bool TrySetExceptions<T>(TaskCompletionSource<T> source, IEnumerable<Exception> exceptions)
		=> TryComplete(source, s => s.TrySetException(exceptions));

	public static void SetExceptions<T>(TaskCompletionSource<T> source, IEnumerable<Exception> exceptions)
		=> Complete(source, s => s.SetException(exceptions));

	public static bool TrySetCanceled<T>(TaskCompletionSource<T> source)
		=> TryComplete(source, s => s.TrySetCanceled());

	public static void SetCanceled<T>(TaskCompletionSource<T> source)
		=> Complete(source, s => s.SetCanceled());

	private static bool TryComplete<T>(TaskCompletionSource<T> source, Func<TaskCompletionSource<T>, bool> setter)
	{
		if (source == null) throw new ArgumentNullException(nameof(source));
		// A source that is already completed cannot be set again; no thread is used for it.
		if (source.Task.IsCompleted) return false;
		return Task.Factory.StartNew(() => setter(source), System.Threading.CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).GetResultAfterWait();
	}

	private static void Complete<T>(TaskCompletionSource<T> source, Action<TaskCompletionSource<T>> setter)
	{
		if (source == null) throw new ArgumentNullException(nameof(source));
		// Set* throws on a completed source; the failure reaches the caller unwrapped.
		Task.Factory.StartNew(() => setter(source), System.Threading.CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).WaitUnwrapped();
	}
}
