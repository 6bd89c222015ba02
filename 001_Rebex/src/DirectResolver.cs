/*
 * Completes a TaskCompletionSource<T> by calling its own Set and TrySet methods directly.
 * ResolverFactory chooses this shared singleton when AsyncSettings.AsyncContinuations is true.
 * That is the same case in which ResultSource builds its sources with
 * RunContinuationsAsynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal class DirectResolver<T> : ICompletionSink<T>
{
	private static ICompletionSink<T> instance = new DirectResolver<T>();

	public static ICompletionSink<T> Instance
	{
		get
		{
			return instance;
		}
	}

	public bool TrySetResult(T result, TaskCompletionSource<T> completionSource)
	{
		return completionSource.TrySetResult(result);
	}

	public void SetResult(T result, TaskCompletionSource<T> completionSource)
	{
		// The Set methods throw InvalidOperationException if the source has already completed,
		// while the matching Try methods return false instead.
		completionSource.SetResult(result);
	}

	public bool TrySetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> completionSource)
	{
		return completionSource.TrySetException(exceptions);
	}

	public bool TrySetException(Exception exception, TaskCompletionSource<T> completionSource)
	{
		return completionSource.TrySetException(exception);
	}

	public void SetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> completionSource)
	{
		completionSource.SetException(exceptions);
	}

	public void SetException(Exception exception, TaskCompletionSource<T> completionSource)
	{
		completionSource.SetException(exception);
	}

	public bool TrySetCanceled(TaskCompletionSource<T> completionSource)
	{
		// A false return means the task had already finished with a result, a fault or a
		// cancellation.
		return completionSource.TrySetCanceled();
	}

	public void SetCanceled(TaskCompletionSource<T> completionSource)
	{
		completionSource.SetCanceled();
	}
}
