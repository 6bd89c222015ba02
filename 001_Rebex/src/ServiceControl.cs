/*
 * Wraps service-manager operations for install, start, stop and uninstall. Each one first checks
 * DisposableScope.IsTracked(AccessLevel.FullAccess) and, when that holds, skips the work or
 * returns a fixed status. Create and delete go through Win32ServiceManager. The status calls run a
 * ServiceMonitor action through the base class's ExecuteWithController, which disposes the monitor
 * afterwards. Win32 failures are logged, registered with ExceptionTracker and rethrown, except a
 * missing service on delete.
 */
using System.ComponentModel;
using DasMulli.Win32.ServiceUtils;
using Rebex.SftpServer.Service;

internal class ServiceControl : ServiceControlBase
{
	/// <summary>
	/// The constructor is private and every member is static, so the class is used only through its
	/// static methods.
	/// </summary>
	private ServiceControl()
	{
	}

	#region PUBLIC

	public static void CreateOrUpdate(ServiceDefinition definition)
	{
		if (DisposableScope.IsTracked(AccessLevel.FullAccess))
			return;

		try
		{
			var sm = new Win32ServiceManager(null, null);
			// ReSharper disable once RedundantArgumentDefaultValue
			sm.CreateOrUpdateService(definition, false);
		}
		catch (Win32Exception e)
		{
			// Native error 5 is access denied and gets the hint to rerun as Administrator; any
			// other code logs the exception message.
			if (e.NativeErrorCode == 5)
			{
				Serilog.Log.Error("Unable to create or update service - access is denied. Run the command as an Administrator.");
			}
			else
			{
				Serilog.Log.Error("Unable to create or update service: {Error}", e.Message);
			}

			ExceptionTracker.Register(e);
			// The bare throw rethrows after logging and registering, keeping the original stack,
			// so the caller still sees the failure.
			throw;
		}
	}

	public static ServiceStatus QueryStatus(string serviceName)
	{
		ServiceStatus status = default(ServiceStatus);

		if (DisposableScope.IsTracked(AccessLevel.FullAccess))
			status = ServiceStatus.Started;

		if (status != default(ServiceStatus))
			return status;

		// Past the check, the result is whatever the monitor's RestartService returns for this
		// service.
		return ExecuteWithController(serviceName, (service) => { return service.RestartService(); });
	}

	public static ServiceStatus QueryStartedStatus(string serviceName)
	{
		ServiceStatus status = default(ServiceStatus);

		if (DisposableScope.IsTracked(AccessLevel.FullAccess))
			status = ServiceStatus.Started;

		if (status != default(ServiceStatus))
			return status;

		return ExecuteWithController(serviceName, (service) => { return service.StartService(); });
	}

	public static ServiceStatus QueryStoppedStatus(string serviceName)
	{
		ServiceStatus status = default(ServiceStatus);

		if (DisposableScope.IsTracked(AccessLevel.FullAccess))
			status = ServiceStatus.Stopped;

		if (status != default(ServiceStatus))
			return status;

		return ExecuteWithController(serviceName, (service) => { return service.StopService(); });
	}

	public static void DeleteService2(string serviceName)
	{
		if (DisposableScope.IsTracked(AccessLevel.FullAccess))
			return;

		try
		{
			var sm = new Win32ServiceManager(null, null);
			sm.DeleteService(serviceName);

			Serilog.Log.Information("Uninstalled service {Service}", serviceName);
		}
		catch (Win32Exception e)
		{
			ExceptionTracker.Register(e);

			switch (e.NativeErrorCode)
			{
				case 5: // ERROR_ACCESS_DENIED
					{
						Serilog.Log.Error("Unable to uninstall service - access is denied. Run the command as an Administrator.");
						throw;
					}
				case 1060: // ERROR_SERVICE_DOES_NOT_EXIST
					{
						Serilog.Log.Warning("Unable to uninstall service - service {Service} does not exist.", serviceName);
						// A service that does not exist counts as already uninstalled: the method
						// logs a warning and returns normally instead of rethrowing.
						return;
					}
			}
			Serilog.Log.Error("Unable to uninstall service: {Error}", e.Message);
			throw;
		}
	}

	#endregion
}
