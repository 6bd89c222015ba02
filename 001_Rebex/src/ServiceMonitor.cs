/*
 * Drives one named Windows service through a ServiceController and reduces the controller's seven
 * states to Starting, Started, Stopping and Stopped, plus NotFound when the status cannot be read.
 * StartService and StopService first wait out any transition already in progress. They send Start
 * or Stop only from the settled opposite state. They report failure by logging an error and
 * returning the status reached, not by throwing. RestartService loops over the current status and
 * delegates to those two methods. Each wait is capped by Timeout, after which the status is read
 * again.
 */
using System;
using System.ServiceProcess;
using Serilog;
using Rebex.SftpServer.Service;

/// <summary>
/// This class implements service control for Pritemex services.
/// </summary>
internal partial class ServiceMonitor : IDisposable
{
    /// <summary>
    /// The controller holds the service handle until Dispose. _server is the name used only in log
    /// messages.
    /// </summary>
    private readonly ServiceController _controller;
    private readonly string _server;


    /// <summary>
    /// Each wait is a single bounded wait. For a service that needs 12 seconds to start,
    /// StartService returns Starting after 5 seconds and logs an error. RestartService's Starting
    /// branch keeps waiting in 5-second rounds.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);


    public ServiceMonitor(string serviceName)
    {
        if (serviceName == null)
            throw new ArgumentNullException("serviceName");
        _server = serviceName;
        _controller = new ServiceController(serviceName);
    }

    public ServiceStatus CurrentStatus
    {
        get
        {
            ServiceStatus status;
            try
            {
                ServiceControllerStatus state = _controller.Status;
                status = ControllerStatusToServiceStatus(state);
            }
            catch (InvalidOperationException)
            {
                status = ServiceStatus.NotFound;
            }

            return status;
        }
    }

    public void Dispose()
    {
        _controller.Dispose();
    }

