/*
 * Handles admin web sign-in. Login checks the posted credentials against the server's user store
 * and requires the webadmin role. It then signs in through ASP.NET Core Identity with a persistent
 * cookie and returns the user's edit model. Logout clears the sign-in. CurrentUser reads the name
 * identifier claim from the request's principal and loads that user through the Identity store.
 * _users serves the password and role checks, while _userStore serves lookups from claims.
 */
namespace Rebex.SftpServer.AdminWeb.Controllers
{
   using System;
   using System.ComponentModel.DataAnnotations;
   using System.Linq;
   using System.Security.Claims;
   using System.Threading.Tasks;
   using Microsoft.AspNetCore.Identity;
   using Microsoft.AspNetCore.Mvc;
   using Rebex.SftpServer.AdminWeb.Models;
   using Rebex.SftpServer.Users;

   public class AuthController : Controller
   {
      private const string AdminRole = "webadmin";

      private readonly SignInManager<User> _signInManager;
      private readonly IUserStore _users;
      private readonly IUserStore<User> _userStore;

      public AuthController(SignInManager<User> signInManager, IUserStore users, IUserStore<User> userStore)
      {
         // Each dependency is required, so a null fails construction rather than the first
         // request.
         _signInManager = signInManager ?? throw new ArgumentNullException(nameof(signInManager));
         _users = users ?? throw new ArgumentNullException(nameof(users));
         _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
      }

      public class LoginData
      {
         [Required]
         public string Username { get; set; }
         [Required]
         public string Password { get; set; }
      }

      [HttpPost]
      public async Task<object> Login([FromBody] LoginData login)
      {
         if (!ModelState.IsValid)
         {
            return BadRequest(ModelState);
         }

         // An unknown user and a wrong password share one message, so the response does not tell
         // which of the two failed.
         if (!_users.TryGetUser(login.Username, out var user) || !user.ValidatePassword(login.Password))
         {
            ModelState.AddModelError("username", "Invalid login or password");
            return BadRequest(ModelState);
         }

         if (!user.Roles.Contains(AdminRole))
         {
            ModelState.AddModelError("username", $"User does not have {AdminRole} privileges. Use 'pritemex.exe user update {user.Username} --webadmin' to grant admin privileges.");
            return BadRequest(ModelState);
         }

         // Passing true makes the sign-in cookie persistent across browser sessions.
         await _signInManager.SignInAsync(user, true).ConfigureAwait(false);

         // The cookie only affects later requests, so the principal is also set on this request's
         // context for code that runs after this point.
         var claimsPrincipal = await _signInManager.CreateUserPrincipalAsync(user).ConfigureAwait(false);
         HttpContext.User = claimsPrincipal;

         return Ok(new UserEditModel(user, false));
      }


      [HttpPost]
      public async Task Logout()
      {
         await _signInManager.SignOutAsync();
         HttpContext.User = null;
      }

      [HttpGet]
      public async Task<object> CurrentUser()
      {
         // The claim is null when the request carries no signed-in user, and the client then gets
         // an OK response with a null body.
         var userID = User.FindFirst(ClaimTypes.NameIdentifier);
         if (userID == null)
         {
            return Ok(null);
         }

         var user = await _userStore.FindByNameAsync(userID.Value, System.Threading.CancellationToken.None);

         return Ok(new UserEditModel(user, false));
      }
   }
}
