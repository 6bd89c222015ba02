/*
 * Handles sign-in, sign-out and current-user lookup for the admin web UI. Login checks the
 * credentials against IUserStore and requires the "webadmin" role. It then signs in through
 * SignInManager with a persistent cookie and returns the user as a UserEditModel. CurrentUser
 * reads the NameIdentifier claim from the request principal and looks that value up by name in the
 * identity store.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Rebex.SftpServer.Users;
using System.ComponentModel.DataAnnotations;
using Rebex.SftpServer.Logger;
using Rebex.SftpServer.AdminWeb.Models;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    public partial class AuthController : Controller
    {
        private readonly SignInManager<User> _signInManager;
        private readonly IUserStore _users;
        private readonly IUserStore<User> _userStore;

        /// <summary>
        /// All three dependencies are required; a null throws ArgumentNullException at
        /// construction.
        /// </summary>
        public AuthController(SignInManager<User> signInManager, IUserStore users, IUserStore<User> userStore)
        {
            _signInManager = signInManager ?? throw new ArgumentNullException(nameof(signInManager));
            _users = users ?? throw new ArgumentNullException(nameof(users));
            _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
        }

        [HttpPost]
        public async Task<object> Login([FromBody]LoginData login)
        {
            // The Required attributes on LoginData fail here when either field is missing, before
            // any store lookup.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // An unknown user and a wrong password both produce the same error on "username".
            if (!_users.TryGetUser(login.Username, out var operatorUser) || !operatorUser.ValidatePassword(login.Password))
            {
                ModelState.AddModelError("username", "Invalid login or password");
                return BadRequest(ModelState);
            }

            // Valid credentials are not enough: an account without the webadmin role is rejected
            // with a hint naming the command that grants it.
            if (!operatorUser.Roles.Contains("webadmin"))
            {
                ModelState.AddModelError("username", $"User does not have webadmin privileges. Use 'pritemex.exe user update {operatorUser.Username} --webadmin' to grant admin privileges.");
                return BadRequest(ModelState);
            }

            // The second argument, true, makes the sign-in cookie persistent.
            await _signInManager.SignInAsync(operatorUser, true).ConfigureAwait(false);
            var principal = await _signInManager.CreateUserPrincipalAsync(operatorUser).ConfigureAwait(false);

            // The cookie only applies to later requests, so this assignment lets the rest of the
            // current request see the new principal.
            HttpContext.User = principal;

            return Ok(new UserEditModel(operatorUser, false));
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
            var userIdClaim = User.FindFirst(ClaimTypes.NameIdentifier);
            // Anonymous requests get 200 with a null body rather than an error.
            if (userIdClaim == null)
                return Ok(null);

            // The NameIdentifier claim's value is passed as a user name to FindByNameAsync.
            var user = await _userStore.FindByNameAsync(userIdClaim.Value, CancellationToken.None);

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
