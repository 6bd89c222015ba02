using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal class CheckedResolver<T> : ICompletionSink<T>
{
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
		return TaskCompletionHelper.esp<T>(completionSource, result);
	}

	public void SetResult(T result, TaskCompletionSource<T> completionSource)
	{
		TaskCompletionHelper.esq<T>(completionSource, result);
	}

	public bool TrySetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> completionSource)
	{
		return TaskCompletionHelper.est<T>(completionSource, exceptions);
	}

	public bool TrySetException(Exception exception, TaskCompletionSource<T> completionSource)
	{
		return TaskCompletionHelper.esr<T>(completionSource, exception);
	}

	public void SetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> completionSource)
	{
		TaskCompletionHelper.esu<T>(completionSource, exceptions);
	}

	public void SetException(Exception exception, TaskCompletionSource<T> completionSource)
	{
		TaskCompletionHelper.ess<T>(completionSource, exception);
	}

	public void SetCanceled(TaskCompletionSource<T> completionSource)
	{
		TaskCompletionHelper.esw<T>(completionSource);
	}

	public bool TrySetCanceled(TaskCompletionSource<T> completionSource)
	{
		return TaskCompletionHelper.esv<T>(completionSource);
	}
}
