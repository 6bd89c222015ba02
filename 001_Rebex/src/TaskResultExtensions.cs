/*
 * Copies the outcome of an already completed task into a ResultSource. A fault passes on all inner
 * exceptions, and a cancellation cancels the source. A success passes the result, or
 * default(TResult) for a non-generic Task. Only Try methods are used, so a source that has already
 * completed stays as it is.
 */
using System;
using System.Threading.Tasks;

internal static class TaskResultExtensions
{
	/// <summary>
	/// The constraint lets a Task of a derived type complete a source of its base type.
	/// </summary>
	public static void SetFromTask<TResult, TTaskResult>(this ResultSource<TResult> source, Task<TTaskResult> sourceTask) where TTaskResult : TResult
	{
		if (source == null)
		{
			throw new ArgumentNullException("source");
		}
		if (sourceTask == null)
		{
			throw new ArgumentNullException("sourceTask");
		}
		if (!sourceTask.IsCompleted)
		{
			throw new ArgumentException("sourceTask");
		}
		if (source.TryCompleteFromFaultOrCancel(sourceTask))
		{
			return;
		}
		source.TrySetResult(sourceTask.Result);
	}

	public static void SetFromVoidTask<TResult>(this ResultSource<TResult> source, Task sourceTask)
	{
		if (source == null)
		{
			throw new ArgumentNullException("source");
		}
		if (sourceTask == null)
		{
			throw new ArgumentNullException("sourceTask");
		}
		if (!sourceTask.IsCompleted)
		{
			throw new ArgumentException("sourceTask");
		}
		if (source.TryCompleteFromFaultOrCancel(sourceTask))
		{
			return;
		}
		source.TrySetResult(default(TResult));
	}

	private static bool TryCompleteFromFaultOrCancel<TResult>(this ResultSource<TResult> source, Task sourceTask)
	{
		if (sourceTask.IsFaulted)
		{
			source.TrySetExceptions(sourceTask.Exception.InnerExceptions);
			return true;
		}
		if (sourceTask.IsCanceled)
		{
			source.TrySetCanceled();
			return true;
		}
		return false;
	}
}
