using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rebex.IO;
using Rebex.SftpServer.Config.RuntimeConfig;
using Xunit;

namespace Pritemex.Tests.FileSystem
{
	/// <summary>
	/// A user's path mappings as a session sees them: the mounts of SimpleDataProvider under
	/// "/mount" (as UserMountRoot builds them), reached through the provider's parts the way
	/// VirtualPathHost.Initialize does, and served to the client's paths by InnerFileSystem.
	/// </summary>
	public class PathMappingTests : IDisposable
	{
		private readonly TempFolder temp = new TempFolder("p3map-");
		private readonly string home;
		private readonly string data;
		private readonly SimpleDataProvider provider;
		private readonly InnerFileSystem fs;

		public PathMappingTests()
		{
			home = temp.Folder("home");
			data = temp.Folder("data");
			File.WriteAllText(Path.Combine(home, "h.txt"), "home");
			File.WriteAllText(Path.Combine(data, "d.txt"), "data");

			provider = new SimpleDataProvider();
			provider.AddItem((VirtualPath)"/mount/", new VirtualFileSystemItem(home));
			provider.AddItem((VirtualPath)"/mount/Shared/data", new VirtualFileSystemItem(data));

			IInstanceFactory factory = provider;
			IVfsProvider tree = factory.Create<IVfsProvider>();
			Assert.True(((INodeQuery)tree).CanAdoptPath(new NodePath(tree.Description + ":/mount")));
			fs = new InnerFileSystem("/mount", factory.Create<FileSystemRootProvider>().FileSystem);
		}

		public void Dispose() => temp.Dispose();

		[Fact]
		public void MappedPathsServeTheirDirectories()
		{
			Assert.Equal("home", fs.ReadFile("/h.txt"));
			Assert.Equal("data", fs.ReadFile("/Shared/data/d.txt"));

			FileHandle h = fs.Open("/Shared/data/new.txt", FileOpenMode.CreateNew, FileAccessOptions.Write);
			h.Write(new byte[] { 65 }, 0, 1);
			h.Close(true);
			Assert.Equal("A", File.ReadAllText(Path.Combine(data, "new.txt")));

			// The root lists its disk entries and the mount above "data"; the directory between
			// is virtual and lists the mount.
			Assert.Equal(new[] { ".", "..", "Shared", "h.txt" }, fs.List("/").Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal));
			Assert.Equal(new[] { ".", "..", "data" }, fs.List("/Shared").Select(i => i.Name));
			Assert.Equal(ItemType.Directory, fs.GetItemInfo("/Shared").Type);
			Assert.Null(fs.GetItemInfo("/none/x"));
		}

		[Fact]
		public void MountsAndVirtualDirectoriesStay()
		{
			Assert.Equal(FileSystemErrorCode.AccessDenied, Assert.Throws<FileSystemException2>(() => fs.DeleteDirectory("/Shared/data")).ErrorCode);
			Assert.Equal(FileSystemErrorCode.AccessDenied, Assert.Throws<FileSystemException2>(() => fs.RenameItem("/Shared", "/other")).ErrorCode);
			Assert.Throws<FileSystemException2>(() => fs.CreateDirectory("/Shared/new"));
			Assert.True(Directory.Exists(data));
			Assert.False(Directory.Exists(Path.Combine(home, "Shared")));
		}

		[Fact]
		public void PathEscapingAMappingStaysInTheTree()
		{
			File.WriteAllText(Path.Combine(temp.Path, "secret.txt"), "secret");

			Assert.Null(fs.GetItemInfo("/Shared/data/../../../secret.txt"));
			Assert.Equal("home", fs.ReadFile("/Shared/data/../../../h.txt"));
		}

		[Fact]
		public void MountNamesCompareAsTheMappingsRightsDo()
		{
			// The rights of a mapping apply to the paths that start with its virtual path; a path
			// reaches the mount's directory only under the same comparison.
			bool sameCase = !"/shared/data/d.txt".StartsWith("/Shared/data", PathMapping.PathComparison);
			Assert.Equal(sameCase, fs.GetItemInfo("/shared/data/d.txt") == null);
		}

		[Fact]
		public void UnmountedPathIsGone()
		{
			provider.RemoveItem((VirtualPath)"/mount/Shared/data");

			Assert.Null(fs.GetItemInfo("/Shared/data/d.txt"));
			Assert.Equal(new[] { ".", "..", "h.txt" }, fs.List("/").Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal));
		}
	}
}
