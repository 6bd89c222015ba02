using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using Rebex.IO;

/// <summary>
/// A virtual tree made of directories of this machine's disk, each mounted at a virtual path.
/// A path under a mount is served from the mount's directory on the disk (the deepest mount
/// wins); a path above mounts is a read-only virtual directory that lists the mounts under it.
/// </summary>
internal class SimpleDataProvider : FileSystemBase2
{
	/// <summary>
	/// The provider's name in node paths such as "vfs:/mount/data".
	/// </summary>
	public const string ProviderName = "vfs";

	/// <summary>
	/// Names compare as the users' path mappings do when their rights are checked: with case on
	/// Unix and macOS, without case on Windows. A path then reaches a mount only where the rights
	/// of that mount's mapping apply.
	/// </summary>
	private static readonly StringComparer NameComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

	private readonly object syncRoot = new object();
	private readonly Dictionary<string, VirtualFileSystemItem> items = new Dictionary<string, VirtualFileSystemItem>(NameComparer);
	private readonly MountFileSystem fileSystem;
	private readonly MountRoot root;

	public SimpleDataProvider()
	{
		fileSystem = new MountFileSystem(this);
		root = new MountRoot(this);
	}

	/// <summary>
	/// Mounts the item at the path; an item already mounted there is replaced.
	/// </summary>
	public void AddItem(VirtualPath path, VirtualFileSystemItem item)
	{
		if (path == null) throw new ArgumentNullException(nameof(path));
		if (item == null) throw new ArgumentNullException(nameof(item));
		lock (syncRoot) items[Key(path.Components)] = item;
	}

	public void RemoveItem(VirtualPath path)
	{
		if (path == null) throw new ArgumentNullException(nameof(path));
		lock (syncRoot) items.Remove(Key(path.Components));
	}

	internal override object GetPart(Type type)
	{
		if (type.IsInstanceOfType(root)) return root;
		if (type.IsInstanceOfType(fileSystem)) return fileSystem;
		return null;
	}

	private static string Key(IEnumerable<string> segments) => "/" + string.Join("/", segments);

	/// <summary>
	/// Finds where a normalized path ("/a/b") leads: the disk path under the deepest mount that
	/// holds it, or else the names of the mounts right under it when it is a virtual directory.
	/// </summary>
	private Target Resolve(string path)
	{
		string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
		lock (syncRoot)
		{
			for (int n = segments.Length; n >= 0; n--)
			{
				if (items.TryGetValue(Key(segments.Take(n)), out VirtualFileSystemItem item))
				{
					string physical = item.Data.PhysicalPath;
					foreach (string segment in segments.Skip(n))
						physical = Path.Combine(physical, segment);
					// A directory that leads to a deeper mount is virtual unless the disk has it.
					if (n < segments.Length && !Directory.Exists(physical) && items.Keys.Any(k => IsUnder(k, segments)))
						break;
					return new Target { PhysicalPath = physical, IsMountRoot = n == segments.Length, Children = ChildrenOf(segments) };
				}
			}

			List<string> children = ChildrenOf(segments);
			bool isAncestor = segments.Length == 0 || items.Keys.Any(k => IsUnder(k, segments));
			return new Target { Children = isAncestor ? children : null };
		}
	}

	private List<string> ChildrenOf(string[] segments)
	{
		var names = new List<string>();
		foreach (string key in items.Keys)
		{
			string[] keySegments = key.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			if (keySegments.Length > segments.Length && IsUnder(key, segments) && !names.Contains(keySegments[segments.Length], NameComparer))
				names.Add(keySegments[segments.Length]);
		}
		return names;
	}

	private static bool IsUnder(string key, string[] segments)
	{
		string[] keySegments = key.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
		if (keySegments.Length <= segments.Length) return false;
		for (int i = 0; i < segments.Length; i++)
			if (!NameComparer.Equals(keySegments[i], segments[i])) return false;
		return true;
	}

	private class Target
	{
		/// <summary>
		/// The path on the disk, or null for a virtual directory or a path that is not there.
		/// </summary>
		public string PhysicalPath;

		public bool IsMountRoot;

		/// <summary>
		/// Names of the mounts right under the path; null when the path is neither mounted nor
		/// above a mount.
		/// </summary>
		public List<string> Children;

		public bool IsVirtual => PhysicalPath == null && Children != null;
	}

	/// <summary>
	/// The provider's tree as the server's VirtualPathHost sees it.
	/// </summary>
	private class MountRoot : IVfsProvider, INodeQuery, FileSystemRootProvider
	{
		private readonly SimpleDataProvider owner;

		public MountRoot(SimpleDataProvider owner)
		{
			this.owner = owner;
		}

		public string Description => ProviderName;

		public IFileSystem FileSystem => owner.fileSystem;

