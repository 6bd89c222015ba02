using System;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using Xunit;

namespace Pritemex.Tests.FileSystem
{
	/// <summary>
	/// The rights of a user's path mappings, checked for the actions EventingFileSystem raises
	/// before each client operation.
	/// </summary>
	public class AccessRightsTests
	{
		private static bool Allowed(User user, string path, FileSystemHandler handler, FileSystemOperation operation)
			=> new AccessAuthorizer().Authorize(path, handler, operation, user);

		[Fact]
		public void ReadOnlyRootRefusesChanges()
		{
			// user add --rootdir ... --readonly
			var user = new User("ro");
			user.PathMappings.Add(new PathMapping("/", "/srv/ro", FileAccessRights.Read));

			Assert.True(Allowed(user, "/a.txt", FileSystemHandler.OpenFile, FileSystemOperation.Read));
			Assert.True(Allowed(user, "/", FileSystemHandler.OpenDirectory, FileSystemOperation.List));
			Assert.True(Allowed(user, "/a.txt", FileSystemHandler.GetItemInfo, FileSystemOperation.Read));
			Assert.False(Allowed(user, "/a.txt", FileSystemHandler.OpenFile, FileSystemOperation.Write | FileSystemOperation.Create));
			Assert.False(Allowed(user, "/a.txt", FileSystemHandler.OpenFile, FileSystemOperation.Read | FileSystemOperation.Write));
			Assert.False(Allowed(user, "/d", FileSystemHandler.CreateDirectory, FileSystemOperation.Create));
			Assert.False(Allowed(user, "/a.txt", FileSystemHandler.DeleteFile, FileSystemOperation.Delete));
			Assert.False(Allowed(user, "/d", FileSystemHandler.DeleteDirectory, FileSystemOperation.Delete));
			Assert.False(Allowed(user, "/a.txt", FileSystemHandler.SetItemInfo, FileSystemOperation.Write));
		}

		[Fact]
		public void DeepestMappingGivesTheRights()
		{
			// --fset rw on the root, r on /in
			var user = new User("u");
			user.PathMappings.Add(new PathMapping("/", "/srv/u", PathMapping.ToFileAccessRights("rw").Value));
			user.PathMappings.Add(new PathMapping("/in", "/srv/in", PathMapping.ToFileAccessRights("r").Value));

			Assert.True(Allowed(user, "/x.txt", FileSystemHandler.OpenFile, FileSystemOperation.Write | FileSystemOperation.Create));
			Assert.False(Allowed(user, "/x.txt", FileSystemHandler.DeleteFile, FileSystemOperation.Delete));
			Assert.False(Allowed(user, "/in/x.txt", FileSystemHandler.OpenFile, FileSystemOperation.Write | FileSystemOperation.Create));
			Assert.True(Allowed(user, "/in/x.txt", FileSystemHandler.OpenFile, FileSystemOperation.Read));
		}

		[Fact]
		public void FsetLettersGiveRights()
		{
			Assert.Equal(FileAccessRights.Read | FileAccessRights.Write, PathMapping.ToFileAccessRights("rw"));
			Assert.Equal(FileAccessRights.All, PathMapping.ToFileAccessRights("*"));
			Assert.Equal(FileAccessRights.None, PathMapping.ToFileAccessRights("x"));
			Assert.Equal("rd", PathMapping.SerializeFileAccessRights(FileAccessRights.Read | FileAccessRights.Delete));
			Assert.Equal("*", PathMapping.SerializeFileAccessRights(FileAccessRights.All));
		}
	}
}
