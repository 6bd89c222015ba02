using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.AdminWeb.Authorization
{
	/// <summary>
	/// The sign-in's view of the server's user store: a user's id and name are both its username,
	/// and its roles are <see cref="User.Roles"/>.
	/// </summary>
	public class UserStore : IUserStore<User>, IUserRoleStore<User>
	{
		private readonly Users.IUserStore _users;

		public UserStore(Users.IUserStore users)
		{
			_users = users ?? throw new ArgumentNullException(nameof(users));
		}

		/// <summary>
		/// Id, name and normalized name are all the username, so both lookups use the same key and
		/// case handling is left to _users.TryGetUser.
		/// </summary>
		public Task<string> GetUserIdAsync(User user, CancellationToken cancellationToken) => Task.FromResult(user.Username);

		public Task<string> GetUserNameAsync(User user, CancellationToken cancellationToken) => Task.FromResult(user.Username);

		public Task SetUserNameAsync(User user, string userName, CancellationToken cancellationToken)
		{
			user.Username = userName;
			return Task.CompletedTask;
		}

		public Task<string> GetNormalizedUserNameAsync(User user, CancellationToken cancellationToken) => Task.FromResult(user.Username);

		/// <summary>
		/// Ignored: the normalized name is never stored.
		/// </summary>
		public Task SetNormalizedUserNameAsync(User user, string normalizedName, CancellationToken cancellationToken) => Task.CompletedTask;

		/// <summary>
		/// Always reports success; failures surface only as exceptions from _users.
		/// </summary>
		public Task<IdentityResult> CreateAsync(User user, CancellationToken cancellationToken)
		{
			_users.AddUser(user);
			return Task.FromResult(IdentityResult.Success);
		}

		public Task<IdentityResult> UpdateAsync(User user, CancellationToken cancellationToken)
		{
			_users.UpdateUser(user);
			return Task.FromResult(IdentityResult.Success);
		}

		public Task<IdentityResult> DeleteAsync(User user, CancellationToken cancellationToken)
		{
			// A user that is already gone still reports success.
			_users.TryRemoveUser(user.Username);
			return Task.FromResult(IdentityResult.Success);
		}

		public Task<User> FindByIdAsync(string userId, CancellationToken cancellationToken) => FindByNameAsync(userId, cancellationToken);

		public Task<User> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken)
		{
			if (normalizedUserName == null || !_users.TryGetUser(normalizedUserName, out User user))
				return Task.FromResult<User>(null);

			return Task.FromResult(user);
		}

		public Task AddToRoleAsync(User user, string roleName, CancellationToken cancellationToken)
		{
			// Names match ignoring case and are stored lower-case. Adding 'Admin' to a user with
			// 'admin' does nothing, and a new 'Admin' is kept as 'admin'.
			if (!user.Roles.Contains(roleName, StringComparer.OrdinalIgnoreCase))
				user.Roles.Add(roleName.ToLowerInvariant());
			return Task.CompletedTask;
		}

		public Task RemoveFromRoleAsync(User user, string roleName, CancellationToken cancellationToken)
		{
			// Matches are copied with ToArray first so Roles is not changed while being
			// enumerated. Every case variant is removed.
			foreach (var role in user.Roles.Where(r => string.Equals(r, roleName, StringComparison.OrdinalIgnoreCase)).ToArray())
				user.Roles.Remove(role);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Returns a copy, so changing the list leaves the user unchanged.
		/// </summary>
		public Task<IList<string>> GetRolesAsync(User user, CancellationToken cancellationToken) => Task.FromResult<IList<string>>(user.Roles.ToList());

		public Task<bool> IsInRoleAsync(User user, string roleName, CancellationToken cancellationToken) => Task.FromResult(user.Roles.Contains(roleName, StringComparer.OrdinalIgnoreCase));

		/// <summary>
		/// Scans all users on each call.
		/// </summary>
		public Task<IList<User>> GetUsersInRoleAsync(string roleName, CancellationToken cancellationToken) =>
			Task.FromResult<IList<User>>(_users.AllUsers().Where(u => u.Roles.Contains(roleName, StringComparer.OrdinalIgnoreCase)).ToList());

		public void Dispose()
		{
		}
	}
}