		public bool CanAdoptPath(NodePath path)
		{
			if (path == null) throw new ArgumentNullException(nameof(path));
			if (!string.Equals(path.Protocol, Description, StringComparison.OrdinalIgnoreCase)) return false;
			return owner.fileSystem.GetItemInfo(path.GetRootedPath()) != null;
		}

		// The tree's files are served through its file system (FileSystem); it holds no nodes of the node
		// library, so the node operations are not offered.
		public INodeInfo Children => throw new NotSupportedException();
		public object Tag { get; set; }
		public VfsNode Create(VfsNode parentNode, VfsNode childNode) => throw new NotSupportedException();
		public VfsNode Create(NodePath parentPath, VfsNode childNode) => throw new NotSupportedException();
		public VfsNode Child(VfsNode parent, string name) => throw new NotSupportedException();
		public VfsNode Child(NodePath parentPath, string name) => throw new NotSupportedException();
		public VfsNode Join(VfsNode first, VfsNode second) => throw new NotSupportedException();
		public VfsNode Join(VfsNode first, NodePath secondPath) => throw new NotSupportedException();
		public VfsNode Join(NodePath firstPath, VfsNode second) => throw new NotSupportedException();
		public VfsNode Move(VfsNode nodeToMove, VfsNode newParentNode) => throw new NotSupportedException();
		public VfsNode Move(NodePath nodeToMove, NodePath newParentNodePath) => throw new NotSupportedException();
		public VfsNode Move(NodePath nodeToMove, VfsNode newParentNode) => throw new NotSupportedException();
		public VfsNode Move(VfsNode nodeToMove, NodePath newParentNodePath) => throw new NotSupportedException();
		public VfsNode DetachNode(VfsNode node) => throw new NotSupportedException();
		public VfsNode DetachByPath(NodePath path) => throw new NotSupportedException();
		public FileContent Lookup(NodePath path, AccessOptions options) => throw new NotSupportedException();
		public FileContent Lookup(VfsNode node, AccessOptions options) => throw new NotSupportedException();
		public VfsNode SetContent(NodePath path, FileContent content) => throw new NotSupportedException();
		public VfsNode SetContent(VfsNode node, FileContent content) => throw new NotSupportedException();
		public VfsNode Insert(VfsNode node, NodeAttributes attributes) => throw new NotSupportedException();
		public VfsNode Insert(NodePath path, NodeAttributes attributes) => throw new NotSupportedException();
		public long GetLength(VfsNode node) => throw new NotSupportedException();
		public long GetLengthByPath(NodePath path) => throw new NotSupportedException();
		public NodeAttributes GetAttributes(VfsNode node) => throw new NotSupportedException();
		public NodeAttributes GetAttributesByPath(NodePath path) => throw new NotSupportedException();
		public FileTimes Resolve(VfsNode node) => throw new NotSupportedException();
		public FileTimes Resolve(NodePath path) => throw new NotSupportedException();
		public VfsNode Attach(VfsNode node, FileTimes times) => throw new NotSupportedException();
		public VfsNode Attach(NodePath path, FileTimes times) => throw new NotSupportedException();
		public IEnumerable<T> GetChildren<T>(VfsNode node, NodeKind kind = NodeKind.All) where T : class, VfsNode => throw new NotSupportedException();
		public IEnumerable<T> GetChildrenByPath<T>(NodePath path, NodeKind kind = NodeKind.All) where T : class, VfsNode => throw new NotSupportedException();
		public NodePath ToNode(VfsNode node) => throw new NotSupportedException();
		public IEnumerable<VfsNode> GetChildren(IEnumerable<NodePath> paths) => throw new NotSupportedException();
		public IEnumerable<T> GetChildren<T>(IEnumerable<NodePath> paths) where T : class, VfsNode => throw new NotSupportedException();
		public VfsNode ExtractNode(NodePath nodePath) => throw new NotSupportedException();
		public T ExtractNode<T>(NodePath path) where T : class, VfsNode => throw new NotSupportedException();
		public bool CanAdoptNode(VfsNode node) => throw new NotSupportedException();
		public Attachment Root() => throw new NotSupportedException();
	}

	/// <summary>
	/// Serves the tree's paths from the disk through LocalFileSystemProvider.
	/// </summary>
	private class MountFileSystem : FileSystemBase
	{
		private readonly SimpleDataProvider owner;
		private readonly LocalFileSystemProvider local = new LocalFileSystemProvider();
		private readonly IItemEnumerator2 settings = new IItemEnumerator2('/', '/', ':', false, false, ArgumentValidator.EnforcePathLimits());

		public MountFileSystem(SimpleDataProvider owner)
		{
			this.owner = owner;
		}

		private Target Resolve(string path)
		{
			if (path == null) throw new ArgumentNullException(nameof(path));
			try
			{
				return owner.Resolve(settings.Combine("/", path));
			}
			catch (ArgumentException)
			{
				throw GetWellknownException(FileSystemErrorCode.InvalidPath);
			}
		}

