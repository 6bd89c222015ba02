using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;

namespace Rebex.SftpServer.AdminWeb.Authorization
{
	/// <summary>
	/// Roles are not stored on their own: a role exists by its name in the users' role lists, so
	/// each name found is a role and nothing is written.
	/// </summary>
	public class RoleStore : IRoleStore<Role>
	{
		/// <summary>
		/// Create, update and delete report success and change nothing, since no role is kept here.
		/// </summary>
		public Task<IdentityResult> CreateAsync(Role role, CancellationToken cancellationToken) => Task.FromResult(IdentityResult.Success);

		public Task<IdentityResult> UpdateAsync(Role role, CancellationToken cancellationToken) => Task.FromResult(IdentityResult.Success);

		public Task<IdentityResult> DeleteAsync(Role role, CancellationToken cancellationToken) => Task.FromResult(IdentityResult.Success);

		/// <summary>
		/// Id, name and normalized name are all the role's name, so lookup by id or by name gives
		/// the same role.
		/// </summary>
		public Task<string> GetRoleIdAsync(Role role, CancellationToken cancellationToken) => Task.FromResult(role.Name);

		public Task<string> GetRoleNameAsync(Role role, CancellationToken cancellationToken) => Task.FromResult(role.Name);

		public Task SetRoleNameAsync(Role role, string roleName, CancellationToken cancellationToken)
		{
			role.Name = roleName;
			return Task.CompletedTask;
		}

		public Task<string> GetNormalizedRoleNameAsync(Role role, CancellationToken cancellationToken) => Task.FromResult(role.Name);

		/// <summary>
		/// Ignored: the normalized name is never stored.
		/// </summary>
		public Task SetNormalizedRoleNameAsync(Role role, string normalizedName, CancellationToken cancellationToken) => Task.CompletedTask;

		/// <summary>
		/// Any non-null id or name yields a role, even one no user has; null gives null.
		/// </summary>
		public Task<Role> FindByIdAsync(string roleId, CancellationToken cancellationToken) => Task.FromResult(roleId == null ? null : new Role(roleId));

		public Task<Role> FindByNameAsync(string normalizedRoleName, CancellationToken cancellationToken) => Task.FromResult(normalizedRoleName == null ? null : new Role(normalizedRoleName));

		public void Dispose()
		{
		}
	}
}
