// Stand-in for System.ServiceProcess.ServiceController (the Windows service control manager is not on this machine):
// starts, stops and reports a service of the stand-in registry (DasMulli.Win32.ServiceUtils.ServiceRegistry).
using System.Diagnostics;
using System.Linq;
using DasMulli.Win32.ServiceUtils;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            ServiceName = name ?? throw new ArgumentNullException(nameof(name));
        }

        public string ServiceName { get; }

        public string DisplayName => Definition.DisplayName;

        private ServiceDefinition Definition
            => ServiceRegistry.Load(ServiceName) ?? throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");

        /// <summary>
        /// Only Running or Stopped here; the real ServiceController also reports pending and paused
        /// states.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                var definition = Definition;
                return ServiceRegistry.GetProcess(definition.ServiceName) != null ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Start() => ServiceRegistry.Start(ServiceName);

        public void Stop() => ServiceRegistry.Stop(ServiceName);

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (watch.Elapsed > timeout)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Threading.Thread.Sleep(100);
            }
        }

        public static ServiceController[] GetServices()
            => ServiceRegistry.Names().Select(n => new ServiceController(n)).ToArray();

        public void Dispose()
        {
        }
    }
}
