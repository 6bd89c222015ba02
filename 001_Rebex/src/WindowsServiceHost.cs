/*
 * Lets a disposable long-running runner be started and stopped as a Windows service: Start creates
 * it through the factory, and Stop disposes it and clears the field so a later Start creates a new
 * one.
 */
using System;
using DasMulli.Win32.ServiceUtils;

/// <summary>
/// Runs long-running services as Windows Services.
/// </summary>
public class WindowsServiceHost : IWin32Service
{
    public string ServiceName => "PritemexSftpServer";

    IDisposable _runnable;
    readonly Func<IDisposable> _runnerFunc;

    public WindowsServiceHost(Func<IDisposable> runnerFunc)
    {
        _runnerFunc = runnerFunc ?? throw new ArgumentNullException(nameof(runnerFunc));
    }

    public void Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback)
    {
        // A repeated Start while a runner exists is ignored.
        if (_runnable != null) return;

        _runnable = _runnerFunc();

        // A null runner throws and leaves the field null, so Start can be called again.
        if (_runnable == null)
            throw new InvalidOperationException("We expect long-running action.");
    }

    public void Stop()
    {
        if(_runnable == null) return;

        _runnable.Dispose();
        _runnable = null;
    }
}
