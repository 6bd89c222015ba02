// Stand-in for DasMulli.Win32.ServiceUtils.IWin32Service (package not served here): a program that runs as a service.
namespace DasMulli.Win32.ServiceUtils
{
    public interface IWin32Service
    {
        string ServiceName { get; }

        void Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback);

        void Stop();
    }
}
