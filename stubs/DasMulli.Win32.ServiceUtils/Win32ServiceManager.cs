// Stand-in for DasMulli.Win32.ServiceUtils.Win32ServiceManager (package not served here): installs and removes
// services in the stand-in service registry of this machine.
namespace DasMulli.Win32.ServiceUtils
{
    public class Win32ServiceManager
    {
        public Win32ServiceManager(string machineName = null, string databaseName = null)
        {
        }

        public void CreateOrUpdateService(ServiceDefinition serviceDefinition, bool startImmediately = false)
        {
            ServiceRegistry.Save(serviceDefinition);
            if (startImmediately && ServiceRegistry.GetProcess(serviceDefinition.ServiceName) == null)
                ServiceRegistry.Start(serviceDefinition.ServiceName);
        }

        public void DeleteService(string serviceName)
        {
            ServiceRegistry.Delete(serviceName);
        }

        /// <summary>
        /// The installed definition of a service, or null when none is installed.
        /// </summary>
        public ServiceDefinition GetService(string serviceName) => ServiceRegistry.Load(serviceName);
    }
}
