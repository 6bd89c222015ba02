/*
 * Runs InnerFileSystem over LocalFileSystemProvider against a real temporary folder, checking each
 * result through both the virtual paths and System.IO on disk. xUnit builds a new instance for
 * each test, so the constructor creates fresh folders and Dispose deletes them afterwards. The
 * client's path "/" maps to the "root" subfolder of a parent folder. Keeping root one level down
 * lets the escape test put a file beside it and check that ".." never reaches that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rebex.IO;
using Xunit;

namespace Pritemex.Tests.FileSystem
{
	/// <summary>
	/// A user's root directory on this machine's disk, served as the session's file system does:
	/// the client's paths go through InnerFileSystem onto LocalFileSystemProvider.
	/// </summary>
	public class LocalFileSystemTests : IDisposable
	{
		/// <summary>
		/// Holds root and any file placed beside it; disposing it deletes both with everything
		/// inside.
		/// </summary>
		private readonly TempFolder parent = new TempFolder("p3fs-");
		private readonly string root;
		private readonly InnerFileSystem fs;

		public LocalFileSystemTests()
		{
			// Folder creates the subfolder, and the parent with it, before InnerFileSystem is
			// pointed at it.
			root = parent.Folder("root");
			fs = new InnerFileSystem(root, new LocalFileSystemProvider());
		}

		public void Dispose() => parent.Dispose();

		[Fact]
		public void ListsDirectoryWithDotEntriesFirst()
		{
			File.WriteAllText(Path.Combine(root, "a.txt"), "abc");
			Directory.CreateDirectory(Path.Combine(root, "d"));

			var items = fs.List("/");

			// Only the two dot entries have a fixed place, so the rest are sorted before they are
			// compared.
			Assert.Equal(new[] { ".", ".." }, items.Take(2).Select(i => i.Name));
			Assert.Equal(new[] { "a.txt", "d" }, items.Skip(2).Select(i => i.Name).OrderBy(n => n));
			Assert.Equal(ItemType.File, items.Single(i => i.Name == "a.txt").Type);
			// The length is the byte count of "abc" as written by File.WriteAllText.
			Assert.Equal(3L, items.Single(i => i.Name == "a.txt").Length);
			Assert.Equal(ItemType.Directory, items.Single(i => i.Name == "d").Type);
		}

		[Fact]
		public void WritesAndReadsFile()
		{
			fs.CreateDirectory("/dir");
			fs.WriteFile("/dir/f.txt", "hello world");

			Assert.Equal("hello world", File.ReadAllText(Path.Combine(root, "dir", "f.txt")));
			Assert.Equal("hello world", fs.ReadFile("/dir/f.txt"));
			// 11 is the byte count of "hello world".
			Assert.Equal(11L, fs.GetItemInfo("/dir/f.txt").Length);
		}

		[Fact]
		public void SeeksAndTruncatesThroughHandle()
		{
			fs.WriteFile("/f.txt", "0123456789");
			FileHandle h = fs.Open("/f.txt", FileOpenMode.Open, FileAccessOptions.ReadWrite);
			// Seek returns the new position, so after it the two bytes read are the fifth and
			// sixth, "45".
			Assert.Equal(4L, h.Seek(SeekMode.Begin, 4));
			var buf = new byte[2];
			Assert.Equal(2, h.Read(buf, 0, 2));
			Assert.Equal("45", Encoding.ASCII.GetString(buf));
			// Only the fourth argument, the length, is set; setting it to 3 cuts "0123456789" down
			// to "012".
			h.SetItemInfo(new ItemInfo(null, null, null, 3L, null, null, null));
			h.Close(true);

			Assert.Equal("012", fs.ReadFile("/f.txt"));
		}

		[Fact]
		public void StreamOverTheFileSystemClosesItsFileWhenDisposed()
		{
			string path = Path.Combine(root, "f.txt");
			File.WriteAllText(path, "abc");

			// The stream is opened for write only; writing one byte at position 0 overwrites "a",
			// and disposing the stream closes the file before File.ReadAllText reads it.
			using (var stream = FileSystemExtensions.OpenFile(new LocalFileSystemProvider(), path, AccessOptions.Write))
				stream.Write(Encoding.ASCII.GetBytes("x"), 0, 1);

			Assert.Equal("xbc", File.ReadAllText(path));
		}

		[Fact]
		public void StreamOverTheFileSystemGivesTheLengthAfterItsWrites()
		{
			string path = Path.Combine(root, "f.txt");
			File.WriteAllText(path, "abc");

			using var stream = FileSystemExtensions.OpenFile(new LocalFileSystemProvider(), path, AccessOptions.ReadWrite);
			// After the seek the position is 3, so writing two bytes leaves both length and
			// position at 5.
			stream.Seek(0, SeekOrigin.End);
			stream.Write(Encoding.ASCII.GetBytes("de"), 0, 2);

			Assert.Equal(5L, stream.Length);
			Assert.Equal(5L, stream.Position);
		}

		[Fact]
		public void RenamesFilesAndDirectories()
		{
			fs.WriteFile("/f.txt", "x");
			fs.CreateDirectory("/d");

			fs.RenameItem("/f.txt", "/d/g.txt");
			// The directory is renamed after the file has been moved into it, so the file travels
			// with it to /e/g.txt.
			fs.RenameItem("/d", "/e");

			// A missing item gives null here rather than an exception.
			Assert.Null(fs.GetItemInfo("/f.txt"));
			Assert.Null(fs.GetItemInfo("/d"));
			Assert.Equal("x", fs.ReadFile("/e/g.txt"));
		}

		[Fact]
		public void DeletesFilesAndDirectories()
		{
			fs.CreateDirectory("/d");
			fs.WriteFile("/d/f.txt", "x");

			// A directory that is not empty stays.
			Assert.Throws<FileSystemException2>(() => fs.DeleteDirectory("/d"));

			fs.DeleteFile("/d/f.txt");
			fs.DeleteDirectory("/d");

			Assert.Empty(Directory.GetFileSystemEntries(root));
		}

		[Fact]
		public void SetsTimesOfFile()
		{
			fs.WriteFile("/f.txt", "x");
			var time = new DateTime(2020, 5, 17, 10, 30, 0, DateTimeKind.Local);

			fs.SetItemInfo("/f.txt", new ItemInfo(null, null, null, null, null, time, null));

			Assert.Equal(time, fs.GetItemInfo("/f.txt").LastWriteTime);
		}

		[Fact]
		public void MissingAndExistingItemsGiveTheirErrorCodes()
		{
			fs.CreateDirectory("/d");

			Assert.Null(fs.GetItemInfo("/none"));
			Assert.Equal(FileSystemErrorCode.NotFound, Assert.Throws<FileSystemException2>(() => fs.DeleteFile("/none")).ErrorCode);
			Assert.Equal(FileSystemErrorCode.NotFound, Assert.Throws<FileSystemException2>(() => fs.Open("/none", FileOpenMode.Open, FileAccessOptions.Read)).ErrorCode);
			// Both Open overloads report a missing file with the same NotFound code.
			Assert.Equal(FileSystemErrorCode.NotFound, Assert.Throws<FileSystemException2>(() => fs.Open("/none", "*")).ErrorCode);
			// mkdir -p in the shell relies on this code for a directory that is there.
			Assert.Equal(FileSystemErrorCode.AlreadyExists, Assert.Throws<FileSystemException2>(() => fs.CreateDirectory("/d")).ErrorCode);
		}

		[Fact]
		public void HandleRefusesAccessNotGivenAtOpen()
		{
			fs.WriteFile("/f.txt", "x");

			// The handle has read access only, so the write is refused with AccessDenied and the
			// file keeps "x".
			FileHandle h = fs.Open("/f.txt", FileOpenMode.Open, FileAccessOptions.Read);
			var e = Assert.Throws<FileSystemException2>(() => h.Write(new byte[1], 0, 1));
			h.Close(true);

			Assert.Equal(FileSystemErrorCode.AccessDenied, e.ErrorCode);
			Assert.Equal("x", File.ReadAllText(Path.Combine(root, "f.txt")));
		}

		[Fact]
		public void PathEscapingTheRootStaysInside()
		{
			// A file of the same name sits beside root, where no client path should reach it.
			File.WriteAllText(Path.Combine(parent.Path, "outside.txt"), "secret");
			File.WriteAllText(Path.Combine(root, "outside.txt"), "inside");

			// An absolute path, a relative path and a path that goes down before climbing all stop
			// at root, so ".." above root stays at root.
			Assert.Equal("inside", fs.ReadFile("/../outside.txt"));
			Assert.Equal("inside", fs.ReadFile("../../outside.txt"));
			Assert.Equal("inside", fs.ReadFile("/a/../../outside.txt"));
			Assert.Equal(Path.Combine(root, "outside.txt"), fs.Map("/../../outside.txt").FullPath);
			Assert.Equal("/outside.txt", fs.Map("/../../outside.txt").VirtualPath);

			// The escaping path removes only the copy inside root.
			fs.DeleteFile("/../outside.txt");
			Assert.True(File.Exists(Path.Combine(parent.Path, "outside.txt")));
			// The root itself is not removed or renamed.
			Assert.Throws<FileSystemException2>(() => fs.DeleteDirectory("/.."));
			Assert.Throws<FileSystemException2>(() => fs.RenameItem("/", "/x"));
			Assert.True(Directory.Exists(root));
		}
	}
}
