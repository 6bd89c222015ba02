/*
 * Serves the admin web's views: Index renders the main page, and Error renders the error page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [Route("[controller]/[action]")]
    public class HomeController : Controller
    {
        public IActionResult Index()
        {
            return View();
        }

        public IActionResult Error() => View();
    }
}
