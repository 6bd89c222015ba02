/*
 * Handles sign-in, sign-out and current-user lookup for the admin web interface. Login checks the
 * posted credentials against the user store and requires the webadmin role. It then signs in
 * through SignInManager with a persistent cookie and returns a UserEditModel for the user. Logout
 * clears the sign-in. CurrentUser reads the name-identifier claim from the request principal and
 * reloads the user through the Identity user store.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    public class AuthController : Controller
    {
        private readonly SignInManager<User> _signInManager;
        private readonly IUserStore _users;
        private readonly IUserStore<User> _userStore;

        public AuthController(SignInManager<User> signInManager, IUserStore users,
            IUserStore<User> userStore)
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

            User user;
            // The short-circuit calls ValidatePassword only when the user exists, and an unknown
            // user or a wrong password gets the same error under "username".
            if (!_users.TryGetUser(login.Username, out user) || !user.ValidatePassword(login.Password))
            {
                ModelState.AddModelError("username", "Invalid login or password");
                return BadRequest(ModelState);
            }
            // Users with valid credentials but no webadmin role are rejected here, before any
            // sign-in takes place.
            if (!user.Roles.Contains("webadmin"))
            {
                ModelState.AddModelError("username", $"User does not have webadmin privileges. Use 'pritemex.exe user update {user.Username} --webadmin' to grant admin privileges.");
                return BadRequest(ModelState);
            }

            // Passing true makes the authentication cookie persistent, so it outlives the browser
            // session.
            await _signInManager.SignInAsync(user, true).ConfigureAwait(false);

            var principal = await _signInManager.CreateUserPrincipalAsync(user).ConfigureAwait(false);
            // SignInAsync only issues the cookie for later requests, so setting HttpContext.User
            // makes the new principal visible for the rest of this request.
            HttpContext.User = principal;

            return Ok(new UserEditModel(user, false));
        }

        [HttpPost]
        public async Task Logout()
        {
            await _signInManager.SignOutAsync();

            // This clears the principal for the remainder of the current request as well.
            HttpContext.User = null;
        }

        [HttpGet]
        public async Task<object> CurrentUser()
        {
            // Anonymous requests carry no such claim and get a 200 response with a null body.
            var uidClaim = User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
            if (uidClaim == null)
                return Ok(null);

            // The claim value is looked up as a user name.
            var user = await _userStore.FindByNameAsync(uidClaim.Value, System.Threading.CancellationToken.None);

            return Ok(new UserEditModel(user, false));
        }

        public class LoginData
        {
            [Required]
            public string Username { get; set; }
            [Required]
            public string Password { get; set; }
        }

    }
}
