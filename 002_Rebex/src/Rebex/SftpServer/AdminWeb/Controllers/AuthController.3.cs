/*
 * Signs users in and out of the admin web and reports who is signed in. Login checks the posted
 * name and password against the server's own user store, requires the "webadmin" role, then signs
 * in through ASP.NET Core Identity with a persistent session. CurrentUser instead reads the name
 * from the NameIdentifier claim and looks it up in the Identity store, so both stores must know
 * the same users.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Claims;
using System.Threading;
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
        private readonly Users.IUserStore _users;
        private readonly IUserStore<User> _userStore;

        public AuthController(SignInManager<User> signInManager, Users.IUserStore users, IUserStore<User> userStore)
        {
            // A null dependency fails construction at once instead of failing on the first
            // request.
            _signInManager = signInManager ?? throw new ArgumentNullException(nameof(signInManager));
            _users = users ?? throw new ArgumentNullException(nameof(users));
            _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
        }

        /// <summary>
        /// The [Required] attributes mark missing fields as model errors, which Login checks before
        /// it looks up anyone.
        /// </summary>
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
                return BadRequest(ModelState);

            // An unknown user and a wrong password give the same message under the "username" key.
            if (!_users.TryGetUser(login.Username, out User user) || !user.ValidatePassword(login.Password))
            {
                ModelState.AddModelError("username", "Invalid login or password");
                return BadRequest(ModelState);
            }

            // The role is checked only after the credentials pass, so only a valid non-admin user
            // sees this message.
            if (!user.Roles.Contains("webadmin"))
            {
                ModelState.AddModelError("username", "User does not have webadmin privileges. Use 'pritemex.exe user update " + user.Username + " --webadmin' to grant admin privileges.");
                return BadRequest(ModelState);
            }

            // The second argument makes the sign-in persistent.
            await _signInManager.SignInAsync(user, true, null).ConfigureAwait(false);
            var principal = await _signInManager.CreateUserPrincipalAsync(user).ConfigureAwait(false);
            // SignInAsync only affects later requests, so the new principal is assigned here so
            // that the rest of this request sees the user.
            HttpContext.User = principal;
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
            // An anonymous caller has no such claim and gets an Ok result with a null value, not
            // an error.
            var claim = User.FindFirst(ClaimTypes.NameIdentifier);
            if (claim == null)
                return Ok(null);

            // The claim value is looked up as a user name.
            var user = await _userStore.FindByNameAsync(claim.Value, CancellationToken.None);
            return Ok(new UserEditModel(user, false));
        }
    }
}
