using System;

using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;

using DasMulli.Win32.ServiceUtils;

using Serilog;
using Microsoft.Extensions.Hosting;

/// <summary>
/// Executes an <see cref="Action"/> each time <see cref="Notify"/> is called, until the instance is disposed or
/// any exception occurs.
/// </summary>
internal class SignalLoop : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Synchronization is done by locking this object.
    /// </summary>
    private readonly object _syncRoot = new object();

    /// <summary>
    /// The execution task.
    /// </summary>
    private readonly Task _task;

    /// <summary>
    /// The execution count; reset to 0 when an execution starts. 
    /// </summary>
    private int _actionCount;

    /// <summary>
    /// The action to execute.
    /// </summary>
    private readonly Action _action;

    /// <summary>
    /// The signal to wait for execution start.
    /// </summary>
    private TaskCompletionSource<int> _start =
        new TaskCompletionSource<int>();

    /// <summary>
    /// The cancellation token producer.
    /// </summary>
    private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();

    /// <summary>
    /// Creates a new signal loop.
    /// </summary>
    /// <param name="action">The action to execute.</param>
    public SignalLoop(Action action)
    {
        // The action is stored before the loop starts, because RunAsync reads it.
        _action = action;

        // The loop starts here but suspends at once, because _start is not completed until the
        // first Notify.
        _task = RunAsync();
    }

    /// <summary>
    /// Increments <see cref="_actionCount"/> and causes the <see cref="_task"/> to start if necessary.
    /// </summary>
    public void Notify()
    {
        // lock _syncRoot
        lock (_syncRoot)
        {
            // increment action count
            Interlocked.Increment(ref _actionCount);

            // notify task that an execution needs to be done
            _start.TrySetResult(0);
        }
    }

    /// <summary>
    /// Executes <see cref="_action"/> until the instance is disposed or an exception is thrown. An exception ends
    /// the execution task. The recurring action should be sufficiently idempotent, to forgive one or more
    /// executions of the action that are not noticed by design of this methods.
    /// </summary>
    private async Task RunAsync()
    {
        // while running
        while (true)
        {
            // wait for start signal
            await _start.Task.ConfigureAwait(false);

            // execution started -> reset execution counter
            Interlocked.Exchange(ref _actionCount, 0);

            // return immediately if no longer running (this ensures, that no additional execution is done after DisposeAsync)
            if (_tokenSource.IsCancellationRequested)
                break;

            // execute the action
            _action();

            // lock on instance
            lock (_syncRoot)
            {
                // if action count has changed, execute again
                if (Interlocked.CompareExchange(ref _actionCount, 0, 0) != 0)
                    continue;

                // reset the start signal, so that it can wait for the next execution start
                _start = new TaskCompletionSource<int>();
            }
        }
    }

    /// <summary>
    /// Causes the task to stop execution.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // request cancellation
        _tokenSource.Cancel();

        // wake up the task, so it notices the cancellation
        Notify();

        // The loop's task is returned, so it completes only after any running action has
        // returned and the loop has exited.
        ValueTask result;

        // lock instance
        lock (_syncRoot)
            result = new ValueTask(_task);

        return result;
    }

    /// <summary>
    /// Waits for the result of <see cref="DisposeAsync"/>.
    /// </summary>
    public void Dispose()
    {
        // This blocks the calling thread until the task returned by DisposeAsync completes.
        DisposeAsync().AsTask().Wait();
    }
}
