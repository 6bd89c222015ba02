using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Shared finished tasks and the task factories the data flow code starts its work with.
/// The shared tasks are completed once and never change, so every caller may return them.
/// </summary>
internal static class CompletedTasks
{
	private static readonly Task<int> zero = Task.FromResult(0);

	public static Task Completed => Task.CompletedTask;

	public static Task CompletedTask => Task.CompletedTask;

	public static ValueTask CompletedValueTask => default(ValueTask);

	/// <summary>A finished task with the result 0 (no bytes).</summary>
	public static Task<int> Zero => zero;

	public static Task<T> FromResult<T>(T value) => Task.FromResult(value);

	/// <summary>A task that finishes after the given milliseconds (-1 waits for ever) or is cancelled by the token.</summary>
	public static Task Delay(int millisecondsDelay, CancellationToken cancellationToken) => Task.Delay(millisecondsDelay, cancellationToken);

	/// <summary>Runs a (possibly blocking) function on the thread pool.</summary>
	public static Task<T> FromFunc<T>(Func<T> function)
		=> Task.Factory.StartNew(function, CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);

	/// <summary>Runs a function with its state on the thread pool.</summary>
	public static Task<T> Run<T>(Func<object, T> function, object state)
		=> Task.Factory.StartNew(function, state, CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);

	public static Task WhenAll(Task[] tasks) => Task.WhenAll(tasks);
}
