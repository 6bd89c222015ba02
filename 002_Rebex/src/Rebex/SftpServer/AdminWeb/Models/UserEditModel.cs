using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.AdminWeb.Models
{
	/// <summary>
	/// A user as the web administration shows and edits it. The password hash never leaves the
	/// server: PasswordSet tells whether the user has one, and Password carries a new one.
	/// </summary>
	public class UserEditModel
	{
		public UserEditModel()
		{
		}

		/// <summary>
		/// The paths and keys are filled in only when <paramref name="includeFileAccounts"/> is set,
		/// as for the view of a single user.
		/// </summary>
		public UserEditModel(User user, bool includeFileAccounts = false)
		{
			if (user == null)
				throw new ArgumentNullException(nameof(user));

			Username = user.Username;
			PasswordSet = user.Hash != null;
			IsAdmin = user.Roles.Contains("webadmin");
			PasswordAuth = user.PasswordAuth;
			PublicKeyAuth = user.PublicKeyAuth;

			if (includeFileAccounts)
			{
				Paths = user.PathMappings.ToArray();
				PublicKeys = user.Keys ?? Array.Empty<PublicKeySection>();
			}
		}

		public string Username { get; set; }

		public string Password { get; set; }

		public bool PasswordSet { get; set; }

		public bool IsAdmin { get; set; }

		public AuthenticationMode PasswordAuth { get; set; } = AuthenticationMode.Enabled;

		public AuthenticationMode PublicKeyAuth { get; set; } = AuthenticationMode.Enabled;

		public PathMapping[] Paths { get; set; } = Array.Empty<PathMapping>();

		public PublicKeySection[] PublicKeys { get; set; } = Array.Empty<PublicKeySection>();

		public User ToUser(UserManager users)
		{
			var user = new User { Username = Username };
			ApplyToExistingUser(user, users);
			return user;
		}

		/// <summary>
		/// A new password replaces the old one; with no new password, PasswordSet false removes
		/// it and PasswordSet true keeps it.
		/// </summary>
		public void ApplyToExistingUser(User user, UserManager users)
		{
			if (Password != null)
				users.SetUserPassword(user, Password);
			else if (!PasswordSet)
				user.RemovePassword();

			user.PasswordAuth = PasswordAuth;
			user.PublicKeyAuth = PublicKeyAuth;
			user.PathMappings = new List<PathMapping>(Paths ?? Array.Empty<PathMapping>());
			user.Keys = PublicKeys ?? Array.Empty<PublicKeySection>();

			if (IsAdmin && !user.Roles.Contains("webadmin"))
				user.Roles.Add("webadmin");
			else if (!IsAdmin)
				user.Roles.Remove("webadmin");
		}
	}
}
