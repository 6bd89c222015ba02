/*
 * Exposes a JSON admin API, limited to the webadmin role and guarded by anti-forgery tokens, for
 * managing users, server configuration and keys. User actions validate the posted model, convert
 * it to a User or apply it onto a stored one, and hand it to the user manager. Validation
 * exceptions from that manager become model-state errors returned as 400 responses. Configuration
 * is read from and written to a fixed file path, with a check against the live configuration
 * before username case sensitivity can be turned off. Key loading collects the loader's log output
 * through an audit sink so errors and warnings come back alongside the keys found.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
using Serilog;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    /// <summary>
    /// Controller handling authenticated API calls.
    /// </summary>
    [Authorize(Roles = "webadmin")]
    [ValidateAntiForgeryToken]
    public class ApiController: Controller
    {
        private readonly UserManager _users;
        private readonly IValidator<UserEditModel> _userValidator;
        private readonly Func<ServerConfiguration> _serverConfigurationFunc;
        private readonly IUserStore _userStore;

        public ApiController(UserManager users, IValidator<UserEditModel> userValidator,
            Func<ServerConfiguration> serverConfigurationFunc, IUserStore userStore)
        {
            _users = users ?? throw new ArgumentNullException(nameof(users));
            _userValidator =
                userValidator ?? throw new ArgumentNullException(nameof(userValidator));
            _serverConfigurationFunc = serverConfigurationFunc ??
                                       throw new ArgumentNullException(nameof(serverConfigurationFunc));
            _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
        }

        [HttpPost, RuleSetForClientSideMessages("default,name")]
        public object AddUser([FromBody]UserEditModel userModel)
        {
            // Runs the default and name rule sets and copies the failures into ModelState with no
            // prefix, so error keys match the model's property names.
            var result = _userValidator.Validate(userModel, ruleSet:
                "default,name");
            result.AddToModelState(ModelState, null);

            if (!ModelState.IsValid) 
                return BadRequest(ModelState);

            var user = userModel.ToUser(_users);

            try
            {
                // Add can still reject the user with a ValidationException, which is reported the
                // same way as the model validation failures above.
                _users.Add(user);
            }
            catch (ValidationException e)
            {
                e.AddToModelState(ModelState);
                return BadRequest(ModelState);
            }

            // Success returns a JSON null body, not the added user.
            return Json(null);
        }

        [HttpGet]
        public UserEditModel GetUser(string username)
        {
            // The bound username is URL-decoded again before lookup, so a literal plus sign in it
            // becomes a space.
            username = WebUtility.UrlDecode(username);
            var user = _users[username];
            return new UserEditModel(user, redactPassword: true);
        }

        [HttpGet]
        public ICollection<UserEditModel> GetUsers()
        {
            var users = _users.AllUsers();
            // Users are ordered by username with the default string comparer before mapping, so
            // the list order is the same on every call.
            return users
                .OrderBy(u => u.Username)
                .Select(u =>
                    new UserEditModel(u, false))
                .ToArray();
        }

        [HttpDelete]
        public object RemoveUser(string username)
        {
            // The result of TryRemove is ignored, so removing a user that does not exist still
            // returns 200 OK.
            _users.TryRemove(username);
            return Ok();
        }

        [HttpPost]
        public object EditUser([FromBody]UserEditModel user)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            User oldUser;
            // An unknown username returns a 400 with the error attached to the username field.
            if (!_users.TryGet(user.Username, out oldUser))
            {
                ModelState.AddModelError("username", $"User {user.Username} does not exist.");
                return BadRequest(ModelState);
            }
            // The model's values are applied onto the stored User instance first, and Update may
            // still reject them with a ValidationException.
            user.ApplyToExistingUser(oldUser, _users);
            try
            {
                _users.Update(oldUser);
            }
            catch (ValidationException e)
            {
                e.AddToModelState(ModelState);
                return BadRequest(ModelState);
            }
            return Json(null);
        }

        [HttpGet]
        public ServerConfiguration GetConfiguration()
        {
            // Reads the file at the admin configuration path rather than the running configuration
            // from _serverConfigurationFunc.
            var userConfiguration = ServerConfiguration.LoadOrDefault(AdminConstants.ConfigurationFilePath, true);
            return userConfiguration;
        }

        [HttpPost]
        public object SaveConfiguration([FromBody]ServerConfiguration co)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Only a request with case sensitivity off is checked; any other value goes straight
            // to saving.
            if (!co.Users.UsernameCaseSensitive)
            {
                var oldConf = _serverConfigurationFunc();
                var wasCaseSensitive = oldConf.Users.UsernameCaseSensitive;
                // If the running configuration already had case sensitivity off, no store check is
                // made; if it was on, the store must confirm that turning it off is allowed.
                if (wasCaseSensitive && !_userStore.CanDisableCaseSensitivity())
                {
                    ModelState.AddModelError("Users.UsernameCaseSensitive",
                        "Cannot turn off username case sensitivity - users whose usernames differ only by casing exist in the database");
                    return BadRequest(ModelState);
                }
            }

            // Writes the posted configuration as YAML to the same path that GetConfiguration
            // reads.
            co.SaveAsYaml(AdminConstants.ConfigurationFilePath);
            return Json(null);
        }

        [HttpPost]
        public object ParsePublicKey([FromBody]byte[] data)
        {
            try
            {
                // Any exception from parsing becomes an error on the publicKey field with the
                // exception's message, returned as 400.
                var publicKeySection = PublicKeySection.Load(data);
                return publicKeySection;
            }
            catch (Exception e)
            {
                ModelState.AddModelError("publicKey", e.Message);
                return BadRequest(ModelState);
            }
        }

        [HttpPost]
        public PrivateKeyGroup LoadKeys([FromBody]string path)
        {
            // A new logger per request sends audit events into the partitioner, whose Errors and
            // Warnings lists are returned in the result.
            var partitioner = new KeyLoadingResultPartitioner();
            var loggerConfig = new LoggerConfiguration();
            var logger = loggerConfig
                .AuditTo.Sink(partitioner)
                .CreateLogger();

            var keyLoader = new KeyLoader(logger);
            keyLoader.LoadPrivateKeys(path);

            // The result is built only after loading, from the partitioner's lists and the
            // loader's AssociatedKeys, each wrapped in a KeyInfo.
            var ret = new PrivateKeyGroup
            {
                Errors = partitioner.Errors,
                Warnings = partitioner.Warnings,
                Path = path,
                AssociatedKeys = keyLoader.AssociatedKeys.Select(k => new KeyInfo(k)).ToArray(),
            };
            return ret;
        }
    }
}
