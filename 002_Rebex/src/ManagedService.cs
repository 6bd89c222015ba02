/*
 * Wraps one Windows service, identified by name, in start, stop and restart operations that cope
 * with whatever state the service is in. Each operation reads the live status through
 * CurrentStatus. CurrentStatus maps the platform's ServiceControllerStatus onto the smaller
 * ServiceStatus set. The operation then either sends a command or just waits for a pending change
 * to finish. All waiting goes through WaitForStatus, which gives up after five seconds and
 * re-reads the status, so callers act on the state actually reached. Restart combines Stop and
 * Start in a loop, and a missed target state is logged and returned rather than thrown.
 */
using System;
using System.ServiceProcess;
using Rebex.SftpServer.Service;
using Serilog;

internal partial class ManagedService : IDisposable
{
	public ManagedService(string serviceName)
	{
		_serviceName = serviceName ?? throw new ArgumentNullException(nameof(serviceName));
		// The controller is opened once here and shared by every operation until Dispose releases
		// it.
		_sc = new ServiceController(serviceName);
	}
	public ServiceStatus CurrentStatus
	{
		get
		{
			// Reading Status on a service that is not installed throws InvalidOperationException,
			// reported here as NotFound. A status ConvertServiceStatus does not know still reaches
			// the caller as NotSupportedException.
			try
			{
				var result = _sc.Status;
				return ConvertServiceStatus(result);
			} catch (InvalidOperationException)
			{
				return ServiceStatus.NotFound;
			}
		}
	}
	public void Dispose()
	{
		_sc.Dispose();
	}
	public ServiceStatus Restart()
	{
		var status = CurrentStatus;
		// Each pass handles the status left by the previous one: continue re-enters the switch
		// with it, while break leaves only the switch and falls to the error log below. Example:
		// Started, then Stop times out at Stopping, then the next pass waits in the Stopping case
		// until Stopped, then Start.
		for(; ; )
		{
			switch (status)
			{
				case ServiceStatus.Stopped:
					return Start();
				case ServiceStatus.Stopping:
					do
					{
						Log.Information("Waiting for service {Service} to stop before starting anew", _serviceName);
						// Repeats five-second waits while the service still reports Stopping. Any
						// other result leaves the loop, and only Stopped leads to a start.
						status = WaitForStatus(ServiceControllerStatus.Stopped);
					} while (status == ServiceStatus.Stopping);

					if (status == ServiceStatus.Stopped)
					{
						Log.Information("Service {Service} stopped.", _serviceName);
						return Start();
					}
					break;
				case ServiceStatus.Started:
					Log.Information("Attempting to restart service {Service}", _serviceName);
					status = Stop();
					// Stop returns the status it reached, so a pending or finished stop is handled
					// on the next pass.
					if (status == ServiceStatus.Stopping || status == ServiceStatus.Stopped)
						continue;
					break;
				case ServiceStatus.Starting:
					// A service that finishes starting is then stopped and started again through
					// the Started case, so a restart asked for mid-startup still gives a fresh
					// start.
					status = WaitForStatus(ServiceControllerStatus.Running);
					while (status == ServiceStatus.Starting)
					{
						Log.Information("Service {Service} is already starting up - waiting for restart", _serviceName);
						status = WaitForStatus(ServiceControllerStatus.Running);
					}

					if (status == ServiceStatus.Started)
						continue;
					break;
			}

			var finalStatus = CurrentStatus;
			Log.Error("Unable to restart service {Service} - service status: {Status}", _serviceName, finalStatus);
			return finalStatus;
		}
	}
	public ServiceStatus Start()
	{
		ServiceStatus currentStatus;
		var status = CurrentStatus;
		switch (status)
		{
			// Already starting, so no command is sent; the code only waits for Running.
			case ServiceStatus.Starting:
				Log.Information("Service {Service} is starting", _serviceName);
				currentStatus = WaitForStatus(ServiceControllerStatus.Running);
				break;
			case ServiceStatus.Stopped:
				Log.Information("Service {Service} is starting", _serviceName);
				currentStatus = ControlAndWaitForStatus(sc => sc.Start(), ServiceControllerStatus.Running);
				break;
			case ServiceStatus.Stopping:
				Log.Information("Waiting for {Service} to stop before starting anew", _serviceName);
				currentStatus = WaitForStatus(ServiceControllerStatus.Stopped);
				// If the stop wait times out, no start is sent and the non-Started status is
				// logged below.
				if (currentStatus == ServiceStatus.Stopped)
				{
					Log.Information("Service {Service} stopped - starting again", _serviceName);
					currentStatus = ControlAndWaitForStatus(sc => sc.Start(), ServiceControllerStatus.Running);
				}
				break;
			// Started or NotFound: the status is read again and judged below, so Started logs
			// success and NotFound logs an error.
			default:
				currentStatus = CurrentStatus;
				break;
		}

		// Only logs; the status is returned whether or not the service started.
		ThrowIfServiceDidntStart(currentStatus);
		return currentStatus;
	}
	public ServiceStatus Stop()
	{
		ServiceStatus currentStatus;
		var status = CurrentStatus;
		switch (status)
		{
			case ServiceStatus.Starting:
				Log.Information("Waiting for service {Service} to start before stopping", _serviceName);
				currentStatus = WaitForStatus(ServiceControllerStatus.Running);
				// A start that has not finished within the wait leaves the service untouched, and
				// that status is logged as a failure to stop.
				if (currentStatus == ServiceStatus.Started)
				{
					Log.Information("Service {Service} started - stopping", _serviceName);
					currentStatus = ControlAndWaitForStatus(sc => sc.Stop(), ServiceControllerStatus.Stopped);
				}
				break;
			case ServiceStatus.Started:
				Log.Information("Service {Service} is stopping", _serviceName);
				currentStatus = ControlAndWaitForStatus(sc => sc.Stop(), ServiceControllerStatus.Stopped);
				break;
			case ServiceStatus.Stopping:
				Log.Information("Service {Service} is stopping", _serviceName);
				currentStatus = WaitForStatus(ServiceControllerStatus.Stopped);
				break;
			// Stopped or NotFound land here; NotFound is logged as a failure to stop.
			default:
				currentStatus = CurrentStatus;
				break;
		}

		ThrowIfDidntStop(currentStatus);
		return currentStatus;
	}

