/*
 * Handles sign-in for the admin web. Login checks the posted credentials against one user store,
 * requires the webadmin role, then signs in with a persistent cookie and returns the user's edit
 * model. Logout signs out. CurrentUser reads the name claim from the current principal and looks
 * the user up through the Identity store.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Users;
using AuthenticationProperties = Microsoft.AspNetCore.Authentication.AuthenticationProperties;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    public class AuthController : Controller
    {
        /// <summary>
        /// Request body for Login. Both fields are required, so a missing value makes ModelState
        /// invalid and Login returns 400 before any user lookup.
        /// </summary>
        public class LoginData
        {
            [Required]
            public string Username { get; set; }

            [Required]
            public string Password { get; set; }
        }

        private readonly SignInManager<User> _signInManager;
        private readonly IUserStore _users;
        private readonly IUserStore<User> _userStore;

        /// <summary>
        /// Each dependency is required, so a missing registration fails when the controller is
        /// built rather than mid-request.
        /// </summary>
        public AuthController(SignInManager<User> signInManager, IUserStore users, IUserStore<User> userStore)
        {
            _signInManager = signInManager ?? throw new ArgumentNullException(nameof(signInManager));
            _users = users ?? throw new ArgumentNullException(nameof(users));
            _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
        }

        [HttpPost]
        public async Task<object> Login([FromBody] LoginData login)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // An unknown user and a wrong password get the same message. The short-circuit means
            // ValidatePassword runs only on a user that was found.
            if (!_users.TryGetUser(login.Username, out User user) || !user.ValidatePassword(login.Password))
            {
                ModelState.AddModelError("username", "Invalid login or password");
                return BadRequest(ModelState);
            }

            // Valid credentials without the webadmin role are still rejected with 400, and no
            // cookie is issued.
            if (!user.Roles.Contains("webadmin"))
            {
                ModelState.AddModelError("username", $"User does not have webadmin privileges. Use 'pritemex.exe user update {user.Username} --webadmin' to grant admin privileges.");
                return BadRequest(ModelState);
            }

            // https://docs.microsoft.com/en-us/aspnet/core/security/authentication/cookie?view=aspnetcore-2.2

            await _signInManager.SignInAsync(user, true).ConfigureAwait(false);

            // SignInAsync only sets the cookie for later requests. Replacing HttpContext.User lets
            // the rest of this request see the signed-in principal.
            var claimPrincipal = await _signInManager.CreateUserPrincipalAsync(user).ConfigureAwait(false);
            HttpContext.User = claimPrincipal;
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
            // The NameIdentifier claim's value is used as the user name for the store lookup. An
            // anonymous caller has no such claim and gets an empty Ok result instead of an error.
            var userIdClaim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier);

            if (userIdClaim == null)
                return Ok(null);

            var user = await _userStore.FindByNameAsync(userIdClaim.Value, System.Threading.CancellationToken.None);

            return Ok(new UserEditModel(user, false));
        }
    }
}
