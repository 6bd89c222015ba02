/*
 * Serves the admin web API, limited to the webadmin role and checked for antiforgery tokens, for
 * managing SFTP users, reading and saving the server configuration, parsing public keys and
 * loading private keys. User calls go through the injected UserManager. Validation errors, whether
 * from the validator or thrown as ValidationException by Add or Update, are copied into ModelState
 * and returned as 400 responses. Configuration is read from and written to the default
 * configuration path, while the settings returned by the injected delegate are only consulted when
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using FluentValidation;
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.Users;
using Serilog;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [Authorize(Roles = "webadmin")]
    [ValidateAntiForgeryToken]
    public partial class ApiController : Controller
    {
        private readonly UserManager _users;
        private readonly IValidator<UserEditModel> _userValidator;
        /// <summary>
        /// Invoked on every save, so the case-sensitivity check compares against whatever settings
        /// the delegate returns at that moment.
        /// </summary>
        private readonly Func<ServerConfiguration> _serverConfigurationFunc;
        private readonly IUserStore _userStore;

        public ApiController(UserManager users, IValidator<UserEditModel> userValidator, Func<ServerConfiguration> serverConfigurationFunc, IUserStore userStore)
        {
            _users = users ?? throw new ArgumentNullException(nameof(users));
            _userValidator = userValidator ?? throw new ArgumentNullException(nameof(userValidator));
            _serverConfigurationFunc = serverConfigurationFunc ?? throw new ArgumentNullException(nameof(serverConfigurationFunc));
            _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
        }

        [HttpPost]
        [RuleSetForClientSideMessages("default,name")]
        public object AddUser([FromBody] UserEditModel userModel)
        {
            // Runs the "default" and "name" rule sets, the same ones named for client-side
            // messages. The results are merged into ModelState so that binding errors and
            // validator errors are reported together.
            var validationResult = _userValidator.Validate(userModel, null, "default,name");
            validationResult.AddToModelState(ModelState, null);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var user = userModel.ToUser(_users);
                
            try
            {
                // Add can still reject the user by throwing ValidationException, which is reported
                // as a 400 in the same way as the validator's errors.
                _users.Add(user);
            }
            catch (ValidationException ex)
            {
                ex.AddToModelState(ModelState, null);
                return BadRequest(ModelState);
            }

            // Success returns a JSON body of null.
            return Json(null);
        }

        [HttpGet]
        public UserEditModel GetUser(string username)
        {
            // The route value is URL-decoded once more before the lookup.
            username = WebUtility.UrlDecode(username);

            var user = _users[username];

            return new UserEditModel(user, true);
        }

        [HttpGet]
        public ICollection<UserEditModel> GetUsers()
        {
            var list = _users.AllUsers();

            // Sorted with the default string comparer, which is culture-sensitive, and
            // materialised with ToArray before it is returned.
            return list.OrderBy(u => u.Username).Select(u => new UserEditModel(u, false)).ToArray();
        }

        [HttpDelete]
        public object RemoveUser(string username)
        {
            // The result of TryRemove is ignored, so removing an unknown username still returns
            // 200.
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

            // An unknown username is reported as a 400 error under the "username" key.
            if (!_users.TryGet(user.Username, out var existinguser))
            {
                ModelState.AddModelError("username", @"User " + user.Username + @" does not exist.");
                return BadRequest(ModelState);
            }

            // The posted values are copied onto the stored user object, which Update then
            // persists. A ValidationException from Update is reported as in AddUser.
            user.ApplyToExistingUser(existinguser, _users);

            try
            {
                _users.Update(existinguser);
            }
            catch (ValidationException ex)
            {
                ex.AddToModelState(ModelState, null);
                return BadRequest(ModelState);
            }
            
            return Json(null);
        }

        /// <summary>
        /// Reads the file at the default path rather than calling the configuration delegate.
        /// </summary>
        [HttpGet]
        public ServerConfiguration GetConfiguration() => ServerConfiguration.LoadOrDefault(ServerConfiguration.DefaultConfigurationPath, true);

        [HttpPost]
        public object SaveConfiguration([FromBody] ServerConfiguration co)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The check applies only when case sensitivity goes from on to off. For example, with
            // users "Bob" and "bob" both stored, the store refuses and the save is rejected.
            if (!co.Users.UsernameCaseSensitive)
            {
                var oldSettings = _serverConfigurationFunc();

                var oldUsernameCaseSensitiveSetting = oldSettings.Users.UsernameCaseSensitive;
                if (oldUsernameCaseSensitiveSetting)
                {
                    if (!_userStore.CanDisableCaseSensitivity())
                    {
                        ModelState.AddModelError("Users.UsernameCaseSensitive", "Cannot turn off username case sensitivity - users whose usernames differ only by casing exist in the database");
                        return BadRequest(ModelState);
                    }
                }
            }

            // Writes to the same path GetConfiguration reads, so a following GET returns the saved
            // values.
            co.SaveAsYaml(ServerConfiguration.DefaultConfigurationPath);
            return Json(null);
        }

        [HttpPost]
        public object ParsePublicKey([FromBody] byte[] data)
        {
            try
            {
                // Any parse exception becomes a 400 error whose message is placed under
                // "publicKey".
                PublicKeySection pubkeySection = PublicKeySection.Load(data);
                return pubkeySection;
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("publicKey", ex.Message);
                return BadRequest(ModelState);
            }
        }

        [HttpPost]
        public PrivateKeyGroup LoadKeys([FromBody] string path)
        {
            // The AuditLogger is used as a Serilog sink. It collects the errors and warnings
            // KeyList logs while loading, and these are returned in the response instead of being
            // thrown.
            var audit = new AuditLogger();
            var auditLogger = new LoggerConfiguration().AuditTo.Sink(audit).CreateLogger();
            var list = new KeyManagement.KeyList(auditLogger, Array.Empty<string>());
            list.LoadPrivateKeys(path);

            var grp = new PrivateKeyGroup()
            {
                Errors = audit.Errors,
                Warnings = audit.Warnings,
                Path = path,
                AssociatedKeys = list.PrivateKeys.Select(k => new KeyInfo(k)).ToArray()
            };

            return grp;
        }
    }
}
