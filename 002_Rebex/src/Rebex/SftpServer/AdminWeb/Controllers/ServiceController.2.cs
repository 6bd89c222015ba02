/*
 * Lets webadmin users start, stop, restart and query a service through the manager in _wsm,
 * returning the ServiceStatus it reports. The state-changing actions are POSTs that require an
 * anti-forgery token, while Status is a plain GET.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Service;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [Authorize(Roles = "webadmin")]
    public partial class ServiceController : Controller
    {
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Start()
        {
            var status = _wsm.Start();
            return status;
        }

        [HttpGet]
        public ServiceStatus Status()
        {
            var status = _wsm.Status;
            return status;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Stop()
        {
            var status = _wsm.Stop();
            return status;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Restart()
        {
            var status = _wsm.Restart();
            return status;
        }

        /// <summary>
        /// The manager is created per controller instance, so it is released here before base
        /// disposal, whatever the value of disposing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _wsm.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each controller instance opens its own manager for the fixed service name
        /// "PritemexSftpServer".
        /// </summary>
        public ServiceController() => _wsm = new WindowsServiceManager("PritemexSftpServer");
    }
}
