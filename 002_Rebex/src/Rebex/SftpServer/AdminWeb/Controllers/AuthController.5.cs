/*
 * Signs users in to the admin web and reports who is signed in. Login checks the posted
 * credentials against the user store and requires the "webadmin" role. It then signs in through
 * SignInManager with a persistent cookie and returns the user's edit model. Logout signs out.
 * CurrentUser reads the NameIdentifier claim from the request principal and looks that value up by
 * name in the Identity store. Credential checks use one injected store and name lookups use the
 * other.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Users;
using System;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    public class AuthController : Controller
    {
        private readonly SignInManager<User> _signInManager;
        private readonly IUserStore _users;
        private readonly IUserStore<User> _userStore;

        public AuthController(SignInManager<User> signInManager, IUserStore users, IUserStore<User> userStore)
        {
            // Each dependency is required, so a null fails at construction instead of inside an
            // action.
            _signInManager = signInManager ?? throw new ArgumentNullException(nameof(signInManager)); ;
            _users = users ?? throw new ArgumentNullException(nameof(users));
            _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
        }

        [HttpPost]
        public async Task<object> Login([FromBody] LoginData login)
        {
            // The Required attributes on LoginData make a missing username or password fail here,
            // before any store lookup.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // ValidatePassword runs only when the user exists. Unknown user and wrong password
            // produce the same message, so the response does not show which check failed.
            if (!(_users.TryGetUser(login.Username, out User user) && user.ValidatePassword(login.Password)))
            {
                ModelState.AddModelError("username", "Invalid login or password");
                return BadRequest(ModelState);
            }

            // The role check comes after the password check, so only a caller who knew the
            // password sees the privilege hint.
            if (!user.Roles.Contains("webadmin"))
            {
                ModelState.AddModelError("username", $"User does not have webadmin privileges. Use 'pritemex.exe user update {user.Username} --webadmin' to grant admin privileges.");
                return BadRequest(ModelState);
            }

            // isPersistent keeps the auth cookie across browser sessions.
            await _signInManager.SignInAsync(user, isPersistent: true).ConfigureAwait(false);

            // https://github.com/aspnet/AspNetCore/issues/12221
            var principal = await _signInManager.CreateUserPrincipalAsync(user).ConfigureAwait(false);
            // Later code in this same request sees the new principal instead of the anonymous one
            // the request arrived with.
            HttpContext.User = principal;

            return Ok(new UserEditModel(user));
        }

        [HttpPost]
        public async Task Logout()
        {
            // HttpContext.User is then cleared, so the rest of this request is treated as signed
            // out.
            await _signInManager.SignOutAsync();

            // https://github.com/aspnet/AspNetCore/issues/12221
            HttpContext.User = null;
        }

        [HttpGet]
        public async Task<object> CurrentUser()
        {
            // The claim value is passed to FindByNameAsync, so it holds the username.
            var id = User.FindFirst(ClaimTypes.NameIdentifier);

            if (id == null)
            {
                // A caller who is not signed in gets 200 with a null body rather than an error
                // status.
                return Ok(null);
            }

            var user = await _userStore.FindByNameAsync(id.Value, System.Threading.CancellationToken.None);
            if (user == null)
            {
                // A cookie for a user who no longer exists in the store also yields null.
                return Ok(null);
            }

            return Ok(new UserEditModel(user));
        }

        public class LoginData
        {
            [System.ComponentModel.DataAnnotations.Required]
            public string Username { get; set; }
            [System.ComponentModel.DataAnnotations.Required]
            public string Password { get; set; }
        }
    }
}
