/*
 * Completes TaskCompletionSource objects with a result, exceptions or cancellation through one of
 * two interchangeable ICompletionSink singletons. DirectCompleter calls the source's own methods,
 * while SafeCompleter hands every operation to TaskCompletionExtensions. CompleterProvider exposes
 * the direct sink when FeatureFlags.Enabled is true and the other one otherwise.
 * CompletionExtensions copies the end state of a finished task into a TaskCompleter, checking for
 * a fault first, then cancellation, then the result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal class CompleterProvider<TResult> : FeatureFlags
{
	/// <summary>
	/// Set once for each closed TResult when this type is first initialized. Enabled is fixed by
	/// FeatureFlags' static constructor, so every TResult gets the same kind of sink.
	/// </summary>
	public static ICompletionSink<TResult> Active { get; private set; } = Enabled switch
	{
		true => DirectCompleter<TResult>.Instance,
		_ => SafeCompleter<TResult>.Instance
	};
}

/// <summary>
/// Stateless, so one shared instance serves every caller; each Try method returns whatever the
/// matching TaskCompletionExtensions helper returns.
/// </summary>
internal class SafeCompleter<TResult> : ICompletionSink<TResult>
{
	public static ICompletionSink<TResult> Instance => instance;

	public bool TryComplete(TResult result, TaskCompletionSource<TResult> taskCompletionSource) => TaskCompletionExtensions.TrySetResult(taskCompletionSource, result);

	public void SetResult(TResult result, TaskCompletionSource<TResult> taskCompletionSource) => TaskCompletionExtensions.SetResult(taskCompletionSource, result);

	public bool TrySetException(IEnumerable<Exception> exceptions, TaskCompletionSource<TResult> taskCompletionSource) => TaskCompletionExtensions.TrySetExceptions(taskCompletionSource, exceptions);

	public bool TrySetException(Exception exception, TaskCompletionSource<TResult> taskCompletionSource) => TaskCompletionExtensions.TrySetException(taskCompletionSource, exception);

	public void SetException(IEnumerable<Exception> exceptions, TaskCompletionSource<TResult> taskCompletionSource) => TaskCompletionExtensions.SetExceptions(taskCompletionSource, exceptions);

	public void SetException(Exception exception, TaskCompletionSource<TResult> taskCompletionSource) => TaskCompletionExtensions.SetException(taskCompletionSource, exception);

	public bool TryCancel(TaskCompletionSource<TResult> taskCompletionSource) => TaskCompletionExtensions.TrySetCanceled(taskCompletionSource);

	public void SetCanceled(TaskCompletionSource<TResult> taskCompletionSource) => TaskCompletionExtensions.SetCanceled(taskCompletionSource);

	private static ICompletionSink<TResult> instance = new SafeCompleter<TResult>();
}

/// <summary>
/// Stateless pass-through to the source. On an already completed source the Try forms return false,
/// while the other forms throw InvalidOperationException.
/// </summary>
internal class DirectCompleter<TResult> : ICompletionSink<TResult>
{
	public static ICompletionSink<TResult> Instance
	{
		get => instance;
	}

	public bool TryComplete(TResult result, TaskCompletionSource<TResult> taskCompletionSource) => taskCompletionSource.TrySetResult(result);

	public void SetResult(TResult result, TaskCompletionSource<TResult> taskCompletionSource) => taskCompletionSource.SetResult(result);

	public bool TrySetException(IEnumerable<Exception> exceptions, TaskCompletionSource<TResult> taskCompletionSource) => taskCompletionSource.TrySetException(exceptions);

	public bool TrySetException(Exception exception, TaskCompletionSource<TResult> taskCompletionSource) => taskCompletionSource.TrySetException(exception);

	public void SetException(IEnumerable<Exception> exceptions, TaskCompletionSource<TResult> taskCompletionSource) => taskCompletionSource.SetException(exceptions);

	public void SetException(Exception exception, TaskCompletionSource<TResult> taskCompletionSource) => taskCompletionSource.SetException(exception);

	public bool TryCancel(TaskCompletionSource<TResult> taskCompletionSource) => taskCompletionSource.TrySetCanceled();

	public void SetCanceled(TaskCompletionSource<TResult> taskCompletionSource) => taskCompletionSource.SetCanceled();

	private static ICompletionSink<TResult> instance = new DirectCompleter<TResult>();
}

internal static class CompletionExtensions
{
	/// <summary>
	/// The TSource : TResult constraint lets a task of a derived type complete a completer of its
	/// base type. A still-running sourceTask is rejected up front, so reading Result later can
	/// never block.
	/// </summary>
	public static void SetFromTask<TSource, TResult>(this TaskCompleter<TResult> source, Task<TSource> sourceTask) where TSource : TResult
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

		// attempting to set exception or setting cancelled state first because the task might be in the faulted or cancelled state
		if (TransferFaultOrCancellation(source, sourceTask))
		{
			return;
		}

		source.TrySetResult(sourceTask.Result);
	}

	/// <summary>
	/// Variant for a non-generic Task, which carries no value. Success completes source with
	/// default(TResult), for example null for a string or 0 for an int.
	/// </summary>
	public static void SetFromTask2<TResult>(this TaskCompleter<TResult> source, Task sourceTask)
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

		// attempting to set exception or setting cancelled state first because the task might be in the faulted or cancelled state
		if (TransferFaultOrCancellation(source, sourceTask))
		{
			return;
		}

		source.TrySetResult(default);
	}

	/// <summary>
	/// Returns false only for a task that neither faulted nor was canceled, which after the
	/// callers' IsCompleted check means it ran to completion.
	/// </summary>
	private static bool TransferFaultOrCancellation<TResult>(this TaskCompleter<TResult> source, Task sourceTask)
	{
		if (sourceTask.IsFaulted)
		{
			// InnerExceptions is passed rather than the AggregateException itself, so the source
			// faults with the original exceptions instead of a nested aggregate.
			source.TrySetException(sourceTask.Exception.InnerExceptions);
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
