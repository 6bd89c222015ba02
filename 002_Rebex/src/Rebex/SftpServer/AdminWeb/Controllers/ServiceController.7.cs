/*
 * Gives web admin users start, stop, restart and status of the Windows service through one
 * WindowsServiceManager per controller, returning the resulting ServiceStatus. Start, Stop and
 * Restart are POSTs that require an anti-forgery token.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Service;

#pragma warning disable 1591

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [Authorize(Roles = "webadmin")]
    public partial class ServiceController : Controller
    {
        public ServiceController()
        {
            // The manager is bound to the service named PritemexSftpServer and lives as long as this
            // controller, which disposes it.
            _wsm = new WindowsServiceManager("PritemexSftpServer");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Start()
        {
            return _wsm.Start();
        }

        [HttpGet]
        public ServiceStatus Status()
        {
            return _wsm.Status;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Stop()
        {
            return _wsm.Stop();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Restart()
        {
            return _wsm.Restart();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The manager is released after the base cleanup on every Dispose call, whatever the
            // disposing flag.
            _wsm.Dispose();
        }
    }
}
