/*
 * Handles sign-in, sign-out and current-user lookup for the admin web. Login validates the posted
 * body, checks the user name and password against the user store, then requires the "webadmin"
 * role before issuing a persistent sign-in through the SignInManager. It also sets the request's
 * principal directly and returns the user's edit model. CurrentUser reads the name-identifier
 * claim from the authenticated principal and loads that user through the identity user store.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Users;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using System.Linq;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    public partial class AuthController : Controller
    {
        /// <summary>
        /// Each dependency is checked here, so a constructed controller never holds a null
        /// collaborator.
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
            {
                return BadRequest(ModelState);
            }

            // check username+password
            if (!_users.TryGetUser(login.Username, out User user) || !user.ValidatePassword(login.Password))
            {
                // An unknown user name and a wrong password give the same error, filed under the
                // "username" key.
                ModelState.AddModelError("username", "Invalid login or password");
                return BadRequest(ModelState);
            }

            // user is associated with the "webadmin" role
            if (!user.Roles.Contains("webadmin"))
            {
                // The user's credentials are valid at this point, but without the role no sign-in
                // happens.
                ModelState.AddModelError("username", $"User does not have webadmin privileges. Use 'pritemex.exe user update {user.Username} --webadmin' to grant admin privileges.");
                return BadRequest(ModelState);
            }

            // sign in the user 
            // https://docs.microsoft.com/en-us/aspnet/core/security/authentication/cookie?view=aspnetcore-2.2

            await _signInManager.SignInAsync(user, true).ConfigureAwait(false);
            // SignInAsync only issues the cookie for later requests, so the principal is built and
            // assigned here for code running later in this request.
            var principal = await _signInManager.CreateUserPrincipalAsync(user).ConfigureAwait(false);
            base.HttpContext.User = principal;

            return Ok(new UserEditModel(user, suppressPasswordOutput: false));
        }

        [HttpPost]
        public async Task Logout()
        {
            await this._signInManager.SignOutAsync();
            // Clearing the principal keeps the rest of this request from seeing the signed-out
            // identity.
            this.HttpContext.User = null;
        }

        [HttpGet]
        public async Task<object> CurrentUser()
        {
            // This is the standard NameIdentifier claim type; its value is used below as a user
            // name, not an id.
            var nameId = base.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
            // An anonymous caller gets a 200 response with a null body rather than an error.
            if (nameId == null)
                return Ok(null);

            var user = await _userStore.FindByNameAsync(nameId.Value, CancellationToken.None);
            return Ok(new UserEditModel(user, suppressPasswordOutput: false));
        }

        public class LoginData
        {
            /// <summary>
            /// A missing Username or Password makes ModelState invalid, so Login returns BadRequest
            /// before any lookup.
            /// </summary>
            [System.ComponentModel.DataAnnotations.Required] public string Username { get; set; }
            [System.ComponentModel.DataAnnotations.Required] public string Password { get; set; }
        }
    }
}