	/// <summary>
	/// Collapses the platform's seven states into four: paused counts as stopped, pausing as
	/// stopping and resuming as starting. As a result, Start sends a start command to a paused
	/// service.
	/// </summary>
	private static ServiceStatus ConvertServiceStatus(ServiceControllerStatus status)
	{
		switch (status)
		{
			case ServiceControllerStatus.Stopped:
			case ServiceControllerStatus.Paused:
				return ServiceStatus.Stopped;
			case ServiceControllerStatus.Running:
				return ServiceStatus.Started;
			case ServiceControllerStatus.StopPending:
			case ServiceControllerStatus.PausePending:
				return ServiceStatus.Stopping;
			case ServiceControllerStatus.StartPending:
			case ServiceControllerStatus.ContinuePending:
				return ServiceStatus.Starting;
			default:
				throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Waits at most MaxWaitForStatusChange, five seconds, and swallows the timeout. The returned
	/// status is whatever the service reports afterwards, which may differ from the one waited for.
	/// </summary>
	private ServiceStatus WaitForStatus(ServiceControllerStatus status)
	{
		try
		{
			_sc.WaitForStatus(status, MaxWaitForStatusChange);
		}
		catch (System.ServiceProcess.TimeoutException)
		{
		}
		return CurrentStatus;
	}
	/// <summary>
	/// Sends the command, then waits as <see cref="WaitForStatus"/> does for the status it should
	/// bring.
	/// </summary>
	private ServiceStatus ControlAndWaitForStatus(Action<ServiceController> control, ServiceControllerStatus status)
	{
		control(_sc);
		return WaitForStatus(status);
	}
	private readonly ServiceController _sc;
	private static readonly TimeSpan MaxWaitForStatusChange = TimeSpan.FromSeconds(5);
	private readonly string _serviceName;
	/// <summary>
	/// Logs success or failure of a start and never throws.
	/// </summary>
	private void ThrowIfServiceDidntStart(ServiceStatus status)
	{
		if (status != ServiceStatus.Started)
		{
			Log.Error("Unable to start service {Service} - service status: {Status}", _serviceName, status);
			return;
		}

		Log.Information("Service {Service} up and running.", _serviceName);
	}
	private void ThrowIfDidntStop(ServiceStatus status)
	{
		if (status != ServiceStatus.Stopped)
		{
			Log.Error("Unable to stop service {Service} - service status: {Status}", _serviceName, status);
			return;
		}

		Log.Information("Service {Service} is stopped.", _serviceName);
	}
}
