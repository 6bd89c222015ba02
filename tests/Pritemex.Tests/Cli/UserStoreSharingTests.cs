using System;
using System.IO;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using Xunit;

namespace Pritemex.Tests.Cli
{
	/// <summary>
	/// The running server and a command-line verb each open the one user database: a change made by
	/// one must survive a later write of the other.
	/// </summary>
	public class UserStoreSharingTests
	{
		[Fact]
		public void PathChangedByAnotherStore_SurvivesTheServersLoginHistoryWrite()
		{
			string dir = Path.Combine(Path.GetTempPath(), "pritemex-store-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "users.ldb");
			try
			{
				using (var server = new LiteDBUserStore(file))
				{
					var user = new User { Username = "bob" };
					user.PathMappings.Add(new PathMapping("/", dir, FileAccessRights.All));
					server.AddUser(user);
					ILoginHistoryStore history = server;
					history.GetModifySave("bob", lh => new UserLoginHistory(lh) { FailedLoginCount = 1 });

					// "pritemex path ... --force" while the server runs.
					using (var cli = new LiteDBUserStore(file))
					{
						var changed = cli.GetUser("bob");
						changed.PathMappings[0].FileAccess = FileAccessRights.Read;
						cli.UpdateUser(changed);
					}

					// The next login: the server reads the user and records the login.
					Assert.Equal(FileAccessRights.Read, server.GetUser("bob").PathMappings[0].FileAccess);
					history.GetModifySave("bob", lh => new UserLoginHistory(lh) { FailedLoginCount = 0 });
				}
				using (var reopened = new LiteDBUserStore(file))
					Assert.Equal(FileAccessRights.Read, reopened.GetUser("bob").PathMappings[0].FileAccess);
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
