// Stand-in for System.ServiceProcess.TimeoutException (the Windows service control manager is not on this machine).
namespace System.ServiceProcess
{
    public class TimeoutException : SystemException
    {
        public TimeoutException(string message)
            : base(message)
        {
        }
    }
}
