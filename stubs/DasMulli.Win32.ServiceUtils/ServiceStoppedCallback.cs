// Stand-in for DasMulli.Win32.ServiceUtils.ServiceStoppedCallback (package not served here).
namespace DasMulli.Win32.ServiceUtils
{
    public delegate void ServiceStoppedCallback();
}
