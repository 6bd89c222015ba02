/*
 * Serves the Index and Error views for the admin web interface.
 */
namespace Rebex.SftpServer.AdminWeb.Controllers
{
    using Microsoft.AspNetCore.Mvc;

    public class HomeController : Controller
    {
        public IActionResult Index()
        {
            return View();
        }

        public IActionResult Error()
        {
            return View();
        }

    }
}