		/// <summary>
		/// The disk path of an item that may be changed: a mount's own directory and the virtual
		/// directories above mounts stay as they are.
		/// </summary>
		private string Writable(string path)
		{
			Target target = Resolve(path);
			if (target.PhysicalPath == null)
				throw GetWellknownException(target.IsVirtual ? FileSystemErrorCode.AccessDenied : FileSystemErrorCode.NotFound);
			if (target.IsMountRoot)
				throw GetWellknownException(FileSystemErrorCode.AccessDenied);
			return target.PhysicalPath;
		}

		public override EntryEnumerator EnumerateItems(string path, string pattern)
		{
			Target target = Resolve(path);
			if (string.IsNullOrEmpty(pattern)) pattern = "*";
			var mounts = target.Children ?? new List<string>();
			string directory = settings.Combine("/", path);
			var extra = mounts
				.Where(name => FileSystemName.MatchesSimpleExpression(pattern, name, NameComparer == StringComparer.OrdinalIgnoreCase))
				.Select(name => MountEntry(directory, name));

			if (target.PhysicalPath != null)
				return new MergedEnumerator(local.EnumerateItems(target.PhysicalPath, pattern), mounts, extra);

			if (!target.IsVirtual) throw GetWellknownException(FileSystemErrorCode.NotFound);
			return new MergedEnumerator(null, mounts, new[] { VirtualDirectory("."), VirtualDirectory("..") }.Concat(extra));
		}

		public override FileHandle OpenFile(string path, FileOpenMode mode, FileAccessOptions access)
		{
			Target target = Resolve(path);
			if (target.PhysicalPath == null)
				throw GetWellknownException(target.IsVirtual ? FileSystemErrorCode.AccessDenied : FileSystemErrorCode.NotFound);
			return local.OpenFile(target.PhysicalPath, mode, access);
		}

		public override void CreateDirectory(string path)
		{
			Target target = Resolve(path);
			if (target.IsVirtual || target.IsMountRoot) throw GetWellknownException(FileSystemErrorCode.AlreadyExists);
			local.CreateDirectory(Writable(path));
		}

		public override void DeleteDirectory(string path) => local.DeleteDirectory(Writable(path));

		public override void DeleteFile(string path) => local.DeleteFile(Writable(path));

		public override ItemInfo GetItemInfo(string path)
		{
			Target target = Resolve(path);
			if (target.PhysicalPath != null) return local.GetItemInfo(target.PhysicalPath);
			if (target.IsVirtual) return VirtualDirectory(PathHelpers.GetLastSegment(settings.Combine("/", path)));
			return null;
		}

		public override void SetItemInfo(string path, ItemInfo info) => local.SetItemInfo(Writable(path), info);

		public override void CopyFile(string sourcePath, string targetPath)
			=> local.CopyFile(Writable(sourcePath), Writable(targetPath));

		public override void MoveDirectory(string sourcePath, string targetPath)
			=> local.MoveDirectory(Writable(sourcePath), Writable(targetPath));

		public override IItemEnumerator2 GetPathSettings() => settings;

		private static ItemInfo VirtualDirectory(string name)
			=> new ItemInfo(ItemType.Directory, null, name, null, null, null, null);

		/// <summary>
		/// A mount listed in its parent: the mounted directory's own flags and times when the disk
		/// has it, under the mount's name.
		/// </summary>
		private ItemInfo MountEntry(string directory, string name)
		{
			ItemInfo info = GetItemInfo(settings.Combine(directory, name));
			if (info == null || (info.Fields & ItemFields.CreationTime) == 0) return VirtualDirectory(name);
			return new ItemInfo(info.Type, info.Flags, name, null, info.CreationTime, info.LastWriteTime, info.LastAccessTime);
		}
	}

	/// <summary>
	/// Lists a directory of the disk followed by the mounts under it; a disk entry with the name of
	/// a mount is left out, as the mount hides it.
	/// </summary>
	private class MergedEnumerator : EntryEnumerator
	{
		private readonly EntryEnumerator inner;
		private readonly ICollection<string> hidden;
		private readonly IEnumerator<ItemInfo> extra;
		private bool innerDone;

		public MergedEnumerator(EntryEnumerator inner, ICollection<string> hidden, IEnumerable<ItemInfo> extra)
		{
			this.inner = inner;
			this.hidden = hidden;
			this.extra = extra.GetEnumerator();
			innerDone = inner == null;
		}

		public ItemInfo NextItem()
		{
			while (!innerDone)
			{
				ItemInfo item = inner.NextItem();
				if (item == null)
				{
					innerDone = true;
					break;
				}
				if (!hidden.Contains(item.Name, NameComparer))
					return item;
			}
			return extra.MoveNext() ? extra.Current : null;
		}

		public void SetItemInfo(ItemInfo info) => inner?.SetItemInfo(info);

		public void Close(bool completed)
		{
			extra.Dispose();
			inner?.Close(completed);
		}
	}
}
