/*
 * Wraps a TaskCompletionSource<T> and routes every completion through the ICompletionSink<T> that
 * ResolverFactory chose for T, so callers need not know which resolver is active. Both the
 * continuation option and the sink follow AsyncSettings.AsyncContinuations. Reset abandons the
 * current task and installs a fresh source, so one instance can be reused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

[DebuggerStepThrough]
internal class ResultSource<T>
{
	public static readonly Func<ResultSource<T>> Factory = () => new ResultSource<T>();

	/// <summary>
	/// Not readonly because Reset replaces it. Anyone holding the Task from before a Reset keeps
	/// the old task, which is finished by then.
	/// </summary>
	private TaskCompletionSource<T> completionSource;

	private readonly ICompletionSink<T> sink;

	public Task<T> Task
	{
		get
		{
			return completionSource.Task;
		}
	}

	public ResultSource()
	{
		completionSource = (AsyncSettings.AsyncContinuations ? new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously) : new TaskCompletionSource<T>());
		sink = ResolverFactory<T>.Resolver;
	}

	public bool TrySetException(Exception exception)
	{
		return sink.TrySetException(exception, completionSource);
	}

	public bool TrySetExceptions(IEnumerable<Exception> exceptions)
	{
		return sink.TrySetException(exceptions, completionSource);
	}

	public void SetException(Exception exception)
	{
		sink.SetException(exception, completionSource);
	}

	public void SetExceptions(IEnumerable<Exception> exceptions)
	{
		sink.SetException(exceptions, completionSource);
	}

	public bool TrySetResult(T result)
	{
		return sink.TrySetResult(result, completionSource);
	}

	public void SetResult(T result)
	{
		sink.SetResult(result, completionSource);
	}

	public void SetCanceled()
	{
		sink.SetCanceled(completionSource);
	}

	public bool TrySetCanceled()
	{
		return sink.TrySetCanceled(completionSource);
	}

	public void Reset()
	{
		// A pending task is canceled so that its awaiters are released. This call goes to the
		// source directly, not through the sink.
		if (!completionSource.Task.IsCompleted)
		{
			completionSource.TrySetCanceled();
		}
		// The new source uses RunContinuationsAsynchronously when AsyncSettings asks for it,
		// as the constructor does.
		completionSource = (AsyncSettings.AsyncContinuations ? new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously) : new TaskCompletionSource<T>());
	}
}
