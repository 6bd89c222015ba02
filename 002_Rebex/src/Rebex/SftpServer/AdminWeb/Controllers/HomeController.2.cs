/*
 * Serves the main page and error page, each rendering the view named after its action.
 */
using Microsoft.AspNetCore.Mvc;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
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
