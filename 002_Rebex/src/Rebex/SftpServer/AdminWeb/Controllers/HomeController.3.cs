/*
 * Serves the admin web's main page and its error page, each rendering its default view.
 */
namespace Rebex.SftpServer.AdminWeb.Controllers
{
   using Microsoft.AspNetCore.Mvc;

   public class HomeController: Controller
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
