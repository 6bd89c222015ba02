/*
 * Lets web administrators start, stop, restart and query a named system service, each action
 * delegating to a ServiceWebManager. The state-changing POST actions require an anti-forgery
 * token; the status GET does not.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Service;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
	[Authorize(Roles = "webadmin")] // allow only administrators to make requests
	public class ServiceController : Controller
	{
		private readonly ServiceWebManager _wsm;

		[HttpPost]
		[ValidateAntiForgeryToken] // For AJAX
		public ServiceStatus Start()
		{
			return _wsm.StartService();
		}

		[HttpGet]
		public ServiceStatus Status()
		{
			return _wsm.Status;
		}

		[HttpPost]
		[ValidateAntiForgeryToken] // For AJAX
		public ServiceStatus Stop()
		{
			return _wsm.StopService();
		}

		[HttpPost]
		[ValidateAntiForgeryToken] // For AJAX
		public ServiceStatus Restart()
		{
			return _wsm.RestartService();
		}

		protected override void Dispose(bool disposing)
		{
			// Each controller instance builds its own manager in the constructor, so it releases
			// it here.
			_wsm.Dispose();
			base.Dispose(disposing);
		}

		public ServiceController()
		{
			_wsm = new ServiceWebManager("PritemexSftpServer");
		}
	}
}
