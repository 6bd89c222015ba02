using System;
using System.IO;
using System.Linq;
using System.Text;
using Rebex;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using Xunit;

namespace Pritemex.Tests.FileSystem
{
	/// <summary>
	/// A session's file system as the server builds it for a user: UserMountRoot mounts the
	/// user's path mappings, VirtualPathHost wraps them in EventingFileSystem, and the server's
	/// Authorizing event asks AccessAuthorizer for each operation (as SftpServerHost does).
	/// </summary>
	public class SessionFileSystemTests : IDisposable
	{
		private readonly TempFolder temp = new TempFolder("p3ses-");
		private readonly string home;
		private readonly string incoming;
		private readonly IFileSystem fs;

		public SessionFileSystemTests()
		{
			home = temp.Folder("home");
			incoming = temp.Folder("incoming");
			File.WriteAllText(Path.Combine(incoming, "in.txt"), "in");

			var user = new User("alice");
			user.PathMappings.Add(new PathMapping("/", home, FileAccessRights.All));
			user.PathMappings.Add(new PathMapping("/in", incoming, FileAccessRights.Read));

			var server = new FileServer();
			server.Authorizing += (sender, e) =>
			{
				if (new AccessAuthorizer().Authorize(e.SourcePath, e.Handler, e.Operation, ((UserMountRoot)e.Session).User))
					e.Allow();
				else
					e.Deny();
			};

			fs = UserMountRoot.Create(user).CreateFileSystem(server, new ClientSession(null), new NullLog());
		}

		public void Dispose() => temp.Dispose();

		private void Write(string path, string text)
		{
			FileHandle h = fs.OpenFile(path, FileOpenMode.Create, FileAccessOptions.Write);
			byte[] data = Encoding.UTF8.GetBytes(text);
			h.Write(data, 0, data.Length);
			h.Close(true);
		}

		[Fact]
		public void UserWorksInRootAndReadsReadOnlyMapping()
		{
			fs.CreateDirectory("/docs");
			Write("/docs/a.txt", "hello");
			fs.MoveDirectory("/docs/a.txt", "/docs/b.txt");

			Assert.Equal("hello", File.ReadAllText(Path.Combine(home, "docs", "b.txt")));
			EntryEnumerator e = fs.EnumerateItems("/", "*");
			var names = Enumerable.Range(0, 10).Select(_ => e.NextItem()).TakeWhile(i => i != null).Select(i => i.Name).ToList();
			e.Close(true);
			Assert.Contains("docs", names);
			Assert.Contains("in", names);

			FileHandle r = fs.OpenFile("/in/in.txt", FileOpenMode.Open, FileAccessOptions.Read);
			var buf = new byte[10];
			Assert.Equal(2, r.Read(buf, 0, buf.Length));
			r.Close(true);

			fs.DeleteFile("/docs/b.txt");
			fs.DeleteDirectory("/docs");
			Assert.Empty(Directory.GetFileSystemEntries(home));
		}

		[Fact]
		public void ReadOnlyMappingRefusesChanges()
		{
			Assert.Equal(FileSystemErrorCode.AccessDenied, Assert.Throws<FileSystemException2>(() => Write("/in/new.txt", "x")).ErrorCode);
			Assert.Equal(FileSystemErrorCode.AccessDenied, Assert.Throws<FileSystemException2>(() => fs.DeleteFile("/in/in.txt")).ErrorCode);
			Assert.Equal(FileSystemErrorCode.AccessDenied, Assert.Throws<FileSystemException2>(() => fs.CreateDirectory("/in/d")).ErrorCode);
			Assert.Equal(FileSystemErrorCode.AccessDenied, Assert.Throws<FileSystemException2>(() => fs.MoveDirectory("/in/in.txt", "/moved.txt")).ErrorCode);
			// A path that climbs out of the mapping and back in gets the mapping's rights.
			Assert.Equal(FileSystemErrorCode.AccessDenied, Assert.Throws<FileSystemException2>(() => Write("/x/../../in/new.txt", "x")).ErrorCode);

			Assert.Equal(new[] { "in.txt" }, Directory.GetFiles(incoming).Select(Path.GetFileName));
			Assert.Empty(Directory.GetFileSystemEntries(home));
		}

		[Fact]
		public void FolderNamedLikeAMappingGetsTheRootRights()
		{
			// "/inbox" lies under the "/" mapping, not under "/in".
			fs.CreateDirectory("/inbox");
			Write("/inbox/a.txt", "x");

			Assert.Equal("x", File.ReadAllText(Path.Combine(home, "inbox", "a.txt")));
		}

		private class NullLog : ILogger2
		{
			public T GetSetting<T>(ConfigKeys key, T defaultValue) => defaultValue;
			public IFileSystem GetFileSystem() => null;
			public string GetApplicationPath() => "/";
			public string Name2 => "alice";
			public object Identity => null;
			public bool TryRunCommand(IAuthRequest request, ConsoleWriter console, string command, IExtensionFilter filter, out int exitCode, out IRedirectTarget target)
			{
				exitCode = 0;
				target = null;
				return false;
			}
			public Encoding GetEncoding() => Encoding.UTF8;
			public void ReportError(IChannel channel, Exception ex) { }
			public void Log(LogLevel level, string format, params object[] arguments) { }
		}
	}
}
