using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Guards the operations of a channel of type <typeparamref name="T"/>: at most one read and one
/// write at a time, no write after the sending side was shut down, nothing after disposal. Shutdown
/// and disposal (close) run once; later calls do nothing.
/// </summary>
internal sealed class OperationGate<T>
{
	private int reading;
	private int writing;
	private int shutdown;
	private int disposed;

	public bool IsShutdown => Volatile.Read(ref shutdown) != 0;

	public bool IsDisposed => Volatile.Read(ref disposed) != 0;

	public void ThrowIfDisposed()
	{
		if (IsDisposed)
			throw new ObjectDisposedException(typeof(T).Name);
	}

	public void ThrowIfShutdown()
	{
		if (IsShutdown)
			throw new InvalidOperationException("The channel was shut down for sending.");
	}

	public void BeginRead()
	{
		if (Interlocked.Exchange(ref reading, 1) != 0)
			throw new InvalidOperationException("Another read is in progress.");
	}

	public void EndRead() => Volatile.Write(ref reading, 0);

	public void BeginWrite()
	{
		if (Interlocked.Exchange(ref writing, 1) != 0)
			throw new InvalidOperationException("Another write is in progress.");
	}

	public void EndWrite() => Volatile.Write(ref writing, 0);

	/// <summary>Runs the shutdown the first time only.</summary>
	public Task RunShutdownAsync(Func<Task> shutdownAction)
	{
		if (shutdownAction == null) throw new ArgumentNullException(nameof(shutdownAction));
		if (Interlocked.Exchange(ref shutdown, 1) != 0)
			return CompletedTasks.Completed;
		return shutdownAction();
	}

	public Task RunShutdown(Func<Task> shutdownAction) => RunShutdownAsync(shutdownAction);

	/// <summary>Runs the disposal the first time only; afterwards every guarded operation fails.</summary>
	public Task RunCloseAsync(Func<Task> closeAction)
	{
		if (closeAction == null) throw new ArgumentNullException(nameof(closeAction));
		if (Interlocked.Exchange(ref disposed, 1) != 0)
			return CompletedTasks.Completed;
		return closeAction();
	}

	public Task RunDispose(Func<Task> closeAction) => RunCloseAsync(closeAction);

	public override string ToString()
		=> StringFormatter.Format("{0} - Reading: {1}, Writing: {2}, Shutdown: {3}, Disposed: {4}", new object[] { typeof(T).Name, reading != 0, writing != 0, IsShutdown, IsDisposed });
}
