/*
 * Completes a TaskCompletionSource<T> by passing each result, exception set, single exception or
 * cancellation to the matching TaskCompletionHelper method instead of calling the source itself.
 * One shared instance exists per T. ResolverFactory hands it out when
 * AsyncSettings.AsyncContinuations is false, and ResultSource then routes all its completions
 * through it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal class CheckedResolver<T> : ICompletionSink<T>
{
	/// <summary>
	/// Holds no state, so every ResultSource&lt;T&gt; that is given this instance shares the same
	/// one per closed T.
	/// </summary>
	private static ICompletionSink<T> instance = new CheckedResolver<T>();

	public static ICompletionSink<T> Instance
	{
		get
		{
			return instance;
		}
	}

	public bool TrySetResult(T result, TaskCompletionSource<T> completionSource)
	{
		// The Try methods pass the helper's bool straight back to the ResultSource caller.
		return TaskCompletionHelper.TrySetResult<T>(completionSource, result);
	}

	public void SetResult(T result, TaskCompletionSource<T> completionSource)
	{
		TaskCompletionHelper.SetResult<T>(completionSource, result);
	}

	public bool TrySetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> completionSource)
	{
		return TaskCompletionHelper.TrySetExceptions<T>(completionSource, exceptions);
	}

	public bool TrySetException(Exception exception, TaskCompletionSource<T> completionSource)
	{
		return TaskCompletionHelper.TrySetException<T>(completionSource, exception);
	}

	public void SetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> completionSource)
	{
		TaskCompletionHelper.SetExceptions<T>(completionSource, exceptions);
	}

	public void SetException(Exception exception, TaskCompletionSource<T> completionSource)
	{
		TaskCompletionHelper.SetException<T>(completionSource, exception);
	}

	public void SetCanceled(TaskCompletionSource<T> completionSource)
	{
		TaskCompletionHelper.SetCanceled<T>(completionSource);
	}

	public bool TrySetCanceled(TaskCompletionSource<T> completionSource)
	{
		return TaskCompletionHelper.TrySetCanceled<T>(completionSource);
	}
}
