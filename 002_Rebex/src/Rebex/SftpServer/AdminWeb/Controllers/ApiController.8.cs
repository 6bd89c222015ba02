using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using FluentValidation;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.Database;
using Rebex.SftpServer.KeyManagement;
using Rebex.SftpServer.Users;
using FluentValidation.AspNetCore;
using Serilog;
using Serilog.Events;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    /// <summary>
    /// Controller used for synchronous REST API calls in the admin web UI.
    /// </summary>
    [Authorize(Roles = "webadmin")]
    [ValidateAntiForgeryToken]
    public partial class ApiController : Controller
    {
        /// <summary>Creates a new <see cref="ApiController" />.</summary>
        /// <param name="users">Virtual user list.</param>
        /// <param name="userValidator">Validator for user edit model.</param>
        /// <param name="serverConfigurationFunc">Function that loads the current server configuration.</param>
        /// <param name="userStore">User store (used during config saving for sanity checking).</param>
        /// <exception cref="ArgumentNullException">Any of the arguments is <c>null</c>.</exception>
        public ApiController(UserManager users, IValidator<UserEditModel> userValidator, Func<ServerConfiguration> serverConfigurationFunc, IUserStore userStore)
        {
            _users = users ?? throw new ArgumentNullException(nameof(users));
            _userValidator = userValidator ?? throw new ArgumentNullException(nameof(userValidator));
            _serverConfigurationFunc = serverConfigurationFunc ?? throw new ArgumentNullException(nameof(serverConfigurationFunc));
            _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
        }

        /// <summary>Adds a new user.</summary>
        /// <param name="userModel">New user data.</param>
        /// <returns><c>JSON null</c> or a list of validation errors.</returns>
        [HttpPost, RuleSetForClientSideMessages("default,name")]
        // ReSharper disable once CyclomaticComplexity - okay for a controller method
        public object AddUser([FromBody] UserEditModel userModel)
        {
            // The "default,name" rule sets match the attribute above, so the server applies the
            // same rules whose messages the client shows.
            var validationResult = _userValidator.Validate(userModel, null, "default,name");
            validationResult.AddToModelState(ModelState, null);

            // Validator errors have just been merged into ModelState, so this check covers both
            // binding and validation failures.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var newUser = userModel.ToUser(_users);

            try
            {
                // The user manager can still reject the user (for example on a name clash), so its
                // validation errors are returned the same way as the validator's.
                _users.Add(newUser);
            }
            catch (ValidationException e)
            {
                ModelStateExtensions.FromValidationException(e, ModelState, null);
                return BadRequest(ModelState);
            }

            return Json(null);
        }

        /// <summary>Gets user data for a specific user.</summary>
        /// <param name="username">User name.</param>
        /// <returns>User edit model.</returns>
        [HttpGet]
        public UserEditModel GetUser(string username)
        {
            // The username arrives URL-encoded and is decoded here before lookup, so names with
            // reserved characters resolve to the stored user.
            username = WebUtility.UrlDecode(username);
            var user = _users[username];
            return new UserEditModel(user, true);
        }

        /// <summary>Gets full list of all users.</summary>
        /// <returns>List of users.</returns>
        [HttpGet]
        public ICollection<UserEditModel> GetUsers()
        {
            var collection = _users.AllUsers();

            return collection
                .OrderBy(u => u.Username)
                .Select(u => new UserEditModel(u, false))
                .ToArray();
        }

        /// <summary>Deletes a user.</summary>
        /// <param name="username">User name.</param>
        /// <returns><c>200 OK</c>.</returns>
        [HttpDelete]
        public object RemoveUser(string username)
        {
            // Removing a user that does not exist is not an error; the call always answers 200 OK.
            _users.TryRemove(username);
            return Ok();
        }

        /// <summary>Edits an existing user.</summary>
        /// <param name="user">User edit model.</param>
        /// <returns><c>JSON null</c> or a list of validation errors.</returns>
        [HttpPost]
        // ReSharper disable once CyclomaticComplexity - okay for a controller method
        public object EditUser([FromBody] UserEditModel user)
        {
            // No validator runs here, so ModelState reflects only model binding.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Editing never creates a user; an unknown name is reported against the "username"
            // field.
            if (!_users.TryGet(user.Username, out var oldUser))
            {
                ModelState.AddModelError("username", $"User {user.Username} does not exist.");
                return BadRequest(ModelState);
            }

            // The changes are applied to the stored user object before Update, and Update's
            // validation failures are reported as model errors.
            user.ApplyToExistingUser(oldUser, _users);

            try
            {
                _users.Update(oldUser);
            }
            catch (ValidationException e)
            {
                ModelStateExtensions.FromValidationException(e, ModelState, null);
                return BadRequest(ModelState);
            }

            return Json(null);
        }

        /// <summary>Loads current server configuration.</summary>
        /// <returns>Server configuration.</returns>
        [HttpGet]
        public ServerConfiguration GetConfiguration()
        {
            // Always read from the configuration file, so the result shows what was last saved
            // rather than what the running server loaded.
            var sc = ServerConfiguration.LoadOrDefault(ConfigFiles.GenericConfigFileName, true);
            return sc;
        }

        /// <summary>Saves the configuration.</summary>
        /// <param name="co">Server configuration.</param>
        /// <returns>List of validation errors, or <c>null</c>.</returns>
        [HttpPost]
        public object SaveConfiguration([FromBody] ServerConfiguration co)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Only a change from case-sensitive to case-insensitive is checked; keeping or turning
            // on case sensitivity saves without consulting the user store.
            if (!co.Users.UsernameCaseSensitive)
            {
                // Compares against the configuration currently in force, not the submitted one, so
                // the store check runs only when the setting is actually being switched off.
                var sc = _serverConfigurationFunc.Invoke();
                if (sc.Users.UsernameCaseSensitive && !_userStore.CanDisableCaseSensitivity())
                {
                    ModelState.AddModelError("Users.UsernameCaseSensitive", "Cannot turn off username case sensitivity - users whose usernames differ only by casing exist in the database");
                    return BadRequest(ModelState);
                }
            }

            // The configuration is written over the generic config file; nothing here applies it
            // to the server that is running.
            co.SaveAsYaml(ConfigFiles.GenericConfigFileName);

            return Json(null);
        }

        /// <summary>Parses a public key and returns its parsed form, or a list of parse errors.</summary>
        /// <param name="data">Raw public key (<c>RAWPUBLICKEYBLOB</c> format).</param>
        /// <returns>Public key, or bad request with a list of parsing errors.</returns>
        [HttpPost]
        public object ParsePublicKey([FromBody] byte[] data)
        {
            try
            {
                // Any exception during parsing becomes a model error on "publicKey" carrying the
                // exception message, instead of a server error.
                return PublicKeySection.Load(data);
            }
            catch (Exception e)
            {
                ModelState.AddModelError("publicKey", e.Message);
                return BadRequest(ModelState);
            }
        }

        /// <summary>Loads keys at given path.</summary>
        /// <param name="path">Directory path, or full path to a .pem file.</param>
        /// <returns>Private key group, including errors and warnings collected while loading.</returns>
        [HttpPost]
        public PrivateKeyGroup LoadKeys([FromBody] string path)
        {
            // Each call builds its own sink and logger, so the errors and warnings returned belong
            // to this load alone and do not reach the application's main log.
            var sink = new LogEventCollectorSink();
            var logger = new LoggerConfiguration().AuditTo.Sink(sink).CreateLogger();

            var loader = new KeyLoader(logger);
            loader.AddSearchPath(path);

            // The key list is read after AddSearchPath returns, so the sink has by then collected
            // everything logged during loading.
            return new PrivateKeyGroup
            {
                Errors = sink.Errors,
                Warnings = sink.Warnings,
                Path = path,
                AssociatedKeys = loader.Keys.Select(k => new KeyInfo(k)).ToArray()
            };
        }
    }
}
