/*
 * Serves the JSON endpoints of the admin web UI, and every action requires the webadmin role and
 * anti-forgery validation. User endpoints go through UserManager: incoming edit models are
 * checked, then converted to new users or applied to stored ones, and validation exceptions from
 * add or update become model-state errors in a 400 response. Configuration is read from and saved
 * to the file at Program.ConfigurationFilePath, while the injected configuration function is only
 * used to compare the case-sensitivity setting before saving. Key endpoints parse a public key
 * from bytes or load private keys from a path, returning any logged problems to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Users;
using Rebex.SftpServer.Config;
using FluentValidation;
using System.ComponentModel.DataAnnotations;
using FluentValidation.AspNetCore;
using Rebex.SftpServer.KeyManagement;
using Rebex.SftpServer.Ipc;
using System.IO;
using Microsoft.AspNetCore.Authorization;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "webadmin")]
    public class ApiController : Controller
    {
        public ApiController(UserManager users, IValidator<UserEditModel> userValidator, Func<ServerConfiguration> serverConfigurationFunc, IUserStore userStore)
        {
            _users = users ?? throw new ArgumentNullException(nameof(users));
            _userValidator = userValidator ?? throw new ArgumentNullException(nameof(userValidator));
            _serverConfigurationFunc = serverConfigurationFunc ?? throw new ArgumentNullException(nameof(serverConfigurationFunc));
            _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
        }

        UserManager _users;
        IValidator<UserEditModel> _userValidator;
        Func<ServerConfiguration> _serverConfigurationFunc;
        IUserStore _userStore;

        [HttpPost]
        [RuleSetForClientSideMessages("default,name")]
        public Object AddUser([FromBody] UserEditModel userModel)
        {
            // The validator runs here with both the "default" and "name" rule sets, and its errors
            // are merged into ModelState, so one IsValid check covers them along with
            // model-binding errors.
            var validationResult = _userValidator.Validate(userModel, ruleSet: "default,name");
            validationResult.AddToModelState(ModelState, null);
            var isInvalid = !ModelState.IsValid;
            if (isInvalid) return BadRequest(ModelState);

            var user = userModel.ToUser(_users);

            // Add can still throw ValidationException after the upfront checks; it is reported
            // through ModelState in the same shape, so the client handles one error format.
            try { _users.Add(user); }
            catch (FluentValidation.ValidationException e)
            {
                e.AddToModelState(ModelState, null);
                return BadRequest(ModelState);
            }
            return Json(null);
        }

        [HttpGet]
        public UserEditModel GetUser(String username)
        {
            // The username is URL-decoded before lookup, so an encoded value such as "a%40b"
            // matches the stored name "a@b".
            username = WebUtility.UrlDecode(username);
            var user = _users[username];
            return new UserEditModel(user, true);
        }

        [HttpGet]
        public ICollection<UserEditModel> GetUsers()
        {
            // Users are sorted by username with the default string comparer and materialized into
            // an array before the response is serialized.
            return _users.AllUsers().OrderBy(u => u.Username).Select(u => new UserEditModel(u, false)).ToArray();
        }

        [HttpDelete]
        public Object RemoveUser(String username)
        {
            // The result of TryRemove is ignored, so removing a user that does not exist still
            // returns 200.
            _users.TryRemove(username);
            return Ok();
        }

        [HttpPost]
        public Object EditUser([FromBody] UserEditModel user)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            if (!_users.TryGet(user.Username, out var dbUser))
            {
                ModelState.AddModelError("username", $"User {user.Username} does not exist.");
                return BadRequest(ModelState);
            }

            // Changes are copied onto the stored user object, and Update then persists it and may
            // reject it with a ValidationException.
            user.ApplyToExistingUser(dbUser, _users);

            try { _users.Update(dbUser); }
            catch (FluentValidation.ValidationException e)
            {
                e.AddToModelState(ModelState, null);
                return BadRequest(ModelState);
            }

            return Json(null);
        }

        [HttpGet]
        public ServerConfiguration GetConfiguration()
        {
            // The file is read on every call, so the response reflects what is currently saved on
            // disk.
            return ServerConfiguration.LoadOrDefault(Program.ConfigurationFilePath, true);
        }

        [HttpPost]
        public Object SaveConfiguration([FromBody] ServerConfiguration co)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // The store check only runs for a change from on to off. With the saved value true and
            // the new value false, a store holding both "Bob" and "bob" makes
            // CanDisableCaseSensitivity fail, and the error is keyed
            // "Users.UsernameCaseSensitive". Every other combination skips the check.
            if (!co.Users.UsernameCaseSensitive) // if the option is off
            {
                var savedConfig = _serverConfigurationFunc.Invoke();
                var caseOption = savedConfig.Users.UsernameCaseSensitive;

                if (caseOption) // the new option is off, the old option was on
                {
                    if (!_userStore.CanDisableCaseSensitivity())
                    {
                        ModelState.AddModelError($"{nameof(co.Users)}.{nameof(UsersSection.UsernameCaseSensitive)}", "Cannot turn off username case sensitivity - users whose usernames differ only by casing exist in the database");
                        return BadRequest(ModelState);
                    }
                }
            }

            // The file is only written after every check has passed.
            co.SaveAsYaml(Program.ConfigurationFilePath);
            return Json(null);
        }

        [HttpPost]
        public Object ParsePublicKey([FromBody] Byte[] data)
        {
            // Any exception from parsing becomes a "publicKey" model error carrying the
            // exception's message.
            try { return PublicKeySection.Load(data); }
            catch (Exception e)
            {
                ModelState.AddModelError("publicKey", e.Message);
                return BadRequest(ModelState);
            }
        }

        [HttpPost]
        public PrivateKeyGroup LoadKeys([FromBody] String path)
        {
            // KeyLoader reports problems through the logger, so an audit sink captures them here
            // and they are returned as Errors and Warnings instead of failing the request.
            var errors = new IpcFatalErrorSink();
            var logger = new Serilog.LoggerConfiguration()
                .AuditTo.Sink(errors)
                .CreateLogger();

            var keyLoader = new KeyLoader(logger, Array.Empty<string>());
            keyLoader.LoadKeysWithLocations(path);
            return new PrivateKeyGroup
            {
                Errors = errors.Errors,
                Warnings = errors.Warnings,
                Path = path,
                AssociatedKeys = keyLoader.AllKeys.Select(k => new KeyInfo(k)).ToArray()
            };
        }
    }
}
