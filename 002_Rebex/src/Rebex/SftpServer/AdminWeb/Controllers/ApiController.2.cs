/*
 * Serves the admin web's JSON API for managing SFTP users, reading and saving the server
 * configuration, and inspecting key files. User requests go through the injected UserManager.
 * Errors from the FluentValidation validator or a ValidationException thrown by the manager are
 * copied into ModelState and returned as a 400 response. The running configuration comes from the
 * injected delegate, while the saved configuration is read from and written to the configuration
 * file. Key loading gathers its errors and warnings through an audit sink attached to a logger
 * created for that one request.
 */
using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using FluentValidation;
using FluentValidation.AspNetCore;
using System.Collections.Generic;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.AdminWeb.Services;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.KeyManagement;
using Rebex.SftpServer.Users;
using Serilog;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
	[Authorize(Roles = "webadmin")]
	[ValidateAntiForgeryToken]
	public partial class ApiController : Controller
	{
		public ApiController(UserManager users, IValidator<UserEditModel> userValidator, 
			Func<ServerConfiguration> serverConfigurationFunc, IUserStore userStore)
		{
			// Each dependency is required, so a missing one fails when the controller is built
			// rather than later in a request.
			_users = users ?? throw new ArgumentNullException(nameof(users));
			_userValidator = userValidator ?? throw new ArgumentNullException(nameof(userValidator));
			_serverConfigurationFunc = serverConfigurationFunc ?? throw new ArgumentNullException(nameof(serverConfigurationFunc));
			_userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
		}

		/// <summary>
		/// Creates new user.
		/// </summary>
		/// <returns>Empty response, or errors if the operation is not successful.</returns>
		[HttpPost]
		[RuleSetForClientSideMessages("default,name")]
		public object AddUser([FromBody] UserEditModel userModel)
		{
			// Runs both the default and name rule sets, so a new user's name is checked here as
			// well as the other fields.
			var validationResult = _userValidator.Validate(userModel, ruleSet: "default,name");
			validationResult.AddToModelState(ModelState, null);
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			var user = userModel.ToUser(_users);
			try
			{
				// Add can still throw ValidationException; it is reported in the same 400 shape as
				// the validator's errors.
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
		/// Gets information about selected user.
		/// </summary>
		[HttpGet]
		public UserEditModel GetUser(string username)
		{
			// Decodes the value once more, so a %40 still present in the received username becomes
			// @ before the lookup.
			username = WebUtility.UrlDecode(username);
			var user = _users[username];
			// Only this single-user view includes the password; GetUsers builds its models without
			// it.
			var model = new UserEditModel(user, includePassword: true);
			return model;
		}

		/// <summary>
		/// Gets all users.
		/// </summary>
		/// <returns>Alphabetically ordered array of all users.</returns>
		[HttpGet]
		public ICollection<UserEditModel> GetUsers()
		{
			var users = _users.AllUsers();
			// Sorts by Username with the default string comparison before projecting each user to
			// a model.
			var models = users.OrderBy(u => u.Username).Select(u => new UserEditModel(u)).ToArray();
			return models;
		}

		/// <summary>
		/// Removes specified user.
		/// </summary>
		[HttpDelete]
		public object RemoveUser(string username)
		{
			// The result of TryRemove is not checked, so removing an unknown user still returns
			// 200 OK.
			_users.TryRemove(username);
			return Ok();
		}

		/// <summary>
		/// Modifies existing user.
		/// </summary>
		/// <returns>Empty response, or errors if the operation is not successful.</returns>
		[HttpPost]
		public object EditUser([FromBody] UserEditModel user)
		{
			if (!ModelState.IsValid)
				return BadRequest(ModelState);
			// The Username in the body selects the stored user; an unknown name yields a 400 error
			// keyed to "username".
			if (!_users.TryGet(user.Username, out var modifiedUser))
			{
				ModelState.AddModelError(
					"username",
					$"User {user.Username} does not exist.");
				return BadRequest(ModelState);
			}

			// Changes are copied onto the stored user object, and Update then persists that same
			// object.
			user.ApplyToExistingUser(modifiedUser, _users);
			try
			{
				_users.Update(modifiedUser);
			}
			catch (ValidationException e)
			{
				e.AddToModelState(ModelState, null);
				return BadRequest(ModelState);
			}
			return Json(null);
		}

		/// <summary>
		/// Loads configuration from a file.
		/// </summary>
		[HttpGet]
		public ServerConfiguration GetConfiguration() =>
			ServerConfiguration.LoadOrDefault(FileNames.Configuration, true);

		/// <summary>
		/// Saves configuration to a file.
		/// </summary>
		[HttpPost]
		public object SaveConfiguration([FromBody] ServerConfiguration co)
		{
			if (!ModelState.IsValid)
				return BadRequest(ModelState);
			
			// Only turning case sensitivity off is checked; turning it on needs no check.
			if (!co.Users.UsernameCaseSensitive)
			{
				var config = _serverConfigurationFunc();
				// The running configuration decides whether sensitivity is currently on.
				// CanDisableCaseSensitivity must then confirm that no names collide once case is
				// ignored, such as "Bob" and "bob".
				if (config.Users.UsernameCaseSensitive == true && !_userStore.CanDisableCaseSensitivity())
				{
					ModelState.AddModelError(
						"Users.UsernameCaseSensitive", 
						"Cannot turn off username case sensitivity - users whose usernames differ only by casing exist in the database");
					return BadRequest(ModelState);
				}
			}
			// GetConfiguration later reads this YAML file back through LoadOrDefault.
			co.SaveAsYaml(FileNames.Configuration);
			return Json(null);
		}

		/// <summary>
		/// Parses a file containing public key.
		/// </summary>
		/// <returns>Public key metadata.</returns>
		[HttpPost]
		public object ParsePublicKey([FromBody] byte[] data)
		{
			try
			{
				return PublicKeySection.Load(data);
			}
			catch (Exception e)
			{
				// Any parsing failure, whatever its type, becomes a "publicKey" model error and a
				// 400 response.
				ModelState.AddModelError("publicKey", e.Message);
			}
			return BadRequest(ModelState);
		}
		
		/// <summary>
		/// Parses directory with keys.
		/// </summary>
		/// <returns>Loaded keys.</returns>
		[HttpPost]
		public PrivateKeyGroup LoadKeys([FromBody] string path)
		{
			// load the keys
			var auditSink = new DataflashAuditSink();
			// Events logged by the key provider go to this sink, which supplies the Errors and
			// Warnings returned below.
			var auditLogger = new LoggerConfiguration().AuditTo.Sink(auditSink).CreateLogger();
			var keyProvider = new SshPrivateKeyProvider(auditLogger, Array.Empty<string>());
			// Open must run before Keys is read, since it loads the keys from the given path.
			keyProvider.Open(path);

			// return result
			return new PrivateKeyGroup
			{
				Errors = auditSink.Errors,
				Warnings = auditSink.Warnings,
				Path = path,
				AssociatedKeys = keyProvider.Keys.Select(k => new KeyInfo(k)).ToArray()
			};
		}
	}
}
