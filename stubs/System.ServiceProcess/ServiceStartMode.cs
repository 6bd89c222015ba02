// Stand-in for System.ServiceProcess.ServiceStartMode (the Windows service control manager is not on this machine).
namespace System.ServiceProcess
{
    public enum ServiceStartMode
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }
}
