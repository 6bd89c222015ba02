// Stand-in for DasMulli.Win32.ServiceUtils.Win32ServiceHost (package not served here): runs a service in this
// process until the service manager stand-in stops it (SIGTERM) or the service reports that it stopped.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DasMulli.Win32.ServiceUtils
{
    public class Win32ServiceHost
    {
        private readonly IWin32Service service;

        public Win32ServiceHost(IWin32Service service)
        {
            this.service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public int Run()
        {
            var stopped = new ManualResetEventSlim(false);
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopped.Set(); }))
            {
                service.Start(Environment.GetCommandLineArgs().Skip(1).ToArray(), () => stopped.Set());
                stopped.Wait();
                service.Stop();
            }
            return 0;
        }
    }
}
