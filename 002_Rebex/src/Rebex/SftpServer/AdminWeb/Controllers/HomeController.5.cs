/*
 * Serves the admin site's main page and error page as plain views.
 */
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;

namespace Rebex.SftpServer.AdminWeb.Controllers {
    public class HomeController : Controller {
        public IActionResult Index() {
            return View();
        }

        public IActionResult Error() {
            return View();
        }
    }
}
