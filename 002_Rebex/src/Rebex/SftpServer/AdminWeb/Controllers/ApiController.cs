/*
 * Serves the admin web interface's JSON API for managing SFTP users, the server configuration file
 * and SSH keys, and is reachable only by authenticated users in the webadmin role. User operations
 * go through the shared UserManager. Configuration is read from and written to the YAML file at
 * Program.ConfigPath. Validation failures are placed in ModelState and returned as 400 responses,
 * and success is signalled by an empty JSON body or Ok.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.Users;
using Rebex.SftpServer.KeyManagement;
using FluentValidation;
using FluentValidation.AspNetCore;
using Serilog;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
	/// <summary>
	/// Each action is reached as /Api/{ActionName}, and every request needs a valid antiforgery
	/// token as well as the role.
	/// </summary>
	[Route("[controller]/[action]"), Authorize(Roles = "webadmin"), ValidateAntiForgeryToken]
	public class ApiController : Controller
	{
		private readonly UserManager _users;
		private readonly IValidator<UserEditModel> _userValidator;
		/// <summary>
		/// SaveConfiguration calls this to get the configuration in effect before the save, so it
		/// can tell whether a request turns case sensitivity off.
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

		[HttpPost, RuleSetForClientSideMessages("default,name")]
		public object AddUser([FromBody] UserEditModel userModel)
		{
			// Only the "default" and "name" rule sets run, and a null prefix keeps error keys
			// equal to the model's field names for the client.
			var result = _userValidator.Validate(userModel, ruleSet: "default,name");
			result.AddToModelState(ModelState, prefix: null);

			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			var user = userModel.ToUser(_users);

			try
			{
				// Add can still reject the user after validation passes, and its
				// ValidationException is turned into a 400 like a validator error.
				_users.Add(user);
			}
			catch (ValidationException e)
			{
				ModelState.AddModelError(e);
				return BadRequest(ModelState);
			}

			return Json(null);
		}

		[HttpGet]
		public UserEditModel GetUser(string username)
		{
			// The username is URL-decoded before the lookup.
			username = WebUtility.UrlDecode(username);

			var user = _users[username];

			// Unlike GetUsers, the single-user view includes file accounts.
			return new UserEditModel(user, includeFileAccounts: true);
		}

		[HttpGet]
		public ICollection<UserEditModel> GetUsers()
		{
			// The list is sorted by username and leaves out file accounts.
			return _users
				.AllUsers()
				.OrderBy(u => u.Username)
				.Select(u => new UserEditModel(u, includeFileAccounts: false))
				.ToArray()
			;
		}
		
		[HttpDelete]
		public object RemoveUser(string username)
		{
			// The result is ignored, so Ok is returned whether or not the user existed.
			_users.TryRemove(username);

			return Ok();
		}

		[HttpPost]
		public object EditUser([FromBody] UserEditModel user)
		{
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			if (!_users.TryGet(user.Username, out User existingUser))
			{
				ModelState.AddModelError("username", "User " + user.Username + " does not exist.");
				return BadRequest(ModelState);
			}

			// The edit is applied to the stored user object and then persisted with Update, which
			// can still reject it.
			user.ApplyToExistingUser(existingUser, _users);

			try
			{
				_users.Update(existingUser);
			}
			catch (ValidationException e)
			{
				ModelState.AddModelError(e);
				return BadRequest(ModelState);
			}

			return Json(null);
		}

		[HttpGet]
		public object GetConfiguration()
		{
			try
			{
				return ServerConfiguration.Load();
			}
			catch (FileNotFoundException)
			{
				HttpContext.Response.StatusCode = 555; // prevent default client-side error handler
				return Json(new { Error = "FileNotFound" });
			}
		}

		[HttpPost]
		public void ResetConfiguration()
		{
			System.IO.File.Copy(Program.ConfigPathDefault, Program.ConfigPath);
		}

		[HttpPost]
		public object SaveConfiguration([FromBody] ServerConfiguration co)
		{
			if (!ModelState.IsValid)
				return BadRequest(ModelState);

			// The store check runs only on a change from case-sensitive to case-insensitive. For
			// example, if users "Bob" and "bob" both exist and the store reports it cannot disable
			// case sensitivity, the save is refused.
			if (!co.Users.UsernameCaseSensitive)
			{
				var serverConfigurationWhenFormWasLoaded = _serverConfigurationFunc();

				if (serverConfigurationWhenFormWasLoaded.Users.UsernameCaseSensitive && !_userStore.CanDisableCaseSensitivity())
				{
					ModelState.AddModelError(nameof(co.Users) + "." + nameof(co.Users.UsernameCaseSensitive), "Cannot turn off username case sensitivity - users whose usernames differ only by casing exist in the database");
					return BadRequest(ModelState);
				}
			}

			var yaml = co.ToYaml();

			// The whole file is replaced with the serialized form of the posted configuration.
			System.IO.File.WriteAllText(Program.ConfigPath, yaml);

			return Json(null);
		}

		[HttpPost]
		public object ParsePublicKey([FromBody] byte[] data)
		{
			try
			{
				return PublicKeySection.Load(data);
			}
			catch (Exception e)
			{
				ModelState.AddModelError("publicKey", e.Message);
				return BadRequest(ModelState);
			}
		}

		[HttpPost]
		public PrivateKeyGroup LoadKeys([FromBody] string path)
		{
			// Log output from the loader goes to a private sink, so its errors and warnings are
			// returned to the caller with the loaded keys.
			var logSink = new CollectingLogSink();
			var logger = new LoggerConfiguration().AuditTo.Sink(logSink).CreateLogger();
			var loader = new SshPrivateKeyFileLoader(logger, Array.Empty<string>());
			loader.Load(path);

			return new PrivateKeyGroup
			{
				Errors = logSink.Errors,
				Warnings = logSink.Warnings,
				Path = path,
				AssociatedKeys = loader.Keys.Select(k => new KeyInfo(k)).ToArray(),
			};
		}
	}
}