    public ServiceStatus RestartService()
    {
        ServiceStatus currentStatus;
        ServiceStatus status = CurrentStatus;
        // A NotFound status matches no case and falls through to the error log. A Started service
        // is stopped and then started. A Starting service is first allowed to reach Running and
        // then goes round the loop again through the Started case.
        while (true)
        {
            switch (status)
            {
                case ServiceStatus.Stopped:
                    return StartService();

                case ServiceStatus.Stopping:
                    // This waits again in Timeout-sized rounds for as long as the status stays
                    // Stopping. Only a final Stopped leads to a start.
                    do
                    {
                        Log.Information("Waiting for service {Service} to stop before starting anew", _server);
                        status = WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                    while (status == ServiceStatus.Stopping);
                    if (status == ServiceStatus.Stopped)
                    {
                        Log.Information("Service {Service} stopped.", _server);
                        return StartService();
                    }
                    break;

                case ServiceStatus.Started:
                    Log.Information("Attempting to restart service {Service}", _server);
                    status = StopService();
                    // If StopService gave up while the service was still stopping, the loop
                    // re-enters the Stopping case to finish waiting.
                    if (status == ServiceStatus.Stopping)
                        continue;
                    if (status == ServiceStatus.Stopped)
                    {
                        return StartService();
                    }
                    break;

                case ServiceStatus.Starting:
                    status = WaitForStatus(ServiceControllerStatus.Running);
                    while (true)
                    {
                        bool shouldWaitForStart = status == ServiceStatus.Starting;
                        if (!shouldWaitForStart) break;

                        Log.Information("Service {Service} is already starting up - waiting for restart", _server);
                        status = WaitForStatus(ServiceControllerStatus.Running);
                    }
                    if (status == ServiceStatus.Started)
                    {
                        // The service has now finished starting, so the loop goes through the
                        // Started case to perform the actual stop and start.
                        continue;
                    }
                    break;
            }

            // Every break from the switch lands here. The status is read once more so that both
            // the log entry and the return value show the state actually left behind.
            currentStatus = CurrentStatus;
            Log.Error("Unable to restart service {Service} - service status: {Status}", _server, currentStatus);
            break;
        }

        return currentStatus;
    }

    public ServiceStatus StartService()
    {
        ServiceStatus currentStatus = CurrentStatus;
        switch (currentStatus)
        {
            case ServiceStatus.Starting:
                Log.Information("Service {Service} is starting", _server);
                currentStatus = WaitForStatus(ServiceControllerStatus.Running);
                AssertStarted(currentStatus);
                break;

            case ServiceStatus.Stopped:
                Log.Information("Service {Service} is starting", _server);
                currentStatus = ControllerInvoke(c => c.Start(), ServiceControllerStatus.Running);
                AssertStarted(currentStatus);
                break;

            case ServiceStatus.Stopping:
                Log.Information("Waiting for {Service} to stop before starting anew", _server);
                currentStatus = WaitForStatus(ServiceControllerStatus.Stopped);
                bool hasStopped = currentStatus == ServiceStatus.Stopped;
                // If the stop does not complete within Timeout, no Start is sent. AssertStarted
                // then logs the leftover status as a failure.
                if (hasStopped)
                {
                    Log.Information("Service {Service} stopped - starting again", _server);
                    currentStatus = ControllerInvoke(c => c.Start(), ServiceControllerStatus.Running);
                }
                AssertStarted(currentStatus);
                break;

            // Covers Started, which AssertStarted logs as success, and NotFound, which it logs as
            // an error.
            default:
                currentStatus = CurrentStatus;
                AssertStarted(currentStatus);
                break;
        }

        return currentStatus;
    }

    public ServiceStatus StopService()
    {
        ServiceStatus currentStatus = CurrentStatus;
        switch (currentStatus)
        {
            case ServiceStatus.Starting:
                Log.Information("Waiting for service {Service} to start before stopping", _server);
                currentStatus = WaitForStatus(ServiceControllerStatus.Running);
                bool isStarted = currentStatus == ServiceStatus.Started;
                if (isStarted)
                {
                    Log.Information("Service {Service} started - stopping", _server);
                    currentStatus = ControllerInvoke(c => c.Stop(), ServiceControllerStatus.Stopped);
                }
                AssertStopped(currentStatus);
                break;

            case ServiceStatus.Started:
                Log.Information("Service {Service} is stopping", _server);
                currentStatus = ControllerInvoke(c => c.Stop(), ServiceControllerStatus.Stopped);
                AssertStopped(currentStatus);
                break;

            case ServiceStatus.Stopping:
                Log.Information("Service {Service} is stopping", _server);
                currentStatus = WaitForStatus(ServiceControllerStatus.Stopped);
                AssertStopped(currentStatus);
                break;

            // Covers Stopped, which is logged as success, and NotFound, which is logged as an
            // error.
            default:
                currentStatus = CurrentStatus;
                AssertStopped(currentStatus);
                break;
        }

        return currentStatus;
    }

    private static ServiceStatus ControllerStatusToServiceStatus(ServiceControllerStatus status)
    {
        ServiceStatus svcStatus;
        // Paused counts as Stopped and PausePending as Stopping, while ContinuePending counts as
        // Starting. The exception is reached only for a value outside the seven named states.
        switch (status)
        {
            case ServiceControllerStatus.StartPending:
            case ServiceControllerStatus.ContinuePending:
                svcStatus = ServiceStatus.Starting;
                break;

            case ServiceControllerStatus.StopPending:
            case ServiceControllerStatus.PausePending:
                svcStatus = ServiceStatus.Stopping;
                break;

            case ServiceControllerStatus.Running:
                svcStatus = ServiceStatus.Started;
                break;

            case ServiceControllerStatus.Stopped:
            case ServiceControllerStatus.Paused:
                svcStatus = ServiceStatus.Stopped;
                break;

            default:
                throw new NotSupportedException();
        }

        return svcStatus;
    }

    /// <summary>
    /// ServiceController.WaitForStatus throws System.ServiceProcess.TimeoutException when the target
    /// is not reached in time; WaitForStatus catches it and returns the status reached.
    /// </summary>
    /// <summary>
    /// Sends the command to the service, then waits (at most <see cref="Timeout"/>) for the status
    /// it brings.
    /// </summary>
    private ServiceStatus ControllerInvoke(Action<ServiceController> command, ServiceControllerStatus cls)
    {
        // The command runs before any wait. An exception it raises propagates to the caller,
        // because WaitForStatus catches only the timeout.
        command(_controller);

        return WaitForStatus(cls);
    }

    private ServiceStatus WaitForStatus(ServiceControllerStatus cls)
    {
        try
        {
            _controller.WaitForStatus(cls, Timeout);
        }
        catch (System.ServiceProcess.TimeoutException)
        {
        }

        // The status is re-read whether or not the wait timed out. It can therefore be NotFound if
        // the service disappeared while being waited on.
        return CurrentStatus;
    }

    private void AssertStarted(ServiceStatus status)
    {
        bool hasStarted = status == ServiceStatus.Started;
        if (!hasStarted)
        {
            Log.Error("Unable to start service {Service} - service status: {Status}", _server, status);
            return;
        }

        Log.Information("Service {Service} up and running.", _server);
    }

    private void AssertStopped(ServiceStatus status)
    {
        bool hasStopped = status == ServiceStatus.Stopped;
        if (!hasStopped)
        {
            Log.Error("Unable to stop service {Service} - service status: {Status}", _server, status);
            return;
        }

        Log.Information("Service {Service} is stopped.", _server);
    }
}
