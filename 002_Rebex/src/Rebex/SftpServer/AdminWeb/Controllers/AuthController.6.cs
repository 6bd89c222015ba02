/*
 * Signs users in and out of the admin web API and reports who is signed in. Login checks the
 * posted credentials against one user store, requires the "webadmin" role, then signs in through
 * the Identity SignInManager and returns the user's edit model. CurrentUser reads the
 * name-identifier claim from the request principal and looks the user up by name through the
 * Identity user store. Logout signs out and clears the request principal.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.AdminWeb.Controllers {
    public class AuthController : Controller {
        private readonly SignInManager<User> _signInManager;
        private readonly IUserStore _users;
        private readonly IUserStore<User> _userStore;

        public AuthController(SignInManager<User> signInManager, IUserStore users, IUserStore<User> userStore) {
            _signInManager = signInManager ?? throw new ArgumentNullException(nameof(signInManager));
            _users = users ?? throw new ArgumentNullException(nameof(users));
            _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
        }

        [HttpPost]
        public async Task<object> Login([FromBody] LoginData login) {
            if (!ModelState.IsValid) return BadRequest(ModelState);

            // Short-circuiting means ValidatePassword runs only for a user that was found. An
            // unknown user and a wrong password give the same error on the username field.
            if (!_users.TryGetUser(login.Username, out var user) || !user.ValidatePassword(login.Password)) {
                ModelState.AddModelError("username", "Invalid login or password");
                return BadRequest(ModelState);
            }

            // Valid credentials are still refused without the "webadmin" role, and the error names
            // the command that grants it.
            if (!user.Roles.Contains("webadmin")) {
                ModelState.AddModelError("username", "User does not have webadmin privileges. Use 'pritemex.exe user update " + user.Username + " --webadmin' to grant admin privileges.");
                return BadRequest(ModelState);
            }

            // The true argument makes the sign-in persistent.
            await _signInManager.SignInAsync(user, true).ConfigureAwait(false);
            var userPrincipal = await _signInManager.CreateUserPrincipalAsync(user).ConfigureAwait(false);
            // SignInAsync does not change the principal of the request in progress, so it is set
            // here for any code later in this request.
            HttpContext.User = userPrincipal;
            return Ok(new UserEditModel(user, false));
        }

        [HttpPost]
        public async Task Logout() {
            await _signInManager.SignOutAsync();
            HttpContext.User = null;
        }

        [HttpGet]
        public async Task<object> CurrentUser() {
            // This is the standard name-identifier claim type URI, which carries the username.
            var usernameClaim = User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
            // An anonymous caller gets 200 with a null body, not an error.
            if (usernameClaim == null) return Ok(null);
            var user = await _userStore.FindByNameAsync(usernameClaim.Value, CancellationToken.None);
            return Ok(new UserEditModel(user, false));
        }

        public class LoginData {
            [Required]
            public string Username { get; set; }

            [Required]
            public string Password { get; set; }
        }
    }
}
