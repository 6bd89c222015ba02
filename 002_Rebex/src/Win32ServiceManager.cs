/*
 * Wraps Windows service management for installing, starting, stopping and removing the service.
 * ServiceControlNative holds P/Invoke declarations into advapi32 and kernel32, plus a WithService
 * helper that opens a ManagedService by name, runs a delegate on it and disposes it.
 * ServiceControl builds on that helper: create/update and delete go through the library's
 * Win32ServiceManager, while start, stop and restart run through WithService and return the
 * resulting status. Each public ServiceControl method first checks ScopeManager for an active
 * Closing state and, if it is active, returns early without touching the service. Win32Exception
 * failures are logged with a message chosen by native error code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using DasMulli.Win32.ServiceUtils;
using Serilog;
using ServiceStatus = Rebex.SftpServer.Service.ServiceStatus;

/// <summary>
/// Provides low-level access to services on Microsoft Windows.
/// </summary>
internal class ServiceControlNative
{
    #region Low-level code

    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint dwAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr SCManagerHandle, string lpServiceName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfig(IntPtr hService, IntPtr intPtrQueryConfig, uint cbBufSize, out uint pcbBytesNeeded);

    [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
    private static extern uint GetLastError();

    /// <summary>
    /// Protected so that only derived classes such as ServiceControl can construct it; every member
    /// here is static.
    /// </summary>
    protected ServiceControlNative()
    {
    }

    /// <summary>
    /// Gets a service status.
    /// </summary>
    public static ServiceStatus GetStatus(string serviceName)
    {
        return WithService(serviceName, service => service.CurrentStatus);
    }

    protected static TResult WithService<TResult>(string name, Func<ManagedService, TResult> function)
    {
        // The using declaration disposes the ManagedService only after function has returned, so
        // the delegate must not keep the instance for later use.
        using var connection = new ManagedService(name);
        return function(connection);
    }

    /// <summary>
    /// Field order and LPWStr marshaling follow the native QUERY_SERVICE_CONFIG layout filled by
    /// QueryServiceConfig; reordering fields would break the mapping.
    /// </summary>
    private struct ServiceConfig
    {
        public uint ServiceType;
        public uint StartType;
        public uint ErrorControl;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string BinaryPathName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? LoadOrderGroup;

        public uint TagId;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Dependencies;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? ServiceStartName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? DisplayName;
    }
    #endregion
}

/// <summary>
/// Provides methods for installing / uninstalling a service on Microsoft Windows.
/// </summary>
internal class ServiceControl : ServiceControlNative
{
    /// <summary>
    /// Standard Win32 error codes: 5 is ERROR_ACCESS_DENIED and 1060 is
    /// ERROR_SERVICE_DOES_NOT_EXIST.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    private const int ErrorServiceDoesNotExist = 1060;

    private ServiceControl()
    {
    }

    /// <summary>
    /// Installs or updates the service.
    /// </summary>
    public static void CreateOrUpdateService2(ServiceDefinition sd)
    {
        // While a Closing scope is active, the call does nothing and no service is created or
        // changed.
        if (ScopeManager.IsActive(ConnectionState.Closing)) return;

        try
        {
            new Win32ServiceManager().CreateOrUpdateService(sd);
        }
        catch (Win32Exception winex)
        {
            // Access denied gets a hint to run elevated; any other code logs the system message.
            if (winex.NativeErrorCode == ErrorAccessDenied)
                Log.Error("Unable to create or update service - access is denied. Run the command as an Administrator.");
            else
                Log.Error("Unable to create or update service: {Error}", winex.Message);

            ExceptionFactory.Exception(winex);
            // A bare throw rethrows the original Win32Exception with its stack trace, so the
            // caller still sees the native error code.
            throw;
        }
    }

    /// <summary>
    /// Restarts the service and gets its status.
    /// </summary>
    public static ServiceStatus QueryStatus(string serviceName)
    {
        // Under an active Closing scope this returns Started without restarting, so a caller
        // comparing against Started treats it as success.
        if (ScopeManager.IsActive(ConnectionState.Closing)) return ServiceStatus.Started;

        return WithService(serviceName, service => service.Restart());
    }

    /// <summary>
    /// Starts the service and gets its status.
    /// </summary>
    public static ServiceStatus QueryRunningStatus(string serviceName)
    {
        if (ScopeManager.IsActive(ConnectionState.Closing)) return ServiceStatus.Started;

        // ServiceInstaller.Start throws unless this returns Started.
        return WithService(serviceName, service => service.Start());
    }

    /// <summary>
    /// Stops the service and gets its status.
    /// </summary>
    public static ServiceStatus QueryStoppedStatus(string serviceName)
    {
        // Under an active Closing scope this returns Stopped, which ServiceInstaller.Stop accepts
        // as success.
        if (ScopeManager.IsActive(ConnectionState.Closing)) return ServiceStatus.Stopped;

        return WithService(serviceName, service => service.Stop());
    }

    /// <summary>
    /// Uninstalls the service.
    /// </summary>
    public static void DeleteService2(string serviceName)
    {
        if (ScopeManager.IsActive(ConnectionState.Closing)) return;

        try
        {
            new Win32ServiceManager().DeleteService(serviceName);
            Log.Information("Uninstalled service {Service}", serviceName);
        }
        catch (Win32Exception winex)
        {
            ExceptionFactory.Exception(winex);

            // Access denied is logged and rethrown to the caller.
            if (winex.NativeErrorCode == ErrorAccessDenied)
            {
                Log.Error("Unable to uninstall service - access is denied. Run the command as an Administrator.");
                throw;
            }

            // A missing service only logs a warning and returns, so uninstalling a service that is
            // already absent completes without an error.
            if (winex.NativeErrorCode == ErrorServiceDoesNotExist)
            {
                Log.Warning("Unable to uninstall service - service {Service} does not exist.", serviceName);
                return;
            }

            // Any other native error is logged with its message and rethrown.
            Log.Error("Unable to uninstall service: {Error}", winex.Message);
            throw;
        }
    }
}
