using Microsoft.AspNetCore.Authorization;       // [Authorize]
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;                 // [Http*]
using Microsoft.AspNetCore.SpaServices.Webpack;
using Rebex.SftpServer.AdminWeb.Service;
using Rebex.SftpServer.Service;


namespace Rebex.SftpServer.AdminWeb.Controllers
{
    /// <summary>
    /// MVC controller for <i>Service</i> management.
    /// </summary>
    [Authorize (Roles = "webadmin")]
    public class ServiceController : Controller
    {

        private readonly WindowsServiceManager _wsm;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ServiceController()
        {
            // The name must match the installed service that this page controls.
            _wsm = new WindowsServiceManager ("PritemexSftpServer");
        }


        /// <summary>
        /// Starts up the service, if startable.
        /// </summary>
        /// <returns>
        /// Services status information.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Start()
        {
            // Start, Stop and Restart are POST with an antiforgery token because they change
            // server state; Status is a plain GET.
            return _wsm.StartService();
        }


        /// <summary>
        /// Gets the service's status.
        /// </summary>
        /// <returns>
        /// Services status information.</returns>
        [HttpGet]
        public ServiceStatus Status()
        {
            // Read on each request, so it reflects the service's current state.
            return _wsm.ServiceStatus;
        }


        /// <summary>
        /// Stops the service, if stoppable.
        /// </summary>
        /// <returns>
        /// Services status information.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Stop()
        {
            return _wsm.StopService();
        }


        /// <summary>Attempts to restart the service, if restartable.</summary>
        /// <returns>
        /// Services status information.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ServiceStatus Restart()
        {
            return _wsm.RestartService();
        }


        /// <summary>
        /// Cleans up all resources used by the service manager.
        /// </summary>
        /// <param name="disposing">
        /// Flag as used by the dispose pattern.</param>
        protected override void Dispose (bool disposing)
        {
            base. Dispose (disposing);
            // The manager is created per controller instance, so it is disposed with the
            // controller.
            _wsm. Dispose();
        }

    }

}
