/*
 * Serves the admin web's main page and error page, each rendering its default view without a
 * model.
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
