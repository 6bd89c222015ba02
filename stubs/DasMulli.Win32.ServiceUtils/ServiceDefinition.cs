// Stand-in for DasMulli.Win32.ServiceUtils.ServiceDefinition (package not served here): how a service is installed.
namespace DasMulli.Win32.ServiceUtils
{
    public class ServiceDefinition
    {
        public ServiceDefinition(string serviceName, string binaryPath)
        {
            ServiceName = serviceName;
            BinaryPath = binaryPath;
        }

        public string ServiceName { get; set; }

        public string BinaryPath { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public Win32ServiceCredentials Credentials { get; set; } = Win32ServiceCredentials.LocalSystem;

        public bool AutoStart { get; set; } = true;

        public bool DelayedAutoStart { get; set; }
    }
}
