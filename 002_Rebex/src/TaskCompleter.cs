/*
 * Wraps a replaceable TaskCompletionSource and completes it through the sink chosen by
 * CompleterProvider, so callers get one API whichever sink is active. When FeatureFlags.Enabled is
 * set, the source is created with RunContinuationsAsynchronously, so continuations don't run
 * inline on the completing thread. Reset cancels a still-pending source and swaps in a new one,
 * which changes what Task returns.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal class TaskCompleter<TResult>
{
	private TaskCompletionSource<TResult> completionSource;
	private readonly ICompletionSink<TResult> sink;

	public TaskCompleter()
	{
		completionSource = FeatureFlags.Enabled switch
		{
			true => new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously),
			_ => new TaskCompletionSource<TResult>()
		};

		sink = CompleterProvider<TResult>.Active;
	}

	public static readonly Func<TaskCompleter<TResult>> CompleterFactory = () => new TaskCompleter<TResult>();

	public bool TrySetException(Exception exception) => sink.TrySetException(exception, completionSource);

	public bool TrySetException(IEnumerable<Exception> exceptions) => sink.TrySetException(exceptions, completionSource);

	public void SetException(Exception exception) => sink.SetException(exception, completionSource);

	public void SetException(IEnumerable<Exception> exceptions) => sink.SetException(exceptions, completionSource);

	public bool TrySetResult(TResult result) => sink.TryComplete(result, completionSource);

	public void SetResult(TResult result) => sink.SetResult(result, completionSource);

	public void SetCanceled() => sink.SetCanceled(completionSource);

	public bool TrySetCanceled() => sink.TryCancel(completionSource);

	/// <summary>
	/// Reads the current source on each access, so a Task obtained before Reset stays tied to the
	/// old source, which Reset has finished.
	/// </summary>
	public Task<TResult> Task => completionSource.Task;

	public void Reset()
	{
		switch (Task.IsCompleted)
		{
			case true:

				break;

			default:
				completionSource.TrySetCanceled();
				break;
		}

		// The replacement source uses RunContinuationsAsynchronously when the flag asks for it, as
		// the constructor does.
		completionSource = FeatureFlags.Enabled switch
		{
			true => new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously),
			_ => new TaskCompletionSource<TResult>()
		};
	}
}
