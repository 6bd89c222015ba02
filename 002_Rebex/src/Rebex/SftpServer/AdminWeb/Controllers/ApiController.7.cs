/*
 * Serves the JSON endpoints of the admin web UI, open only to the "webadmin" role and with
 * anti-forgery token checks. User add, read, list, edit and remove calls go through UserManager.
 * Server configuration is read from and saved as YAML at Startup.ServerConfigPath. Public keys are
 * parsed from posted bytes, and private keys are loaded from a file path. Validation failures are
 * copied into ModelState and returned as 400 responses.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.KeyManagement;
using Rebex.SftpServer.Users;
using FluentValidation.AspNetCore;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
	[Authorize(Roles = "webadmin")]
	[ValidateAntiForgeryToken]
	public partial class ApiController : Controller
	{
		/// <summary>
		/// Each dependency is checked here, so a missing registration fails when the controller is
		/// built rather than on first use.
		/// </summary>
		public ApiController(UserManager users, FluentValidation.IValidator<UserEditModel> userValidator, System.Func<ServerConfiguration> serverConfigurationFunc, IUserStore userStore)
		{
			_users = users ?? throw new System.ArgumentNullException(nameof(users));
			_userValidator = userValidator ?? throw new System.ArgumentNullException(nameof(userValidator));
			_serverConfigurationFunc = serverConfigurationFunc ?? throw new System.ArgumentNullException(nameof(serverConfigurationFunc));
			_userStore = userStore ?? throw new System.ArgumentNullException(nameof(userStore));
		}

		[HttpPost, RuleSetForClientSideMessages("default,name")]
		public object AddUser([FromBody] UserEditModel userModel)
		{
			// Uses the same "default,name" rule sets named in the attribute above, so client-side
			// messages match server checks.
			var validateResult = _userValidator.Validate(userModel, ruleSet: "default,name");

			validateResult.AddToModelState(this.ModelState, null);
			if (!ModelState.IsValid)
			{
				return this.BadRequest(this.ModelState);
			}

			var user = userModel.ToUser(_users);

			try
			{
				// Add can still reject the user, for example on store-level rules, by throwing
				// ValidationException, which becomes a 400 instead of an unhandled error.
				_users.Add(user);
			}

			catch (FluentValidation.ValidationException ex)
			{
				ex.AddToModelState(this.ModelState, prefix: null);
				return this.BadRequest(this.ModelState);
			}

			return this.Json(null);
		}

		[HttpGet]
		public UserEditModel GetUser(string username)
		{
			// The route value is URL-decoded once more before lookup.
			username = System.Net.WebUtility.UrlDecode(username);

			var u = _users[username];
			return new UserEditModel(u, true);
		}

		[HttpGet]
		public ICollection<UserEditModel> GetUsers()
		{
			// Sorted by Username with the default string ordering; each entry is built with false,
			// unlike GetUser.
			return _users
				.AllUsers()
				.OrderBy(u => u.Username)
				.Select(u => new UserEditModel(u, false))
				.ToArray();
		}

		[HttpDelete]
		public object RemoveUser(string username)
		{
			// The result of TryRemove is ignored, so removing a missing user still answers 200 OK.
			_users.TryRemove(username);
			return base.Ok();
		}


		[HttpPost]
		public object EditUser([FromBody] UserEditModel user)
		{
			// Only model-binding state is checked here; _userValidator is not run on edits.
			if (!this.ModelState.IsValid)
			{
				return this.BadRequest(this.ModelState);
			}

			if (!_users.TryGet(user.Username, out var userDb))
			{
				// user not found
				this.ModelState.AddModelError("username", $"User {user.Username} does not exist.");
				return this.BadRequest(this.ModelState);
			}

			// Changes are applied to the stored object before Update, which may still throw
			// ValidationException.
			user.ApplyToExistingUser(userDb, _users);

			try
			{
				_users.Update(userDb);
			}

			catch (FluentValidation.ValidationException ex)
			{
				ex.AddToModelState(this.ModelState, prefix: null);
				return this.BadRequest(this.ModelState);
			}

			return this.Json(null);
		}


		[HttpGet]
		public ServerConfiguration GetConfiguration()
		{
			// Read from disk on every call; the file is created if absent.
			return ServerConfiguration.LoadOrDefault(Startup.ServerConfigPath, createIfNotExists: true);
		}



		[HttpPost]
		public object SaveConfiguration([FromBody] ServerConfiguration co)
		{
			if (!this.ModelState.IsValid)
			{
				return this.BadRequest(this.ModelState);
			}
			
			// The store is queried only on a switch from sensitive to insensitive: previous true
			// and new false triggers the check, while previous false skips it.
			if (!co.Users.UsernameCaseSensitive)
			{
				var prevConfig = _serverConfigurationFunc();
				var alreadyCaseInsensitive = !prevConfig.Users.UsernameCaseSensitive;
				if (!alreadyCaseInsensitive && !_userStore.CanDisableCaseSensitivity())
				{
					this.ModelState.AddModelError(nameof(co.Users) + "." + nameof(co.Users.UsernameCaseSensitive), "Cannot turn off username case sensitivity - users whose usernames differ only by casing exist in the database");
					return this.BadRequest(this.ModelState);
				}
			}

			// Overwrites the YAML file at the shared path read by GetConfiguration.
			co.SaveAsYaml(Startup.ServerConfigPath);
			return this.Json(null);
		}



		[HttpPost]
		public object ParsePublicKey([FromBody] byte[] data)
		{
			try
			{
				var key = PublicKeySection.Load(data);
				return key;
			}

			catch (System.Exception ex)
			{
				// Any load failure's message is returned under the "publicKey" field.
				this.ModelState.AddModelError("publicKey", ex.Message);
				return this.BadRequest(this.ModelState);
			}
		}



		[HttpPost]
		public PrivateKeyGroup LoadKeys([FromBody] string path)
		{
			var warningsErrors = new LogHelpers.WarningsAndErrors();

			// The audit sink at Verbose level passes every log event from key loading into
			// warningsErrors, which supplies the returned Errors and Warnings.
			var warningLogger = new Serilog.LoggerConfiguration()
				.AuditTo.Sink(warningsErrors, Serilog.Events.LogEventLevel.Verbose)
				.CreateLogger();

			var kp = new DirectoryKeyProvider(warningLogger);
			kp.LoadFromFile(path);

			var ret = new PrivateKeyGroup()
			{
				Errors = warningsErrors.Errors,
				Warnings = warningsErrors.Warnings,
				Path = path,
				AssociatedKeys = kp.Keys.Select(k => new KeyInfo(k)).ToArray(),
			};

			return ret;
		}
	}
}
