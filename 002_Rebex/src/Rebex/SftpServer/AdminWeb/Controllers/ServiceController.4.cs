/*
 * Exposes start, stop, restart and status of one Windows service to webadmin users. Each action
 * delegates to a WindowsServiceManager created for a fixed service name. The actions that change
 * state are POST-only with antiforgery validation, while Status is a plain GET.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Service;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [Authorize(Roles = "webadmin")]
    public class ServiceController : Controller
    {
        private readonly WindowsServiceManager _wsm;

        public ServiceController()
        {
            this._wsm = new WindowsServiceManager("PritemexSftpServer");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Start()
        {
            return this._wsm.StartService();
        }

        [HttpGet]
        public ServiceStatus Status()
        {
            return this._wsm.Status;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Stop()
        {
            return this._wsm.StopService();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Restart()
        {
            return this._wsm.RestartService();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The manager is owned by this controller and is released together with it.
            this._wsm.Dispose();
        }
    }
}
