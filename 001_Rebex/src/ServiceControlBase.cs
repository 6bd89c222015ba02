/*
 * Base for the service-control wrappers: reads an installed service's definition and its current
 * status. Subclasses get ExecuteWithController, which runs an action against a ServiceMonitor that
 * is disposed when the action finishes. It also declares advapi32 and kernel32 entry points and a
 * layout matching the Win32 QUERY_SERVICE_CONFIG record for reading a service's configuration.
 */
using System;
using System.Runtime.InteropServices;
using DasMulli.Win32.ServiceUtils;
using Rebex.SftpServer.Service;

internal class ServiceControlBase
{
	#region INTERNALS

	#region UNMANAGED

	/// <summary>
	/// Fields follow the order of QUERY_SERVICE_CONFIGW and the strings are marshalled as UTF-16
	/// pointers, so the record can be read from a buffer filled by QueryServiceConfig.
	/// </summary>
	struct QueryServiceConfigData
	{
		public uint ServiceType;
		public uint StartType;
		public uint ErrorControl;

		[MarshalAs(UnmanagedType.LPWStr)]
		public string BinaryPathName;

		[MarshalAs(UnmanagedType.LPWStr)]
		public string LoadOrderGroup;

		public uint TagId;

		[MarshalAs(UnmanagedType.LPWStr)]
		public string Dependencies;

		[MarshalAs(UnmanagedType.LPWStr)]
		public string ServiceStartName;

		[MarshalAs(UnmanagedType.LPWStr)]
		public string DisplayName;
	}

	[DllImport("advapi32.dll", EntryPoint = "OpenSCManager", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern IntPtr OpenSCManager(string machine, string database, uint access);

	[DllImport("advapi32.dll", EntryPoint = "OpenService", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern IntPtr OpenService(IntPtr manager, string service, uint access);

	[DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
	static extern bool CloseServiceHandle(IntPtr scHandle);

	/// <summary>
	/// Under the Win32 contract, a call whose buffer is too small fails and reports the required
	/// size in pcbBytesNeeded, so a caller sizes the buffer from that value and calls again.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern bool QueryServiceConfig(
		IntPtr hService,
		IntPtr intPtrQueryConfig,
		uint cbBufSize,
		out uint pcbBytesNeeded);

	[DllImport("kernel32.dll", EntryPoint = "GetLastError")]
	static extern uint GetLastError();

	#endregion
	#endregion

	protected ServiceControlBase()
	{
	}

	#region PUBLIC

	/// <summary>
	/// The definition of the installed service (path, account, start mode), or null when no
	/// such service is installed. It is read from the service manager (its stand-in here).
	/// </summary>
	public static ServiceDefinition GetService(string serviceName)
	{
		return new Win32ServiceManager(null, null).GetService(serviceName);
	}

	public static ServiceStatus GetServiceStatus(string serviceName)
	{
	    // CurrentStatus is read while the monitor is still open; the monitor is disposed right
	    // after.
	    return ExecuteWithController(serviceName, service => service.CurrentStatus);
	}

	#endregion

	#region PROTECTED

	/// <summary>
	/// The action runs inside the using block, so the monitor is disposed whether the action
	/// returns or throws. A result that still refers to the monitor would outlive it.
	/// </summary>
	protected static TResult ExecuteWithController<TResult>(string serviceName, Func<ServiceMonitor, TResult> function)
	{
		using (ServiceMonitor service = new ServiceMonitor(serviceName))
		{
			return function(service);
		}
	}

	#endregion

}
