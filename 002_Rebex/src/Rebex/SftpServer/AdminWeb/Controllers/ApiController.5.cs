/*
 * Serves the admin web UI's JSON API for managing server users, reading and saving the server
 * configuration, parsing public keys and inspecting private key files. User operations go through
 * the injected UserManager. Validation failures, whether from the validator or from
 * ValidationException thrown by the manager, are copied into ModelState and returned as 400
 * responses. Configuration is loaded from and saved to ServerPaths.ConfigPath, and the injected
 * function supplies the configuration compared against on save. Key endpoints build their own
 * loader per request and return either the parsed data or the collected errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FluentValidation;
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.KeyManagement;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [ValidateAntiForgeryToken]  // protect against CSRF
    [Authorize(Roles = "webadmin")]  // authenticate all requests to this controller
    public partial class ApiController : Controller
    {

        /// <summary>
        /// Each dependency is checked before it is stored, so a null argument throws
        /// ArgumentNullException naming that parameter.
        /// </summary>
        public ApiController(UserManager users, IValidator<UserEditModel> userValidator,
            Func<ServerConfiguration> serverConfigurationFunc, IUserStore userStore)
        {
            if (users == null)
            {
                throw new ArgumentNullException(nameof(users));
            }

            _users = users;
            if (userValidator == null)
            {
                throw new ArgumentNullException(nameof(userValidator));
            }

            _userValidator = userValidator;
            if (serverConfigurationFunc == null)
            {
                throw new ArgumentNullException(nameof(serverConfigurationFunc));
            }

            _serverConfigurationFunc = serverConfigurationFunc;
            if (userStore == null)
            {
                throw new ArgumentNullException(nameof(userStore));
            }

            _userStore = userStore;
        }

        [HttpPost]
        [RuleSetForClientSideMessages("default,name")]
        public object AddUser([FromBody] UserEditModel userModel)
        {
            // Runs both the default and name rule sets. EditUser never calls this validator, so
            // the name rules are enforced only when adding.
            var validationResult = _userValidator.Validate(userModel, ruleSet: "default,name");
            validationResult.AddToModelState(ModelState, null);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            User user = userModel.ToUser(_users);
            try
            {
                // Add can still reject the user by throwing ValidationException, which is turned
                // into model state errors so the client gets the same 400 shape as for validator
                // failures.
                _users.Add(user);
            }
            catch (ValidationException ex)
            {
                ex.AddToModelState(ModelState, null);
                return BadRequest(ModelState);
            }

            // A null JSON body is the success signal for the client.
            return new JsonResult(null);
        }

        [HttpGet]
        public UserEditModel GetUser(string username)
        {
            // The route value is URL-decoded before lookup, so a%40b is looked up as a@b.
            username = WebUtility.UrlDecode(username);

            User user = _users[username];
            var model = new UserEditModel(user, true);

            return model;
        }

        [HttpGet]
        public ICollection<UserEditModel> GetUsers()
        {
            IReadOnlyCollection<User> userList = _users.AllUsers();

            // Users are ordered by username with the default string comparer before conversion to
            // models.
            return userList.OrderBy(u => u.Username).Select(u => new UserEditModel(u, false)).ToArray();
        }

        [HttpDelete]
        public object RemoveUser(string username)
        {
            // The TryRemove result is ignored, so removing a nonexistent user still answers 200
            // OK.
            _users.TryRemove(username);
            return Ok();
        }

        [HttpPost]
        public object EditUser([FromBody] UserEditModel user)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Only model binding errors were checked above, so a missing user is reported as a
            // username error rather than being created.
            if (!_users.TryGet(user.Username, out User targetUser))
            {
                ModelState.AddModelError("username", $"User {user.Username} does not exist.");
                return BadRequest(ModelState);
            }

            // The edit model's values are copied onto the stored user object, and Update then
            // persists that same object.
            user.ApplyToExistingUser(targetUser, _users);
            try
            {
                _users.Update(targetUser);
            }
            catch (ValidationException ex)
            {
                ex.AddToModelState(ModelState, null);
                return BadRequest(ModelState);
            }

            return new JsonResult(null);
        }

        [HttpGet]
        public ServerConfiguration GetConfiguration()
        {
            // Reads the file on each call rather than using the injected configuration function.
            var configuration = ServerConfiguration.LoadOrDefault(ServerPaths.ConfigPath, true);
            return configuration;
        }

        [HttpPost]
        public object SaveConfiguration([FromBody] ServerConfiguration co)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Only switching sensitivity off is guarded. If the current configuration is case
            // sensitive and the store has names like Bob and bob, the save is refused.
            if (!co.Users.UsernameCaseSensitive)
            {
                bool isSensitive = _serverConfigurationFunc().Users.UsernameCaseSensitive;
                if (isSensitive && !_userStore.CanDisableCaseSensitivity())
                {
                    ModelState.AddModelError("Users.UsernameCaseSensitive",
                        "Cannot turn off username case sensitivity - users whose usernames differ only by casing exist in the database");
                    return BadRequest(ModelState);
                }
            }

            co.SaveAsYaml(ServerPaths.ConfigPath);
            return new JsonResult(null);
        }

        [HttpPost]
        public object ParsePublicKey([FromBody] byte[] data)
        {
            try
            {
                return PublicKeySection.Load(data);
            }
            catch (Exception ex)
            {
                // Any parsing exception becomes a publicKey error carrying the exception's
                // message.
                ModelState.AddModelError("publicKey", ex.Message);
                return BadRequest(ModelState);
            }
        }

        [HttpPost]
        public PrivateKeyGroup LoadKeys([FromBody] string path)
        {
            // The in-memory audit sink gathers the loader's errors and warnings for this one
            // request.
            var auditSink = new PrivateKeyAuditSinkInMemory();
            var logger = new Serilog.LoggerConfiguration()
                .AuditTo.Sink(auditSink)
                .CreateLogger();

            var loader = new PrivateKeyFileLoader(logger, Array.Empty<string>());

            // The return value is not used; the outcome is taken from ReadKeys and the sink's
            // errors.
            loader.TryLoadFromPath(path);

            // Errors, warnings and any keys that were read are returned together, so a partially
            // failed load still reports the keys it found.
            var result = new PrivateKeyGroup
            {
                Errors = auditSink.Errors,
                Warnings = auditSink.Warnings,
                Path = path,
                AssociatedKeys = loader.ReadKeys.Select(k => new KeyInfo(k)).ToArray()
            };

            return result;
        }
    }
}
