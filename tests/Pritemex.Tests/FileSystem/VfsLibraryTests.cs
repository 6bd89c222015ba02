using System.IO;
using System.Linq;
using Xunit;

namespace Pritemex.Tests.FileSystem
{
	/// <summary>
	/// The virtual file system library through its System.IO-like facade, over a memory file system
	/// the facade creates (NodeScope.sxp) and addresses as "name:/path".
	/// </summary>
	public class VfsLibraryTests
	{
		[Fact]
		public void MemoryFileSystemWritesReadsAndLists()
		{
			string root = ((IVfsProvider)NodeScope.sxp()).Description + ":/";

			Assert.False(FileOperations.Exists(root + "a.txt"));
			FileOperations.WriteAllText(root + "a.txt", "hello");
			FileFacade.OpenDirectory(root + "sub");

			Assert.Equal("hello", FileOperations.ReadAllText(root + "a.txt"));
			Assert.Equal(new[] { root + "a.txt" }, FileFacade.EnumerateFiles(root).ToArray());
			Assert.Equal(new[] { root + "sub" }, FileFacade.EnumerateEntries(root).ToArray());
		}

		[Fact]
		public void MissingFileIsNotFound()
		{
			string root = ((IVfsProvider)NodeScope.sxp()).Description + ":/";

			Assert.Throws<FileNotFoundException>(() => FileOperations.ReadAllText(root + "missing.txt"));
		}
	}
}
