using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Service;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
	/// <summary>
	/// Controller used for managing the Windows service operation.
	/// </summary>
	[Authorize(Roles = "webadmin")]
	public partial class ServiceController : Controller
	{
		/// <summary>
		/// Starts the service.
		/// </summary>
		[HttpPost]
		[ValidateAntiForgeryToken]
		public ServiceStatus Start() => _wsm.Start();

		/// <summary>
		/// Gets the status of the service.
		/// </summary>
		[HttpGet]
		public ServiceStatus Status() => _wsm.Status;

		/// <summary>
		/// Stops the service and returns its resulting status.
		/// </summary>
		[HttpPost]
		[ValidateAntiForgeryToken]
		public ServiceStatus Stop() => _wsm.Stop();

		[HttpPost]
		[ValidateAntiForgeryToken]
		public ServiceStatus Restart() => _wsm.Restart();
		
		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
			// The service manager is disposed after the base controller, once per controller
			// instance.
			_wsm.Dispose();
		}

		/// <summary>
		/// Each request gets its own manager for the service named "PritemexSftpServer".
		/// </summary>
		public ServiceController() => _wsm = new ProWinServiceManager("PritemexSftpServer");
	}
}
