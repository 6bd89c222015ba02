/*
 * Returns the Index and Error views without passing any model data.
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
