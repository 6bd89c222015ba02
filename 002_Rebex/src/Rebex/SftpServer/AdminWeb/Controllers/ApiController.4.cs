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
using ValidationException = FluentValidation.ValidationException;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    /// <summary>
    /// MVC controller for AdminWeb, mapped to routes
    /// </summary>
    [Authorize(Roles = "webadmin")]
    [ValidateAntiForgeryToken]
    public partial class ApiController : Controller
    {
        public ApiController(UserManager users, IValidator<UserEditModel> userValidator, Func<ServerConfiguration> serverConfigurationFunc, IUserStore userStore)
        {
            _users = users ?? throw new ArgumentNullException(nameof(users));
            _userValidator = userValidator ?? throw new ArgumentNullException(nameof(userValidator)); ;
            _serverConfigurationFunc = serverConfigurationFunc ?? throw new ArgumentNullException(nameof(serverConfigurationFunc));
            _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
        }

        /// <summary>
        /// Adds a user to the user database.
        /// </summary>
        [HttpPost]
        [RuleSetForClientSideMessages("default,name")]
        public object AddUser([FromBody] UserEditModel userModel)
        {
            // Runs both the "default" and "name" rule sets, the same pair named in
            // RuleSetForClientSideMessages, so the client shows the same messages the server
            // enforces.
            var validationResult = _userValidator.Validate(userModel, ruleSet: "default,name");
            // A null prefix adds each error under its bare property name, so the client can match
            // it to its form field.
            validationResult.AddToModelState(ModelState, null);
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var user = userModel.ToUser(_users);

            // The manager can still reject a user that passed the model rules. Its
            // ValidationException comes back as a 400 with the same model-state shape, not a
            // server error.
            try
            {
                _users.Add(user);
            }
            catch (ValidationException e)
            {
                e.AddToModelState(ModelState, null);
                return BadRequest(ModelState);
            }

            return Json(null);
        }

        /// <summary>
        /// Gets a user from the user database.
        /// </summary>
        [HttpGet]
        public UserEditModel GetUser(string username)
        {
            // The username arrives URL-encoded, so it is decoded once more before the lookup.
            username = WebUtility.UrlDecode(username);

            User user = _users[username];
            return new UserEditModel(user, true);
        }

        /// <summary>
        /// Gets all users from the user database.
        /// </summary>
        [HttpGet]
        public ICollection<UserEditModel> GetUsers()
        {
            var users = _users
                .AllUsers();

            // Users are sorted by username so the list order stays the same from call to call. The
            // false flag passes a different value to UserEditModel than GetUser's true.
            var model = users
                .OrderBy(u => u.Username)
                .Select(u => new UserEditModel(u, false))
                .ToArray();

            return model;
        }

        /// <summary>
        /// Removes a user from the user database.
        /// </summary>
        [HttpDelete]
        public object RemoveUser(string username)
        {
            // The result is ignored, so removing a user that does not exist still returns 200.
            _users.TryRemove(username);
            return Ok();
        }

        /// <summary>
        /// Edits a user in the user database.
        /// </summary>
        [HttpPost]
        public object EditUser([FromBody] UserEditModel user)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // An unknown username is reported under "username" as a 400 before any changes are
            // applied.
            if (!_users.TryGet(user.Username, out var target))
            {
                ModelState.AddModelError("username", $"User {user.Username} does not exist.");
                return BadRequest(ModelState);
            }

            user.ApplyToExistingUser(target, _users);

            // Same handling as AddUser: a rejection from the manager's own validation becomes a
            // 400, not a server error.
            try
            {
                _users.Update(target);
            }
            catch (ValidationException e)
            {
                e.AddToModelState(ModelState, null);
                return BadRequest(ModelState);
            }

            return Json(null);
        }

        /// <summary>
        /// Returns the server configuration.
        /// </summary>
        [HttpGet]
        public ServerConfiguration GetConfiguration()
        {
            // Always reads the configuration file afresh instead of using the stored delegate, so
            // the returned settings match what SaveConfiguration last wrote.
            return ServerConfiguration.LoadOrDefault(DeployPaths.ServerConfigurationFilePath, true);
        }

        /// <summary>
        /// Sets and saves the server configuration.
        /// </summary>
        [HttpPost]
        public object SaveConfiguration([FromBody] ServerConfiguration co)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Only a change from case-sensitive to case-insensitive usernames is checked. Turning
            // sensitivity on, or keeping it off, saves with no store check.
            if (!co.Users.UsernameCaseSensitive)
            {
                var original = _serverConfigurationFunc();
                if (original.Users.UsernameCaseSensitive)
                {
                    // Refuses the change while two stored usernames differ only by letter case,
                    // because they would clash once names are compared without regard to case.
                    if (!_userStore.CanDisableCaseSensitivity())
                    {
                        ModelState.AddModelError($"{nameof(co.Users)}.{nameof(co.Users.UsernameCaseSensitive)}", "Cannot turn off username case sensitivity - users whose usernames differ only by casing exist in the database");
                        return BadRequest(ModelState);
                    }
                }
            }

            co.SaveAsYaml(DeployPaths.ServerConfigurationFilePath);

            return Json(null);
        }

        /// <summary>
        /// Attempts to parse passed data as a SFTP server's public key file and
        /// return the resulting public key section. If the data is invalid, returns
        /// a bad request.
        /// </summary>
        [HttpPost]
        public object ParsePublicKey([FromBody] byte[] data)
        {
            try
            {
                return PublicKeySection.Load(data);
            }
            catch (Exception x)
            {
                ModelState.AddModelError("publicKey", x.Message);
                return BadRequest(ModelState);
            }
        }

        /// <summary>
        /// Attempts to read keys from the file stored at the given path and to return
        /// the resulting keys, along with any parsing errors or warnings.
        /// </summary>
        [HttpPost]
        public PrivateKeyGroup LoadKeys([FromBody] string path)
        {
            // A separate logger sends the loader's audit output to this sink only, so the errors
            // and warnings in the result come from this one load call.
            var auditor = new AuditSink();
            var loggerConfiguration = new Serilog.LoggerConfiguration().AuditTo.Sink(auditor);
            var logger = loggerConfiguration.CreateLogger();

            var loader = new KeyLoader(logger);
            // Load problems come back in the Errors and Warnings lists rather than as an HTTP
            // error status.
            loader.LoadFrom(path);

            var results = new PrivateKeyGroup()
            {
                Errors = auditor.Errors,
                Warnings = auditor.Warnings,
                Path = path,
                AssociatedKeys = loader.KeysFound
                    .Select(k => new KeyInfo(k))
                    .ToArray()
            };

            return results;
        }
    }
}
