/*
 * Handles sign-in for the admin web UI. Login checks the posted credentials against the user store
 * and requires the "webadmin" role. It then signs the user in with a persistent cookie and returns
 * the user's edit model. Logout clears the sign-in. CurrentUser takes the NameIdentifier claim
 * from the request principal and looks the user up by that name. The constructor rejects a null
 * for any of its three dependencies.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    public partial class AuthController : Controller
    {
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

            // An unknown user name and a wrong password produce the same error message.
            // ValidatePassword runs only after the lookup has found a user.
            if (!_users.TryGetUser(login.Username, out var user) || !user.ValidatePassword(login.Password))
            {
                ModelState.AddModelError("username", "Invalid login or password");
                return BadRequest(ModelState);
            }

            // The role check runs only after the credentials pass. A valid user without the role
            // gets a message that includes their own user name.
            if (!user.Roles.Contains("webadmin"))
            {
                ModelState.AddModelError("username",
                    "User does not have webadmin privileges. Use 'pritemex.exe user update " + user.Username + 
                    " --webadmin' to grant admin privileges.");

                return BadRequest(ModelState);
            }

            // Passing true makes the authentication cookie persistent, so it can outlive the
            // browser session.
            await _signInManager.SignInAsync(user, true).ConfigureAwait(false);
            // The cookie takes effect only on later requests, so the principal is built and set on
            // HttpContext to make the current request see the signed-in user.
            var principal = await _signInManager.CreateUserPrincipalAsync(user).ConfigureAwait(false);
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
            // An anonymous request has no NameIdentifier claim and gets an Ok response whose body
            // is null instead of an error.
            var nameIdentifierClaim = User.FindFirst(ClaimTypes.NameIdentifier);
            if (nameIdentifierClaim == null)               
                return Ok(null);

            var user = await _userStore.FindByNameAsync(nameIdentifierClaim.Value, global::System.Threading.CancellationToken.None);
            return Ok(new UserEditModel(user, false));
        }

        /// <summary>
        /// Both properties are Required, so a body missing either one makes ModelState invalid and
        /// Login returns BadRequest before any lookup.
        /// </summary>
        public class LoginData
        {       
            [System.ComponentModel.DataAnnotations.Required]
            public string Username { get; set; }
            
            [System.ComponentModel.DataAnnotations.Required]
            public string Password { get; set; }
        }
    }
}
