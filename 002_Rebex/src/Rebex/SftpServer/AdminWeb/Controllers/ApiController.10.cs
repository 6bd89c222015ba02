/*
 * Serves the web administrator's JSON API: user add, read, list, edit and remove go through the
 * injected UserManager, the server configuration is read from and saved to
 * Const.ConfigurationFilePath, and submitted key data is parsed for display. Add and edit check
 * ModelState first, then let the manager throw ValidationException, whose errors are copied into
 * ModelState and returned as a 400 response. The class-level attributes require the webadmin role
 * and an antiforgery token.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Net;
using FluentValidation;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.Users;
using Rebex.SftpServer.AdminWeb.Models;
using FluentValidation.AspNetCore;

namespace Rebex.SftpServer.AdminWeb.Controllers
{

	/// <summary>
	/// API endpoint for web administrator.
	/// </summary>
	[ValidateAntiForgeryToken]
	[Authorize(Roles = "webadmin")]
	public partial class ApiController : Controller
	{
		/// <summary>
		/// Initializes a new instance the <see cref="ApiController"/> class.
		/// </summary>
		public ApiController(UserManager users, IValidator<UserEditModel> userValidator, Func<ServerConfiguration> serverConfigurationFunc, IUserStore userStore)
		{
			// Each dependency is checked here, so a missing registration fails when the controller
			// is built, not partway through a request.
			_users = users ?? throw new ArgumentNullException(nameof(users));
			_userValidator = userValidator ?? throw new ArgumentNullException(nameof(userValidator));
			_serverConfigurationFunc = serverConfigurationFunc ?? throw new ArgumentNullException(nameof(serverConfigurationFunc));
			_userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
		}

		/// <summary>
		/// Adds a new user.
		/// </summary>
		[HttpPost, RuleSetForClientSideMessages("default,name")]
		public object AddUser([FromBody]UserEditModel userModel)
		{
			// Runs both the default and name rule sets, the same list the attribute hands to
			// client-side messages, so browser and server apply matching rules.
			var validationResult = _userValidator.Validate(userModel, ruleSet: "default,name");
			validationResult.AddToModelState(ModelState, prefix: null);

			// ModelState can also hold model-binding errors, so either kind produces the 400
			// response.
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			var user = userModel.ToUser(_users);
			// The manager may still reject the user; its errors go into ModelState with no prefix,
			// so keys stay plain property names.
			try { _users.Add(user); }
			catch (ValidationException exception)
			{
				ValidationExceptionExtensions.AddToModelState(exception, ModelState, null);
				return BadRequest(ModelState);
			}

			// Success is signalled by an empty JSON body.
			return Json(null);
		}

		/// <summary>
		/// Retrieves client information for editing the given user.
		/// </summary>
		[HttpGet]
		public UserEditModel GetUser(string username)
		{
			username = WebUtility.UrlDecode(username);

			var user = _users[username];

			var userModel = new UserEditModel(user, isEditing: true);

			return userModel;
		}

		/// <summary>
		/// Retrieves a list of all users (in editing form).
		/// </summary>
		[HttpGet]
		public ICollection<UserEditModel> GetUsers()
		{
			return _users
				.AllUsers()
				.OrderBy(u => u.Username)
				.Select(u => new UserEditModel(u, isEditing: false))
				.ToArray();
		}

		/// <summary>
		/// Removes a user by username.
		/// </summary>
		[HttpDelete]
		public object RemoveUser(string username)
		{
			// The result of TryRemove is ignored, so deleting a user that does not exist still
			// returns 200 OK.
			_users.TryRemove(username);
			return Ok();
		}

		/// <summary>
		/// Applies the given user changes.
		/// </summary>
		[HttpPost]
		public object EditUser([FromBody]UserEditModel user)
		{
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			// An unknown username is reported under the "username" key instead of creating the
			// user.
			if (!_users.TryGet(user.Username, out var u))
			{
				ModelState.AddModelError("username", $"User {user.Username} does not exist.");
				return BadRequest(ModelState);
			}

			// The submitted fields are copied onto the stored user object before Update persists
			// it.
			user.ApplyToExistingUser(u, _users);

			try { _users.Update(u); }
			catch (ValidationException exception)
			{
				ValidationExceptionExtensions.AddToModelState(exception, ModelState, null);
				return BadRequest(ModelState);
			}

			return Json(null);
		}

		/// <summary>
		/// Gets current configuration.
		/// </summary>
		[HttpGet]
		public ServerConfiguration GetConfiguration()
		{
			var configuration = ServerConfiguration.LoadOrDefault(Const.ConfigurationFilePath, true);
			return configuration;
		}

		/// <summary>
		/// Saves changes in server configuration.
		/// </summary>
		[HttpPost]
		public object SaveConfiguration([FromBody]ServerConfiguration co)
		{
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			// The check only runs when the request turns case sensitivity off while the current
			// configuration has it on; if the store reports it cannot be disabled (for example
			// "Alice" and "alice" both exist), nothing is saved.
			if (!co.Users.UsernameCaseSensitive)
			{
				var newConfiguration = _serverConfigurationFunc();
				if (newConfiguration.Users.UsernameCaseSensitive)
				{
					if (!_userStore.CanDisableCaseSensitivity())
					{
						ModelState.AddModelError("Users.UsernameCaseSensitive", "Cannot turn off username case sensitivity - users whose usernames differ only by casing exist in the database");
						return BadRequest(ModelState);
					}
				}
			}

			// The new configuration is only written to the file here.
			co.SaveAsYaml(Const.ConfigurationFilePath);

			return Json(null);
		}

		/// <summary>
		/// Parses the given public key.
		/// </summary>
		[HttpPost]
		public object ParsePublicKey([FromBody]byte[] data)
		{
			try
			{
				return Rebex.SftpServer.Config.PublicKeySection.Load(data);
			}
			catch (Exception ex)
			{
				// Any parsing failure is returned as a 400 response with the exception message
				// under "publicKey".
				ModelState.AddModelError("publicKey", ex.Message);
				return BadRequest(ModelState);
			}
		}

		/// <summary>
		/// Loads host keys from the given path.
		/// </summary>
		[HttpPost]
		public PrivateKeyGroup LoadKeys([FromBody]string path)
		{
			// get the errors from KeyManager
			var test = new KeyManagementTestSink();
			// The audit sink captures KeyManager's errors and warnings so they can be returned to
			// the caller.
			var logger = new Serilog.LoggerConfiguration().AuditTo.Sink(test).CreateLogger();
            var loader = new KeyManager(logger, Array.Empty<string>());

			// The return value is ignored; problems reach the caller through the sink's Errors and
			// Warnings, and Keys holds whatever did load.
			loader.TryLoadKeys(path);

			var group = new PrivateKeyGroup
			{
				Path = path,
				Errors = test.Errors,
				Warnings = test.Warnings,
				AssociatedKeys = loader.Keys.Select(k => new KeyInfo(k)).ToArray()
			};

			return group;
		}
	}
}
