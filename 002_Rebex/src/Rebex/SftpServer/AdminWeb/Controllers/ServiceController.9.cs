using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Service;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    /// <summary>
    /// Instance server service controller. The name of the controller has sufix "Controller" because the word "service" is windows server's keyword.
    /// </summary>
    [Authorize(Roles = "webadmin")]
    public partial class ServiceController : Controller
    {
        public ServiceController()
        {
            // The name passed here must match the Windows service's registered name, or every
            // command targets a different or missing service.
            _wsm = new WindowsServiceManager("PritemexSftpServer");
        }

        /// <summary>
        /// Sends a start service command to the Windows Service Control Manager.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Start()
        {
            // Each action returns the status that the manager reports for its command.
            ServiceStatus result = default;
            result = _wsm.Start();
            return result;
        }

        /// <summary>
        /// Gets state of the Windows service.
        /// </summary>
        [HttpGet]
        public ServiceStatus Status()
        {
            ServiceStatus result = default;
            result = _wsm.Status;
            return result;
        }

        /// <summary>
        /// Sends a stop service command to the Windows Service Control Manager.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Stop()
        {
            ServiceStatus result = default;
            result = _wsm.Stop();
            return result;
        }

        /// <summary>
        /// Stops and starts server.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Restart()
        {
            ServiceStatus result = default;
            result = _wsm.Restart();
            return result;
        }

        /// <summary>
        /// Releases all unmanaged and - optionally - managed resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The manager is disposed together with the controller, which is created per request,
            // so it never outlives one request.
            base.Dispose(disposing);
            _wsm.Dispose();
        }
    }
}
