/*
 * Handles sign-in for the admin web UI. Login checks the posted credentials through the
 * authenticator and admits only users who hold the webadmin role. It then signs them in
 * persistently and returns their edit model. Logout ends the sign-in. CurrentUser resolves the
 * signed-in user from the name-identifier claim and returns null when there is no claim or no
 * matching user.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using Rebex.SftpServer.AdminWeb.Models;
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Authorization;
using Rebex.SftpServer.Users;
using System.ComponentModel.DataAnnotations;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [AllowAnonymous]
    [Route("[controller]/[action]")]
    public class AuthController : Controller
    {
        readonly IUserStore _users;
        readonly SignInManager<User> _signInManager;
        readonly IUserStore<User> _userStore;
        readonly IUserAuthenticator _authenticator;

        public AuthController(
            SignInManager<User> signInManager,
            IUserStore users,
            IUserStore<User> userStore,
            IUserAuthenticator authenticator)
        {
            if (authenticator == null)
                throw new ArgumentNullException(nameof(authenticator));
            _authenticator = authenticator;

            if (signInManager == null)
                throw new ArgumentNullException(nameof(signInManager));
            _signInManager = signInManager;

            if (users == null)
                throw new ArgumentNullException(nameof(users));
            _users = users;

            if (userStore == null)
                throw new ArgumentNullException(nameof(userStore));
            _userStore = userStore;
        }

        /// <summary>
        /// Request body for Login. The Required attributes make ModelState invalid when either
        /// field is missing, and Login checks this before calling the authenticator.
        /// </summary>
        public class LoginData
        {
            [Required]
            public string Username { get; set; }

            [Required]
            public string Password { get; set; }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<object> Login([FromBody] LoginData login)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var remoteAddress = Request.HttpContext.Connection.RemoteIpAddress;

            // Besides the credentials, the caller's remote IP is passed to the authenticator, and
            // the third argument is null. On success, user receives the matching account, which
            // the role check below relies on.
            var loginResult = _authenticator.Authenticate(login.Username, login.Password, null, remoteAddress, out var user);
            switch (loginResult)
            {
                // Locked and failed logins both attach their error to the username field and
                // return a 400 with the model state.
                case UserLoginResult.AccountLocked:
                    ModelState.AddModelError("username", "Account is currently locked");
                    return BadRequest(ModelState);

                case UserLoginResult.InvalidUsernameOrPassword:
                    ModelState.AddModelError("username", "Invalid login or password");
                    return BadRequest(ModelState);

                case UserLoginResult.Success:
                    // Correct credentials are not enough: only accounts whose Roles contain
                    // webadmin may sign in. Any other account gets a 400 with instructions for
                    // granting the role.
                    if (user.Roles.Contains("webadmin") == false)
                    {
                        ModelState.AddModelError("username", $"User does not have webadmin privileges. Use 'pritemex.exe user update {user.Username} --webadmin' to grant admin privileges.");
                        return BadRequest(ModelState);
                    }

                    // Passing true makes the sign-in persistent. The sign-in affects later
                    // requests, not this one, so HttpContext.User is set to a freshly built
                    // principal for the rest of this request.
                    await _signInManager.SignInAsync(user, true).ConfigureAwait(false);
                    var principal = await _signInManager.CreateUserPrincipalAsync(user).ConfigureAwait(false);
                    HttpContext.User = principal;
                    return Ok(new UserEditModel(user));

                // Any other authenticator result throws NotSupportedException instead of signing
                // the user in.
                default:
                    throw new NotSupportedException();

            }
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
            // The claim's value is used as a user name in the store lookup below. Anonymous
            // callers have no such claim and get a null result.
            var userIdClaim = User.FindFirst(ClaimTypes.NameIdentifier);
            if (userIdClaim == null)
            {
                return Ok(null);
            }

            var user = await _userStore.FindByNameAsync(userIdClaim.Value, default(System.Threading.CancellationToken));
            // If the claim is valid but its user no longer exists in the store, the session is
            // ended so the stale sign-in is not kept.
            if (user == null)
            {
                await _signInManager.SignOutAsync();
                HttpContext.User = null;
                return Ok(null);
            }

            return Ok(new UserEditModel(user));
        }
    }
}
