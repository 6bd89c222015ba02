/*
 * Flattens a user into the row shown in the admin user list, with the lock state supplied by the
 * caller.
 */
using Rebex.SftpServer.Users;
using System;
using System.Linq;

namespace Rebex.SftpServer.AdminWeb.Models {
	public class UserGridViewModel {
		public UserGridViewModel(User user, bool isLocked) {
			if (user == null)
				throw new ArgumentNullException(nameof(user));

			IsAdmin = user.Roles.Contains("webadmin");
			IsLocked = isLocked;
			// SingleOrDefault gives null when no mapping is the root and throws when more than one
			// is.
			RootPath = user.PathMappings.Where(p => p.IsRootPath).Select(p => p.PhysicalPath).SingleOrDefault();
			Username = user.Username;
		}

		public bool IsAdmin { get; }
		public bool IsLocked { get; }
		public string RootPath { get; }
		public string Username { get; }
	}
}
