using System;
using System.Threading.Tasks;

internal static class TaskCompletionSourceExtensions
{
	/// <summary>
	/// Gives the completion source the outcome of a finished task: its fault (all inner exceptions),
	/// its cancellation, or its result (null for a task without one). The first outcome set wins.
	/// </summary>
	public static bool DoTrySetResultFrom<T>(this TaskCompletionSource<T> completionSource, Task task)
	{
		if (completionSource == null) throw new ArgumentNullException(nameof(completionSource));
		if (task == null) throw new ArgumentNullException(nameof(task));

		switch (task.Status)
		{
			case TaskStatus.Faulted:
				return completionSource.TrySetException(task.Exception.InnerExceptions);
			case TaskStatus.Canceled:
				return completionSource.TrySetCanceled();
			case TaskStatus.RanToCompletion:
				return completionSource.TrySetResult(task is Task<T> typed ? typed.Result : default(T));
			default:
				throw new InvalidOperationException("The task has not completed.");
		}
	}
}
