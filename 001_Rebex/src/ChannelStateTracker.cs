using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The life of a TLS data flow channel: started (TryStart, then MarkRunning), closing when the
/// peer's close_notify came (BeginClose), closed once this end's close_notify went out
/// (MarkClosed), stopping (BeginStop) and its nodes completed (TryComplete); the shutdown and the
/// disposal each run once and others wait for their task. The latch is held while this end may
/// still send its close_notify; a fatal error releases it. Each step that may run only once
/// answers true to the first caller only.
/// </summary>
internal sealed class ChannelStateTracker
{
	private const string NotStartedMessage = "The channel has not been started.";
	private const string StoppedMessage = "The channel has been stopped.";
	private const string ClosedMessage = "The channel has been closed.";

	private readonly ResultSource<object> shutdown = new ResultSource<object>();
	private readonly ResultSource<object> disposal = new ResultSource<object>();
	private int started;
	private int running;
	private int closing;
	private int closed;
	private int stopping;
	private int completed;
	private int shutdownBegun;
	private int disposalBegun;

	public ChannelStateTracker()
	{
		Latch = new AtomicLatch();
		Latch.TryAcquire();
		ShutdownResult = new ResultSource<int>();
		Fault = Optional<Exception>.None;
	}

	/// <summary>Held while this end may still send its close_notify.</summary>
	public AtomicLatch Latch { get; }

	/// <summary>The result of the close_notify sent by the shutdown.</summary>
	public ResultSource<int> ShutdownResult { get; }

	/// <summary>The error that invalidated the channel, if one did.</summary>
	public Optional<Exception> Fault { get; set; }

	/// <summary>Whether any record was received or sent.</summary>
	public bool HasActivity { get; set; }

	public bool IsStarted => Volatile.Read(ref started) != 0;

	public bool IsRunning => Volatile.Read(ref running) != 0;

	public bool IsStopped => Volatile.Read(ref stopping) != 0;

	/// <summary>Neither end has closed, and the channel is not stopped.</summary>
	public bool IsOpen => Volatile.Read(ref closing) == 0 && Volatile.Read(ref closed) == 0 && !IsStopped;

	/// <summary>This end may still send: not closed by its own close_notify, and not stopped.</summary>
	public bool CanSend => Volatile.Read(ref closed) == 0 && !IsStopped;

	public Task ShutdownTask => shutdown.Task;

	public Task DisposalTask => disposal.Task;

	public bool TryStart() => Interlocked.Exchange(ref started, 1) == 0;

	public void MarkRunning() => Volatile.Write(ref running, 1);

	public void BeginClose() => Volatile.Write(ref closing, 1);

	public void MarkClosed() => Volatile.Write(ref closed, 1);

	public void BeginStop() => Volatile.Write(ref stopping, 1);

	/// <summary>The first caller completes (or faults) the channel's nodes.</summary>
	public bool TryComplete() => Interlocked.Exchange(ref completed, 1) == 0;

	public bool TryBeginShutdown() => Interlocked.Exchange(ref shutdownBegun, 1) == 0;

	public void CompleteShutdown() => shutdown.TrySetResult(null);

	public bool TryBeginDispose() => Interlocked.Exchange(ref disposalBegun, 1) == 0;

	public void CompleteDisposal() => disposal.TrySetResult(null);

	public void ThrowIfDisposed<T>(string message)
	{
		if (Volatile.Read(ref disposalBegun) != 0)
			throw new ObjectDisposedException(typeof(T).Name, message);
	}

	/// <summary>Throws, as the wrapper makes it, when the channel was never started.</summary>
	public void ThrowIfNotStarted(Func<Exception, Exception> wrap)
	{
		if (!IsStarted)
			throw Wrap(wrap, new InvalidOperationException(NotStartedMessage));
	}

	public void ThrowIfStopped(Func<Exception, Exception> wrap)
	{
		if (IsStopped)
			throw Wrap(wrap, new InvalidOperationException(StoppedMessage));
	}

	public void ThrowIfClosed(Func<Exception, Exception> wrap)
	{
		if (!IsOpen)
			throw Wrap(wrap, new InvalidOperationException(ClosedMessage));
	}

	private static Exception Wrap(Func<Exception, Exception> wrap, Exception exception) => wrap == null ? exception : wrap(exception);
}
