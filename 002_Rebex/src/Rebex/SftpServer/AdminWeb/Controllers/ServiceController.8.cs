/*
 * Lets web administrators start, stop, restart and query a Windows service through a manager that
 * each controller instance creates and disposes. The state-changing actions are POST and need an
 * antiforgery token. Status is a plain GET.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Service;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [Authorize(Roles = "webadmin")]
    public partial class ServiceController : Controller
    {
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Start() => _wsm.StartService();

        [HttpGet]
        public ServiceStatus Status() => _wsm.Status;

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Stop() => _wsm.StopServiceSync();

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Restart() => _wsm.RestartService();

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The manager is released after base cleanup, whatever the disposing flag.
            _wsm.Dispose();
        }

        public ServiceController()
        {
            // Every request gets its own manager for the service named "PritemexSftpServer".
            _wsm = new WindowsServiceManager("PritemexSftpServer");
        }
    }
}
