using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
///   A helper for waiting for changes.
///   The callback is invoked on a background thread.
///   Consider using <see cref="SynchronizationContext" /> to marshal the calls back into the main thread e.g via Dispatcher.
/// </summary>
class DrainingDisposable : IAsyncDisposable, IDisposable
{
	readonly Task backgroundTask;
	readonly object syncRoot = new object();
	readonly Action callback;
	TaskCompletionSource<int> trigger = new TaskCompletionSource<int>();
	readonly CancellationTokenSource cancellation = new CancellationTokenSource(); //< so that the background task can be cancelled when disposed

	int triggerCount;
	//< where triggers are accumulated

	/// <summary>
	///   Creates a new monitor
	/// </summary>
	public DrainingDisposable(Action callback)
	{
		this.callback = callback;
		// The loop starts at once and runs until disposal; its first await does not complete until
		// BeginDrain is called.
		backgroundTask = RunLoopAsync();
	}

	/// <summary>
	///   Triggers the monitor.
	///   Call this method to indicate that a change has been detected.
	///   This method is thread-safe.
	/// </summary>
	public void BeginDrain()
	{
		lock (syncRoot)
		{
			// Triggers that arrive while the callback runs keep the count above zero, so the loop
			// runs the callback again instead of waiting.
			Interlocked.Increment(ref triggerCount);
			trigger.TrySetResult(0);
		}
	}

	/// <summary>
	///   The background task that invokes the callback
	/// </summary>
	async Task RunLoopAsync()
	{
		while (!cancellation.IsCancellationRequested)
		{
			await trigger.Task.ConfigureAwait(false);
			if (cancellation.IsCancellationRequested)
				break;
			// The count is cleared before the callback, so triggers raised during the callback
			// cause one more pass and are not lost.
			Interlocked.Exchange(ref triggerCount, 0);
			callback.Invoke();
			lock (syncRoot)
			{
				// The check and the replacement of the completion source run under the same lock
				// as BeginDrain, so a trigger cannot complete the old source just after it has
				// been replaced.
				if (Interlocked.CompareExchange(ref triggerCount, 0, 0) == 0)
					trigger = new TaskCompletionSource<int>();
			}
		}
	}

	/// <summary>
	///   Disposes the monitor: cancels the background task and wakes it up so that it can terminate.
	///   Thread-safe (can be called while being triggered).
	/// </summary>
	public ValueTask DisposeAsync()
	{
		// Signal to the background thread that it should get out of its wait
		cancellation.Cancel();
		// Completes the pending trigger so the loop wakes, sees the cancellation and exits.
		BeginDrain();

		lock (syncRoot)
		{
			// The returned task is the loop's task, so it completes only after any in-flight
			// callback has returned and the loop has exited.
			return new ValueTask(backgroundTask);
		}
	}

	/// <inheritdoc />
	public void Dispose()
	{
		// Blocks the calling thread; it returns once the background loop has ended.
		DisposeAsync().AsTask().Wait();
	}
}
