/*
 * Lets users in the webadmin role start, stop, restart and query a service through a
 * ServicesClient that each controller instance creates and disposes. The three actions that change
 * state need a POST with an anti-forgery token, while Status is a plain GET. Each action returns
 * the ServiceStatus that the client reports.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.Service;

namespace Rebex.SftpServer.AdminWeb.Controllers 
{
    [Authorize(Roles = "webadmin")]
    public partial class ServiceController : Controller
    {
        public ServiceController()
        {
            _sc = new ServicesClient("PritemexSftpServer");
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ServiceStatus Start()
        {
            ServiceStatus res = _sc.Start();
            return res;
        }

        [HttpGet]
        public ServiceStatus Status()
        {
            var res = _sc.Status;
            return res;
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ServiceStatus Stop()
        {
            var res = _sc.Stop();
            return res;
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ServiceStatus Restart()
        {
            var res = _sc.Restart();
            return res;
        }

        protected override void Dispose(bool disposing)
        {
            // The client is disposed before the base controller, so each instance releases the
            // client it created.
            _sc.Dispose();
            base.Dispose(disposing);
        }
    }
}
