/*
 * Lets the admin web start, stop, restart and query the service named PritemexSftpServer through
 * ManagedService. Each action that changes state needs a POST with an antiforgery token.
 */
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Service;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [Route("[controller]/[action]")]
    public class ServiceController : Controller
    {
        /// <summary>
        /// MVC builds a controller for each request, so each request gets its own ManagedService,
        /// and Dispose below releases it.
        /// </summary>
        private readonly ManagedService _wsm = new ManagedService("PritemexSftpServer");

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Start()
        {
            return _wsm.Start();
        }

        [HttpGet]
        public ServiceStatus Status()
        {
            return _wsm.CurrentStatus;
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
            _wsm.Dispose();
        }
    }
}
