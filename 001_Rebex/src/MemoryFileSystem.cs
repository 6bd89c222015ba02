/*
 * Keeps a whole file system in memory: every node is wrapped in a DisposableNode that is held both
 * in a dictionary keyed by its path and in its parent item's Children list, so lookups are by path
 * and listings walk the list. The provider overrides route reads, writes, attributes, times and
 * metadata through FindItem to that item. Moves and renames rebuild the affected subtree under the
 * new path and swap the copies in for the originals. The root folder is created by the constructor
 * and is held only in the dictionary, not in any Children list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rebex.IO.FileSystem;

internal class MemoryFileSystem : ObservableSource
{
	#region Constants

	public const string DefaultName = "RAM";

	#endregion

	#region Private Fields

	/// <summary>
	/// Maps each item's key path to its item; keys must be unique because Dictionary.Add throws on
	/// a duplicate.
	/// </summary>
	private readonly Dictionary<string, DisposableNode> storage;
	private Attachment rootFolder;

	#endregion

	#region Initialization and Cleanup

	public MemoryFileSystem(string driverCode, params VfsNode[] extensions)
		: this(driverCode, (SessionOptions)null, extensions)
	{
	}

	public MemoryFileSystem(params VfsNode[] extensions)
		: this(DefaultName, (SessionOptions)null, extensions)
	{
	}

	/// <summary>
	/// Every other constructor chains here; storage must be created before InitDrv, which writes
	/// the root item into it.
	/// </summary>
	public MemoryFileSystem(string driverCode, SessionOptions rootContext, params VfsNode[] extensions)
		: base(driverCode, rootContext, extensions)
	{
		storage = new Dictionary<string, DisposableNode>();

		InitDrv();
	}

	public MemoryFileSystem(string driverCode)
		: this(driverCode, (SessionOptions)null, EmptyNodes)
	{
	}

	public MemoryFileSystem(string driverCode, SessionOptions rootContext)
		: this(driverCode, rootContext, EmptyNodes)
	{
	}

	#endregion

	#region Provider overrides

	protected override NodeAttributes ReadAttributes(VfsNode node)
	{
		DisposableNode item = FindItem(node, false);
		if (item == null) return null;

		return item.Payload;
	}

	protected override FileTimes ReadInfo(VfsNode node)
	{
		DisposableNode item = FindItem(node, false);
		if (item == null) return null;

		return item.Options;
	}

	protected override VfsNode LinkNode(Attachment parent, Attachment child)
	{
		return CreateItem(child);
	}

	protected override VfsNode InvokeWith(VfsNode node, VfsNode target)
	{
		// nodes of other providers are handled by the base class

		if (!object.ReferenceEquals(node.Provider, this) && !object.ReferenceEquals(node.Provider, Host))
		{
			return base.InvokeWith(node, target);
		}

		DisposableNode current = FindItem(node, false);
		if (current == null)
		{
			throw new MissingNodeException(node.Path.FullPath);
		}

		VfsNode moved = node.Navigate(target as Attachment);

		return RelocateItem(current, moved);
	}

	protected override VfsNode CreateNode(Attachment parent, DirectoryHandle handle)
	{
		return CreateItem(handle);
	}

	protected override VfsNode CreateExtendedNode(Attachment parent, DirectoryNode source)
	{
		VfsNode node = CreateItem(source);
		// The new item's content stream is opened from the path of the source's resolved target.
		FindItem(node, false).Content = PathHelpers.OpenStream(source.ResolvedTarget.Path);
		return node;
	}

	protected override VfsNode CreateNode(string name, Attachment parent)
	{
		DisposableNode folder = FindItem(parent, true);
		// The parent folder is looked up with activeOnly set, so an inactive parent yields no
		// child.
		if (folder == null || !folder.HasChildren) return null;

		// Names match case-insensitively, and inactive children are skipped, so a child that is
		// being relocated is not found by name.
		DisposableNode item = folder.Children.Find(delegate(DisposableNode x)
		{
			return x.IsActive && x.Source.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
		});

		if (item == null) return null;
		return item.Source;
	}

	protected override IEnumerable<VfsNode> EnumerateChildren(Attachment parent, NodeKind kind)
	{
		DisposableNode folder = FindItem(parent, true);
		if (folder == null || !folder.HasChildren)
		{
			return new List<VfsNode>();
		}

		// return active items of the requested kind only

		if (kind != NodeKind.All)
		{
			// The query is deferred, so it reads the Children list when enumerated, not when this
			// method returns.
			return folder.Children
				.Where(delegate(DisposableNode x) { return x.IsActive && (x.Source.Kind & kind) != 0; })
				.Select(delegate(DisposableNode x) { return x.Source; });
		}

		return folder.Children
			.Where(delegate(DisposableNode x) { return x.IsActive; })
			.Select(delegate(DisposableNode x) { return x.Source; });
	}

	protected override VfsNode GetParentNode(VfsNode node)
	{
		// The key is computed before the lookup so that the same key is used to drop the item from
		// storage.
		string key = DisposableNode.GetKeyPath(node.Path);
		DisposableNode item = FindItem(node, false);
		if (item != null)
		{
			storage.Remove(key);
			RemoveItem(item);
			item.Dispose();
		}

		return node;
	}

	protected override bool IsDirectoryNode(VfsNode node)
	{
		DisposableNode item = FindItem(node, false);
		if (item != null) return item.IsActive;

		return false;
	}

	protected override long GetNodeSize2(VfsNode node)
	{
		DisposableNode item = FindItem(node, false);

		Stream stream = (item == null || !item.HasContent) ? null : item.Content;
		// A missing item, an item without content, or a Stream.Null stream all report a size of 0.
		if (stream == null || stream.Equals(Stream.Null)) return 0L;

		return stream.Length;
	}

	protected override FileContent GetAccess(VfsNode node, AccessOptions options)
	{
		// The item's own stream is returned and rewound, so all readers share one stream and one
		// position.
		Stream source = FindItem(node, false).Content;
		source.Position = 0;

		return FileContent.FromStream(source, node, false);
	}

	protected override Attachment GetRootPath()
	{
		return rootFolder;
	}

	protected override VfsNode RenameNode2(VfsNode node, string newName)
	{
		DisposableNode current = FindItem(node, false);
		if (current == null)
		{
			throw new MissingNodeException(node.Path.FullPath);
		}

		// The renamed node keeps the kind and parent of the old one but starts with an empty
		// PropertyStore.
		VfsNode renamed = CreateRenamedNode(node, newName);

		return RelocateItem(current, renamed);
	}

	protected override VfsNode SetAttributes(VfsNode node, NodeAttributes attributes)
	{
		DisposableNode item = FindItem(node, false);
		item.Payload = attributes;
		return item.Source;
	}

	protected override VfsNode SetInfo(VfsNode node, FileTimes times)
	{
		DisposableNode item = FindItem(node, false);
		item.Options = times;
		return item.Source;
	}

	protected override VfsNode SetAccess(VfsNode node, FileContent content)
	{
		DisposableNode item = FindItem(node, false);

		// NeedsCopy is true unless the incoming stream is the item's current stream, so the else
		// branch only rewinds and reassigns that same stream.
		if (NeedsCopy(content, item))
		{
			// copy the content into the item's own stream

			Stream source = content.GetStream();
			source.Position = 0;
			item.CopyContentFrom(source);
		}
		else
		{
			Stream stream = content.GetStream();
			stream.Position = 0;
			item.Content = stream;
		}

		return item.Source;
	}

	protected override object LookupValue(VfsNode node, string key)
	{
		DisposableNode item = FindItem(node, false);
		if (item == null) return null;

		// TryGet yields a found flag and a value; a missing key gives null, just as a missing item
		// does.
		var kv = item.Metadata.TryGet(key);
		if (kv.Item1) return kv.Item2;
		return null;
	}

	protected override object LookupValueOr(VfsNode node, string key, object value)
	{
		// Despite its name this stores the value under the key, replacing any earlier one, and
		// returns it.
		FindItem(node, false).Metadata.Set(key, value);

		return value;
	}

	#endregion

	#region Private service methods

	/// <summary>
	/// Example: moving /a with child /a/b to /c clones /c, RepackItems adds /c/b, so added is [/c,
	/// /c/b] and removed is [/a, /a/b]. The copy replaces the original in the parent lists first.
	/// </summary>
	private VfsNode RelocateItem(DisposableNode current, VfsNode target)
	{
		DisposableNode node = current.CloneNode(target, false);

		var added = new List<DisposableNode>();
		added.Add(node);

		var removed = new List<DisposableNode>() { current };

		RepackItems(current, node, added, removed);

		RemoveItem(current);
		AddItem(node);

		// Old keys are freed before new ones are stored, so a target whose key equals an old key
		// does not collide in Dictionary.Add.
		foreach (DisposableNode item in removed)
		{
			storage.Remove(item.Key);
			item.Dispose();
		}

		foreach (DisposableNode item in added)
		{
			AddChildItem(item);
			// Copies become active only after they are stored, which makes them visible to name
			// lookups and listings.
			item.IsActive = true;
		}

		NotifyNodes(added.Select(delegate(DisposableNode x) { return x.Source; }).ToArray());

		return target;
	}

	private void DisposeItem(VfsNode node)
	{
		DisposableNode item = FindItem(node, false);
		if (item != null) item.Dispose();
	}

	private void AddItem(DisposableNode item)
	{
		// The parent's item must already be in storage, as FindItem's result is used without a
		// null check.
		FindItem(item.Source.Parent, false).Children.Add(item);
	}

	private void RemoveItem(DisposableNode item)
	{
		FindItem(item.Source.Parent, false).Children.Remove(item);
	}

	/// <summary>
	/// Walks the source subtree breadth-first, cloning each child under its copied parent; fileList
	/// collects the copies and folderList the originals, whatever their kind.
	/// </summary>
	private void RepackItems(DisposableNode srcItem, DisposableNode trgItem, List<DisposableNode> fileList, List<DisposableNode> folderList)
	{
		DisposableNode copy = null;
		var queue = new Queue<QueueItem>();
		queue.Enqueue(new QueueItem(srcItem, trgItem));

		while (queue.Count > 0)
		{
			QueueItem pair = queue.Dequeue();
			DisposableNode source = pair.Source;
			DisposableNode target = pair.Target;

			// Non-directory targets have no children to copy, so the walk stops there.
			if (!target.Source.IsDirectory) continue;

			Attachment folder = target.Source as Attachment;

			// copy children to the target folder

			foreach (DisposableNode child in source.Children)
			{
				copy = child.CloneNode(child.Source.Navigate(folder), false);
				target.Children.Add(copy);
				fileList.Add(copy);
				folderList.Add(child);
			}

			// Pairs each original child with the copy at the same index, which lines up only while
			// target.Children held nothing before the copy loop.
			for (int i = 0; i < source.Children.Count; i++)
			{
				queue.Enqueue(new QueueItem(source.Children[i], target.Children[i]));
			}
		}
	}

	private void AddChildItem(DisposableNode item)
	{
		storage.Add(item.Key, item);
	}

	private void InitDrv()
	{
		// create and store the root folder

		var ndrv = new FolderNode(Description, null, this, null, true, null, null);
		AddChildItem(new DisposableNode(ndrv, true));
		rootFolder = ndrv;
	}

	private VfsNode CreateItem(VfsNode node)
	{
		var item = new DisposableNode(node, true);
		AddChildItem(item);
		// Storage is written first, so a duplicate key throws before the parent's list is changed.
		AddItem(item);

		return node;
	}

	/// <summary>
	/// With activeOnly false, inactive items are returned too; callers that modify items use that
	/// default.
	/// </summary>
	private DisposableNode FindItem(VfsNode node, bool activeOnly = false)
	{
		DisposableNode result;
		storage.TryGetValue(DisposableNode.GetKeyPath(node.Path), out result);

		if (!activeOnly || result == null) return result;

		// return null for an inactive item
		if (result.IsActive) return result;

		return null;
	}

	private VfsNode CreateRenamedNode(VfsNode node, string newName)
	{
		return CreateChildNode(node.Kind, newName, node.Parent as Attachment, new PropertyStore());
	}

	private bool NeedsCopy(FileContent content, DisposableNode item)
	{
		// A copy is needed when the item has no content yet or holds a different stream than the
		// one supplied.
		if (item.HasContent) return !object.ReferenceEquals(item.Content, content.GetStream());

		return true;
	}

	#endregion

	#region Special structures

	/// <summary>
	/// Pairs an original item with its copy while RepackItems walks the tree.
	/// </summary>
	private struct QueueItem
	{
		private DisposableNode source;
		private DisposableNode target;

		public QueueItem(DisposableNode src, DisposableNode trg)
		{
			this.source = src;
			this.target = trg;
		}

		public DisposableNode Source
		{
			get { return source; }
		}

		public DisposableNode Target
		{
			get { return target; }
		}
	}

	#endregion

	#region IDisposable

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Each stored item, the root included, is disposed before the dictionary is emptied
			// and the base class cleans up.
			EnumerableExtensions.ForEach(this.storage.Values, delegate(DisposableNode ot) { ot.Dispose(); });
			storage.Clear();
		}

		base.Dispose(disposing);
	}

	#endregion
}
