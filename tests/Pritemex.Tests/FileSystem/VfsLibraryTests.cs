/*
 * Tests a virtual file system library through its System.IO-like static helpers (FileOperations,
 * FileFacade) and through node lookups on ShellNamespace.Default. Most tests create a new memory
 * file system and build paths as its Description followed by ":/" and a relative path. The helpers
 * resolve that prefix to the new file system. Some tests build MemoryFileSystem instances
 * directly, or small provider subclasses (OwnedContentFileSystem, KindLister, PendingReader) that
 * record or fix what the library's base classes call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Pritemex.Tests.FileSystem
{
	/// <summary>
	/// The virtual file system library through its System.IO-like facade, over a memory file system
	/// the facade creates (NodeScope.CreateInMemory) and addresses as "name:/path".
	/// </summary>
	public class VfsLibraryTests
	{
		[Fact]
		public void MemoryFileSystemWritesReadsAndLists()
		{
			// The new file system's Description becomes the path prefix, so every path in the test
			// addresses only that file system.
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";

			Assert.False(FileOperations.Exists(root + "a.txt"));
			FileOperations.WriteAllText(root + "a.txt", "hello");
			// OpenDirectory leaves "sub" in place; the entry listing below expects it.
			FileFacade.OpenDirectory(root + "sub");

			Assert.Equal("hello", FileOperations.ReadAllText(root + "a.txt"));
			// Both enumerations give full prefixed paths; the test expects only a.txt from
			// EnumerateFiles and only "sub" from EnumerateEntries.
			Assert.Equal(new[] { root + "a.txt" }, FileFacade.EnumerateFiles(root).ToArray());
			Assert.Equal(new[] { root + "sub" }, FileFacade.EnumerateEntries(root).ToArray());
		}

		[Fact]
		public void FileInfoDirectoryIsTheFolderHoldingTheFile()
		{
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";

			// Directory is taken from the path alone: "…:/sub/a.txt" gives "…:/sub", without a
			// trailing slash, although neither item exists.
			Assert.Equal(root + "sub", new NodeFileInfo(root + "sub/a.txt").Directory.FullName);
		}

		[Fact]
		public void FileInfoAppendsToTheFileAndDeletesIt()
		{
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";
			FileOperations.WriteAllText(root + "a.txt", "xyz");
			var info = new NodeFileInfo(root + "a.txt");

			// The writer is disposed before the read, so "q" is in the file when ReadAllText runs.
			using (var writer = info.AppendText()) writer.Write("q");
			Assert.Equal("xyzq", FileOperations.ReadAllText(root + "a.txt"));

			info.Delete();
			Assert.False(FileOperations.Exists(root + "a.txt"));
		}

		[Fact]
		public void MissingFileIsNotFound()
		{
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";

			// A missing file surfaces as System.IO's FileNotFoundException, not
			// FileSystemException2.
			Assert.Throws<FileNotFoundException>(() => FileOperations.ReadAllText(root + "missing.txt"));
		}

		[Fact]
		public void FileInNestedDirectoryIsWrittenAndRead()
		{
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";
			// Each level is created in turn, parent before child, before the file is written into
			// the deepest one.
			FileFacade.OpenDirectory(root + "a");
			FileFacade.OpenDirectory(root + "a/b");

			FileOperations.WriteAllText(root + "a/b/c.txt", "deep");

			Assert.Equal("deep", FileOperations.ReadAllText(root + "a/b/c.txt"));
		}

		[Fact]
		public void CopiedDirectoryTakesItsFiles()
		{
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";
			FileFacade.OpenDirectory(root + "src");
			FileFacade.OpenDirectory(root + "dst");
			FileOperations.WriteAllText(root + "src/a.txt", "alpha");
			var tree = (INodeQuery)ShellNamespace.Default;

			// Copying a directory node onto another puts it inside as dst/src, and the source
			// keeps its file.
			tree.ExtractNode((NodePath)(root + "src")).CopyTo(tree.ExtractNode((NodePath)(root + "dst")));

			Assert.Equal("alpha", FileOperations.ReadAllText(root + "dst/src/a.txt"));
			Assert.Equal("alpha", FileOperations.ReadAllText(root + "src/a.txt"));
		}

		[Fact]
		public void MovedDirectoryKeepsItsFiles()
		{
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";
			FileFacade.OpenDirectory(root + "src");
			FileFacade.OpenDirectory(root + "dst");
			FileOperations.WriteAllText(root + "src/a.txt", "alpha");
			var tree = (INodeQuery)ShellNamespace.Default;

			tree.ExtractNode((NodePath)(root + "src")).MoveTo(tree.ExtractNode((NodePath)(root + "dst")));

			Assert.Equal("alpha", FileOperations.ReadAllText(root + "dst/src/a.txt"));
		}

		[Fact]
		public void WrittenLinesReplaceALongerContent()
		{
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";
			FileOperations.WriteAllText(root + "a.txt", "a longer first content");

			// WriteLines replaces the whole content and ends each line with Environment.NewLine,
			// so nothing of the longer earlier text is left.
			FileOperations.WriteLines(root + "a.txt", new[] { "1", "2" });

			Assert.Equal("1" + System.Environment.NewLine + "2" + System.Environment.NewLine, FileOperations.ReadAllText(root + "a.txt"));
		}

		[Fact]
		public void DirectoryWithAFileIsNotDeleted()
		{
			var scope = NodeScope.CreateInMemory();
			string root = ((IVfsProvider)scope).Description + ":/";
			FileFacade.OpenDirectory(root + "d");
			FileOperations.WriteAllText(root + "d/a.txt", "x");

			// Deletion goes through the scope's FileSystem with the full prefixed path; a
			// directory holding a file fails with DirectoryNotEmpty.
			var error = Assert.Throws<FileSystemException2>(() => ((FileSystemRootProvider)scope).FileSystem.DeleteDirectory(root + "d"));

			Assert.Equal(FileSystemErrorCode.DirectoryNotEmpty, error.ErrorCode);
		}

		[Fact]
		public void ReplaceDeletesTheReplacedFileAndTheSourceOnceEach()
		{
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";
			FileFacade.OpenDirectory(root + "src");
			FileOperations.WriteAllText(root + "src/a.txt", "new");
			FileOperations.WriteAllText(root + "a.txt", "old");
			// The provider that owns a.txt is cast to INodeContainer so that its ItemAdded2 event
			// can be counted.
			var provider = (INodeContainer)((INodeQuery)ShellNamespace.Default).ExtractNode((NodePath)(root + "a.txt")).Provider;
			int deletes = 0;
			provider.ItemAdded2 += (sender, e) => deletes++;

			// With a null third argument, the test expects exactly two raises of ItemAdded2 while
			// the source replaces a.txt.
			FileOperations.Replace(root + "src/a.txt", root + "a.txt", null);

			Assert.Equal("new", FileOperations.ReadAllText(root + "a.txt"));
			Assert.False(FileOperations.Exists(root + "src/a.txt"));
			Assert.Equal(2, deletes);
		}

		[Fact]
		public void FileOpenedForReadingWhileWritesAreAllowedIsRead()
		{
			var provider = new OwnedContentFileSystem();
			string root = ((IVfsProvider)provider).Description + ":/";
			FileOperations.WriteAllText(root + "a.txt", "hello");
			// Writes are allowed on the file system, but the handle below asks only for Read.
			var fs = new OriginalFileSystem(provider) { AllowWrites = true };

			FileHandle h = fs.OpenFile(root + "a.txt", FileOpenMode.Open, FileAccessOptions.Read);
			var buffer = new byte[5];
			int read = h.Read(buffer, 0, buffer.Length);
			h.Close(true);

			// Only the bytes actually read are decoded.
			Assert.Equal("hello", System.Text.Encoding.UTF8.GetString(buffer, 0, read));
		}

		/// <summary>A memory file system whose content, like a disk file's, owns a stream of its own.</summary>
		private sealed class OwnedContentFileSystem : MemoryFileSystem
		{
			public OwnedContentFileSystem() : base("ownedcontent") { ((IIdentified)this).MarkDisposed(); }
			/// <summary>
			/// Each access returns a new stream over the UTF-8 bytes of "hello", whatever the node
			/// or options, so the read sees that text.
			/// </summary>
			protected override FileContent GetAccess(VfsNode node, AccessOptions options) => FileContent.FromStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("hello")));
		}

		[Fact]
		public void AppendedTextAndLinesGoAfterTheContent()
		{
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";
			FileOperations.WriteAllText(root + "a.txt", "xyz");

			FileOperations.AppendAllText(root + "a.txt", "q");
			FileOperations.AppendLines(root + "a.txt", new[] { "1", "2" });

			// AppendAllText adds no newline and AppendLines ends each line with one, giving
			// "xyzq1", newline, "2", newline.
			Assert.Equal("xyzq1" + System.Environment.NewLine + "2" + System.Environment.NewLine, FileOperations.ReadAllText(root + "a.txt"));
		}

		[Fact]
		public void LinkOnMemoryFileSystemReachesItsTarget()
		{
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";
			FileOperations.WriteAllText(root + "a.txt", "target");
			var tree = (INodeQuery)ShellNamespace.Default;
			var target = tree.ExtractNode((NodePath)(root + "a.txt"));
			var folder = (Attachment)tree.ExtractNode((NodePath)root);
			var properties = new PropertyStore();
			// The target node is stored under the link target property that CreateDirectoryNode
			// receives.
			properties.Set(ObservableSource.LinkTargetPropertyName, target);

			((IChangeTracker)folder.Provider).CreateDirectoryNode("ln", folder, properties).Create();

			var link = (DirectoryNode)tree.ExtractNode((NodePath)(root + "ln"));
			// Paths are compared, not node instances.
			Assert.Equal(target.Path.FullPath, link.ResolvedTarget.Path.FullPath);
		}

		[Fact]
		public void ForeignNodeCreatedOnAMemoryFileSystemBecomesALink()
		{
			var inner = new MemoryFileSystem("foreigninner");
			var outer = new MemoryFileSystem("foreignouter");
			((IIdentified)inner).MarkDisposed();
			((IIdentified)outer).MarkDisposed();

			// Creating a node from another file system's root under outer's root yields a link
			// named after that root.
			var link = ((IVfsProvider)outer).Create(outer.Root(), inner.Root());

			Assert.True(link.IsLink);
			Assert.Equal("foreigninner", link.Name);
		}

		[Fact]
		public void InitialNodesOfAMemoryFileSystemStandUnderItsRoot()
		{
			var inner = new MemoryFileSystem("initialinner");
			((IIdentified)inner).MarkDisposed();
			// Nodes passed to the constructor are listed as children of the new root.
			var outer = new MemoryFileSystem("initialouter", inner.Root());
			((IIdentified)outer).MarkDisposed();

			Assert.Equal(new[] { "initialinner" }, outer.Root().EnumerateChildren().Select(child => child.Name));
		}

		[Fact]
		public void RegistryFilledAfterSetupKeepsOnlyLinks()
		{
			var inner = new MemoryFileSystem("registryinner");
			((IIdentified)inner).MarkDisposed();
			// With DetachChildren set, the test expects the initial node to be a link and the root
			// path to be absent from Backend.
			var outer = new MemoryFileSystem("registryouter", new SessionOptions { DetachChildren = true }, inner.Root());
			((IIdentified)outer).MarkDisposed();

			Assert.True(((INodeQuery)outer).ExtractNode((NodePath)"registryouter:/registryinner").IsLink);
			Assert.False(outer.Backend.ContainsPath((NodePath)"registryouter:/"));
		}

		[Fact]
		public void DeletedLinkLeavesTheListing()
		{
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";
			FileOperations.WriteAllText(root + "a.txt", "target");
			var tree = (INodeQuery)ShellNamespace.Default;
			var folder = (Attachment)tree.ExtractNode((NodePath)root);
			var properties = new PropertyStore();
			properties.Set(ObservableSource.LinkTargetPropertyName, tree.ExtractNode((NodePath)(root + "a.txt")));
			var link = ((IChangeTracker)folder.Provider).CreateDirectoryNode("ln", folder, properties).Create();

			link.ResolveTarget();

			// After ResolveTarget, the test expects the folder's listing to no longer include
			// "ln".
			Assert.DoesNotContain("ln", folder.EnumerateChildren().Select(child => child.Name));
		}

		[Fact]
		public void DirectoryFilterListsOnlyDirectories()
		{
			// Asking for directories alone must call ListDirectories and not ListFiles, leaving
			// exactly one token.
			Assert.Equal("directories ", new KindLister().List(NodeKind.Directory));
		}

		private class KindLister : ProviderBase
		{
			/// <summary>
			/// Each override appends a token with a trailing space, in call order.
			/// </summary>
			private string listed = "";
			/// <summary>
			/// ToArray forces the lazy enumeration, so the overrides run before listed is returned.
			/// </summary>
			public string List(NodeKind kind) { EnumerateChildren(null, kind).ToArray(); return listed; }
			protected override IEnumerable<FileNode> ListDirectories(FileNode directory) { listed += "directories "; return new FileNode[0]; }
			protected override IEnumerable<DirectoryNodeHandler> ListFiles(FileNode directory) { listed += "files "; return new DirectoryNodeHandler[0]; }
			/// <summary>
			/// The remaining overrides are fixed stubs so that only the two listing calls leave a
			/// trace.
			/// </summary>
			protected override FileTimes GetDirectoryInfo(FileNode directory) => null;
			protected override FileTimes GetFileInfo(DirectoryNodeHandler file) => null;
			protected override FileNode OpenDirectoryChild(string name, FileNode directory) => null;
			protected override bool IsDirectoryLink(VirtualPath path) => false;
			protected override bool LinkExists(VirtualPath path) => false;
			protected override long GetFileSize(DirectoryNodeHandler file) => 0;
			protected override FileContent GetFileAttributes(DirectoryNodeHandler file, AccessOptions access) => null;
			protected override VfsNode2 OpenChild(string name, FileNode directory) => null;
		}

		[Fact]
		public void RootFromAFactoryThatReadsThePendingCreationGetsTheFileSystem()
		{
			var provider = new PendingReader();

			NodeScope scope = provider.GetContext();

			// The root's FileSystem must be the scope that GetContext returned, although
			// CreateRoot read NodeScope.Current during creation.
			Assert.Same(scope, provider.Root.FileSystem);
		}

		private sealed class PendingReader : KindLister
		{
			public FileNode Root;
			/// <summary>
			/// Reads NodeScope.Current while the root is being created, then keeps the root for the
			/// assertion.
			/// </summary>
			internal override FileNode CreateRoot() { _ = NodeScope.Current; return Root = new FileNode("/", null); }
		}

		[Fact]
		public void ListingHandlerReachesAProviderThatJoinsLater()
		{
			var shell = new ShellNamespace("joinlater", new DefaultResolver(new IVfsProvider[0]));
			var memory = new MemoryFileSystem("joined");
			// A handler is attached before the resolver is replaced; the test expects the new
			// resolver's provider to be reachable afterwards.
			shell.ChildrenSorted += (sender, e) => { };

			shell.ReleaseOwner(new DefaultResolver(new IVfsProvider[] { memory }));

			Assert.Contains(memory, shell.Resolver.GetProviders());
		}

		[Fact]
		public void LoggedProviderFindsNodesByPaths()
		{
			var memory = new MemoryFileSystem();
			string root = ((IVfsProvider)memory).Description + ":/";
			// The decorator wraps the memory file system with an empty LogWriterGroup; a lookup of
			// the root path through it yields one node.
			var logged = (INodeQuery)new VfsLogDecorator(memory, new LogWriterGroup());

			var nodes = logged.GetChildren(new[] { (NodePath)root }).ToArray();

			Assert.Single(nodes);
		}

		[Fact]
		public void ReadOnlyWrapperRefusesToDetachANodeByItsPathBeforeTheWrappedProvider()
		{
			string root = ((IVfsProvider)NodeScope.CreateInMemory()).Description + ":/";
			FileOperations.WriteAllText(root + "a.txt", "kept");
			var path = (NodePath)(root + "a.txt");
			var provider = (INodeContainer)((INodeQuery)ShellNamespace.Default).ExtractNode(path).Provider;
			int detachesStarted = 0;
			provider.ItemAdded2 += (sender, e) => detachesStarted++;
			// The wrapper must throw FileSystemIsReadOnlyException before the wrapped provider
			// raises ItemAdded2, and the file must keep "kept".
			var readOnly = (IVfsProvider)new ReadOnlyFileSystem(provider);

			Assert.Throws<Rebex.IO.FileSystem.FileSystemIsReadOnlyException>(() => readOnly.DetachByPath(path));
			Assert.Equal(0, detachesStarted);
			Assert.Equal("kept", FileOperations.ReadAllText(root + "a.txt"));
		}
	}
}
