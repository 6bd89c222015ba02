using System;
using System.Linq;
using System.Collections.Generic;
using Rebex.Utils.Functional;

/// <summary>
/// Read-only virtual file system implementation with caching.
/// </summary>
internal sealed partial class NodeScope : TypedBase, INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, FileSystemRootProvider
{
	/// <summary>
	/// Message of the exception, which is thrown when the root directory is null.
	/// </summary>
	internal const string RootNullMessage = "Root directory is null. Method VirtualReadOnlyRFileSystemImplementor.CreateRootDirectory should return valid root.";

	internal const string ConvertOnceMessage = "One of the methods ConvertToRFileSystem/CreateReadOnlyFileSystem must be called only once for every instance of the implementor.";

	#region Private fields

	private static readonly RootFactoryToken rootFactoryToken = new RootFactoryToken();
	private static readonly ProviderToken providerToken = new ProviderToken();

	private static readonly IVfsFactory nameGenerator = new NodeRegistry();

	private static readonly ReentrancyCounter<PendingCreation2> pendingCreation = new ReentrancyCounter<PendingCreation2>();

	private readonly Guid id;

	private readonly ValueHolder<FileSystemNotifier> notifier;

	private readonly ValueHolder<IFileSystem> rootNode;

	private readonly Lazy<INodeContainer> source;

	#endregion

	#region Construction

	/// <summary>
	/// The chained constructor runs before this null check. Settings are cloned so that later
	/// changes the caller makes to the passed set do not reach this instance.
	/// </summary>
	internal NodeScope(Func<INodeContainer> sourceFileSystemProvider, FileSystemBase2 provider, ProviderOptions settings)
		: this(sourceFileSystemProvider, provider)
	{
		if (settings == null)
			throw new ArgumentNullException("settings");

		Settings = settings.Clone();
	}

	#endregion
	#region Properties

	public string Uri
	{
		get { return ihe.Description; }
	}

	/// <summary>
	/// The provider of the wrapped file system.
	/// </summary>
	/// <remarks>
	/// It is a lazy loading property.
	/// </remarks>
	internal INodeContainer ihe
	{
		get { return source.Value; }
	}

	/// <summary>
	/// The notifier is created on first use. SetIf stores the candidate only while the slot is
	/// still empty, so when threads race, all of them return the one stored notifier and the other
	/// candidates are never kept.
	/// </summary>
	internal FileSystemNotifier RootDirectory
	{
		get
		{
			if (notifier.Value == null)
			{
				FileSystemNotifier created = new FileSystemNotifier(this);
				notifier.SetIf(created, (current, candidate) => current == null);
			}
			return notifier.Value;
		}
	}

	public ProviderOptions Settings { get; private set; }

	/// <summary>
	/// The getter consumes the value: it returns the value stored for the current thread and then
	/// clears it. A second read on the same thread gives null. Storage is per thread, so builds
	/// running on other threads do not see each other's value.
	/// </summary>
	internal static PendingCreation2 Current
	{
		get
		{
			PendingCreation2 value = pendingCreation.Value;
			pendingCreation.Value = null;
			return value;
		}
		set { pendingCreation.Value = value; }
	}

	internal FileSystemBase2 Owner { get; set; }

	/// <summary>
	/// The root node is built lazily the same way as RootDirectory. Only the first value stored is
	/// kept, and every caller gets that value.
	/// </summary>
	IFileSystem FileSystemRootProvider.FileSystem
	{
		get
		{
			if (rootNode.Value == null)
			{
				IFileSystem created = FileSystemExtensions.AsFileSystem(new OriginalFileSystem(ihe));
				rootNode.SetIf(created, (current, candidate) => current == null);
			}
			return rootNode.Value;
		}
	}

	string IVfsProvider.Description
	{
		get { return ihe.Description; }
	}

	INodeInfo IVfsProvider.Children
	{
		get { return ihe.Children; }
	}

	object IVfsProvider.Tag
	{
		get { return ihe.Tag; }
		set { ihe.Tag = value; }
	}

	#endregion
	#region Forwarded members

	T IPropertyStore.ReadExtendedProperty<T>(object target, string name)
	{
		return ((IPropertyStore)ihe).ReadExtendedProperty<T>(target, name);
	}

	void IPropertyStore.WriteExtendedProperty<T>(object target, string name, T value)
	{
		((IPropertyStore)ihe).WriteExtendedProperty<T>(target, name, value);
	}

	DirectoryNode IChangeTracker.CreateDirectoryNode(string name, Attachment parent, PropertyStore attributes)
	{
		return ihe.CreateDirectoryNode(name, parent, attributes);
	}

	DirectoryHandle IChangeTracker.CreateFileNode(string name, Attachment parent, PropertyStore attributes)
	{
		return ihe.CreateFileNode(name, parent, attributes);
	}

	Attachment IChangeTracker.CreateFolderEntry(string name, Attachment parent, PropertyStore attributes)
	{
		return ihe.CreateFolderEntry(name, parent, attributes);
	}

	IEnumerable<VfsNode> INodeQuery.GetChildren(IEnumerable<NodePath> paths)
	{
		return ((INodeQuery)ihe).GetChildren(paths);
	}

	IEnumerable<T> INodeQuery.GetChildren<T>(IEnumerable<NodePath> paths)
	{
		return ((INodeQuery)ihe).GetChildren<T>(paths);
	}

	VfsNode INodeQuery.ExtractNode(NodePath path)
	{
		return ((INodeQuery)ihe).ExtractNode(path);
	}

	T INodeQuery.ExtractNode<T>(NodePath path)
	{
		return ((INodeQuery)ihe).ExtractNode<T>(path);
	}

	bool INodeQuery.CanAdoptPath(NodePath path)
	{
		return ((INodeQuery)ihe).CanAdoptPath(path);
	}

	bool INodeQuery.CanAdoptNode(VfsNode node)
	{
		return ((INodeQuery)ihe).CanAdoptNode(node);
	}

	Attachment INodeQuery.Root()
	{
		return ihe.Root();
	}

	VfsNode IVfsProvider.Create(VfsNode node, VfsNode target)
	{
		return ((IVfsProvider)ihe).Create(node, target);
	}

	VfsNode IVfsProvider.Create(NodePath path, VfsNode target)
	{
		return ((IVfsProvider)ihe).Create(path, target);
	}

	VfsNode IVfsProvider.Child(VfsNode node, string name)
	{
		return ((IVfsProvider)ihe).Child(node, name);
	}

	VfsNode IVfsProvider.Child(NodePath path, string name)
	{
		return ((IVfsProvider)ihe).Child(path, name);
	}

	VfsNode IVfsProvider.Join(VfsNode node, VfsNode target)
	{
		return ((IVfsProvider)ihe).Join(node, target);
	}

	VfsNode IVfsProvider.Join(VfsNode node, NodePath target)
	{
		return ((IVfsProvider)ihe).Join(node, target);
	}

	VfsNode IVfsProvider.Join(NodePath path, VfsNode target)
	{
		return ((IVfsProvider)ihe).Join(path, target);
	}

	VfsNode IVfsProvider.Move(VfsNode node, VfsNode target)
	{
		return ((IVfsProvider)ihe).Move(node, target);
	}

	VfsNode IVfsProvider.Move(NodePath path, NodePath target)
	{
		return ((IVfsProvider)ihe).Move(path, target);
	}

	VfsNode IVfsProvider.Move(NodePath path, VfsNode target)
	{
		return ((IVfsProvider)ihe).Move(path, target);
	}

	VfsNode IVfsProvider.Move(VfsNode node, NodePath target)
	{
		return ((IVfsProvider)ihe).Move(node, target);
	}

	VfsNode IVfsProvider.DetachNode(VfsNode node)
	{
		return ((IVfsProvider)ihe).DetachNode(node);
	}

	VfsNode IVfsProvider.DetachByPath(NodePath path)
	{
		return ((IVfsProvider)ihe).DetachByPath(path);
	}

	FileContent IVfsProvider.Lookup(NodePath path, AccessOptions options)
	{
		return ((IVfsProvider)ihe).Lookup(path, options);
	}

	FileContent IVfsProvider.Lookup(VfsNode node, AccessOptions options)
	{
		return ((IVfsProvider)ihe).Lookup(node, options);
	}

	VfsNode IVfsProvider.SetContent(NodePath path, FileContent info)
	{
		return ((IVfsProvider)ihe).SetContent(path, info);
	}

	VfsNode IVfsProvider.SetContent(VfsNode node, FileContent info)
	{
		return ((IVfsProvider)ihe).SetContent(node, info);
	}

	VfsNode IVfsProvider.Insert(VfsNode node, NodeAttributes attributes)
	{
		return ((IVfsProvider)ihe).Insert(node, attributes);
	}

	VfsNode IVfsProvider.Insert(NodePath path, NodeAttributes attributes)
	{
		return ((IVfsProvider)ihe).Insert(path, attributes);
	}

	long IVfsProvider.GetLength(VfsNode node)
	{
		return ((IVfsProvider)ihe).GetLength(node);
	}

	long IVfsProvider.GetLengthByPath(NodePath path)
	{
		return ((IVfsProvider)ihe).GetLengthByPath(path);
	}

	NodeAttributes IVfsProvider.GetAttributes(VfsNode node)
	{
		return ((IVfsProvider)ihe).GetAttributes(node);
	}

	NodeAttributes IVfsProvider.GetAttributesByPath(NodePath path)
	{
		return ((IVfsProvider)ihe).GetAttributesByPath(path);
	}

	FileTimes IVfsProvider.Resolve(VfsNode node)
	{
		return ((IVfsProvider)ihe).Resolve(node);
	}

	FileTimes IVfsProvider.Resolve(NodePath path)
	{
		return ((IVfsProvider)ihe).Resolve(path);
	}

	VfsNode IVfsProvider.Attach(VfsNode node, FileTimes times)
	{
		return ((IVfsProvider)ihe).Attach(node, times);
	}

	VfsNode IVfsProvider.Attach(NodePath path, FileTimes times)
	{
		return ((IVfsProvider)ihe).Attach(path, times);
	}

	IEnumerable<T> IVfsProvider.GetChildren<T>(VfsNode node, NodeKind scope)
	{
		return ((IVfsProvider)ihe).GetChildren<T>(node, scope);
	}

	IEnumerable<T> IVfsProvider.GetChildrenByPath<T>(NodePath path, NodeKind scope)
	{
		return ((IVfsProvider)ihe).GetChildrenByPath<T>(path, scope);
	}

	NodePath IVfsProvider.ToNode(VfsNode node)
	{
		return ihe.ToNode(node);
	}

	#endregion
	#region Forwarded events

	event EventHandler<ActivatableHolder<object>> INodeContainer.Changed
	{
		add { ihe.Changed += value; }
		remove { ihe.Changed -= value; }
	}

	event EventHandler<ChangeArgs<Attachment>> INodeContainer.Resolving
	{
		add { ihe.Resolving += value; }
		remove { ihe.Resolving -= value; }
	}

	event EventHandler<ChangeArgs<Attachment>> INodeContainer.Resolved
	{
		add { ihe.Resolved += value; }
		remove { ihe.Resolved -= value; }
	}

	event EventHandler<ActivatableHolder<IEnumerable<NodePath>>> INodeContainer.ChildrenListed
	{
		add { ihe.ChildrenListed += value; }
		remove { ihe.ChildrenListed -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> INodeContainer.ChildrenSorted
	{
		add { ihe.ChildrenSorted += value; }
		remove { ihe.ChildrenSorted -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> INodeContainer.BatchChanged
	{
		add { ihe.BatchChanged += value; }
		remove { ihe.BatchChanged -= value; }
	}

	event EventHandler<ActivatableHolder<NodePath>> INodeContainer.KeyAdded
	{
		add { ihe.KeyAdded += value; }
		remove { ihe.KeyAdded -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> INodeContainer.EntryAdded
	{
		add { ihe.EntryAdded += value; }
		remove { ihe.EntryAdded -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> INodeContainer.EntryRemoved
	{
		add { ihe.EntryRemoved += value; }
		remove { ihe.EntryRemoved -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.ValueAdded
	{
		add { ihe.ValueAdded += value; }
		remove { ihe.ValueAdded -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> INodeContainer.ValueChanging
	{
		add { ihe.ValueChanging += value; }
		remove { ihe.ValueChanging -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> INodeContainer.ValueChanged
	{
		add { ihe.ValueChanged += value; }
		remove { ihe.ValueChanged -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.ValueRemoved
	{
		add { ihe.ValueRemoved += value; }
		remove { ihe.ValueRemoved -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.ValuesReset
	{
		add { ihe.ValuesReset += value; }
		remove { ihe.ValuesReset -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.ItemAdded
	{
		add { ihe.ItemAdded += value; }
		remove { ihe.ItemAdded -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> INodeContainer.EntryChanged
	{
		add { ihe.EntryChanged += value; }
		remove { ihe.EntryChanged -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<string, VfsNode>>> INodeContainer.EntryRenamed
	{
		add { ihe.EntryRenamed += value; }
		remove { ihe.EntryRenamed -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> INodeContainer.PairAdded
	{
		add { ihe.PairAdded += value; }
		remove { ihe.PairAdded -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.ItemRemoved
	{
		add { ihe.ItemRemoved += value; }
		remove { ihe.ItemRemoved -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> INodeContainer.RecordUpdated
	{
		add { ihe.RecordUpdated += value; }
		remove { ihe.RecordUpdated -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> INodeContainer.RecordDeleted
	{
		add { ihe.RecordDeleted += value; }
		remove { ihe.RecordDeleted -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> INodeContainer.PairChanged
	{
		add { ihe.PairChanged += value; }
		remove { ihe.PairChanged -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> INodeContainer.TripleChanged
	{
		add { ihe.TripleChanged += value; }
		remove { ihe.TripleChanged -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> INodeContainer.PairAdded2
	{
		add { ihe.PairAdded2 += value; }
		remove { ihe.PairAdded2 -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> INodeContainer.PairRemoved
	{
		add { ihe.PairRemoved += value; }
		remove { ihe.PairRemoved -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> INodeContainer.PairReplaced
	{
		add { ihe.PairReplaced += value; }
		remove { ihe.PairReplaced -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> INodeContainer.PairCleared
	{
		add { ihe.PairCleared += value; }
		remove { ihe.PairCleared -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.ItemAdded2
	{
		add { ihe.ItemAdded2 += value; }
		remove { ihe.ItemAdded2 -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.ItemRemoved2
	{
		add { ihe.ItemRemoved2 += value; }
		remove { ihe.ItemRemoved2 -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.ItemChanged
	{
		add { ihe.ItemChanged += value; }
		remove { ihe.ItemChanged -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> INodeContainer.EntryAdded2
	{
		add { ihe.EntryAdded2 += value; }
		remove { ihe.EntryAdded2 -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> INodeContainer.EntryRemoved2
	{
		add { ihe.EntryRemoved2 += value; }
		remove { ihe.EntryRemoved2 -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.StateChanged
	{
		add { ihe.StateChanged += value; }
		remove { ihe.StateChanged -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>> INodeContainer.Completed
	{
		add { ihe.Completed += value; }
		remove { ihe.Completed -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> INodeContainer.Progressed
	{
		add { ihe.Progressed += value; }
		remove { ihe.Progressed -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.Started
	{
		add { ihe.Started += value; }
		remove { ihe.Started -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, string>>> INodeContainer.Failed
	{
		add { ihe.Failed += value; }
		remove { ihe.Failed -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> INodeContainer.ValueSet
	{
		add { ihe.ValueSet += value; }
		remove { ihe.ValueSet -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> INodeContainer.ValueUpdated
	{
		add { ihe.ValueUpdated += value; }
		remove { ihe.ValueUpdated -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>> INodeContainer.Rejected
	{
		add { ihe.Rejected += value; }
		remove { ihe.Rejected -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> INodeContainer.Cancelled
	{
		add { ihe.Cancelled += value; }
		remove { ihe.Cancelled -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, string>>> INodeContainer.MessageReceived
	{
		add { ihe.MessageReceived += value; }
		remove { ihe.MessageReceived -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, FileTimes>>> INodeContainer.ItemAdded3
	{
		add { ihe.ItemAdded3 += value; }
		remove { ihe.ItemAdded3 -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> INodeContainer.ItemUpdated
	{
		add { ihe.ItemUpdated += value; }
		remove { ihe.ItemUpdated -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.ItemRemoved3
	{
		add { ihe.ItemRemoved3 += value; }
		remove { ihe.ItemRemoved3 -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.BatchCompleted
	{
		add { ihe.BatchCompleted += value; }
		remove { ihe.BatchCompleted -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> INodeContainer.ProgressChanged
	{
		add { ihe.ProgressChanged += value; }
		remove { ihe.ProgressChanged -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> INodeContainer.CountChanged
	{
		add { ihe.CountChanged += value; }
		remove { ihe.CountChanged -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.Faulted
	{
		add { ihe.Faulted += value; }
		remove { ihe.Faulted -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> INodeContainer.StateChanged2
	{
		add { ihe.StateChanged2 += value; }
		remove { ihe.StateChanged2 -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> INodeContainer.Opened
	{
		add { ihe.Opened += value; }
		remove { ihe.Opened -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.Closed
	{
		add { ihe.Closed += value; }
		remove { ihe.Closed -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> INodeContainer.Renamed
	{
		add { ihe.Renamed += value; }
		remove { ihe.Renamed -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> INodeContainer.Moved
	{
		add { ihe.Moved += value; }
		remove { ihe.Moved -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.Deleted
	{
		add { ihe.Deleted += value; }
		remove { ihe.Deleted -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> INodeContainer.Copied
	{
		add { ihe.Copied += value; }
		remove { ihe.Copied -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> INodeContainer.Shared
	{
		add { ihe.Shared += value; }
		remove { ihe.Shared -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, AccessOptions>>> INodeContainer.Flagged
	{
		add { ihe.Flagged += value; }
		remove { ihe.Flagged -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> INodeContainer.NodeAdded
	{
		add { ihe.NodeAdded += value; }
		remove { ihe.NodeAdded -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> INodeContainer.NodeRemoved
	{
		add { ihe.NodeRemoved += value; }
		remove { ihe.NodeRemoved -= value; }
	}

	#endregion
	#region Operation methods

	/// <summary>
	/// The guard is keyed on this instance's id, so a Dispose reached again from inside DisposeCore
	/// returns instead of recursing.
	/// </summary>
	public void Dispose()
	{
		RecursionBreakerExtensions.WithBreakerKey<Unit>(FuncUtils.ToFunc(new Action(DisposeCore)), (object)id).Invoke();
	}

	/// <summary>
	/// A null or root path is rejected, and so is a path whose entry is not a FileNode.
	/// </summary>
	public NodeScope OpenDirectory(VirtualPath directory)
	{
		if (VirtualPath.IsNullOrRoot(directory))
			throw new ArgumentException("directory");

		FileNode usedDirectory = sxi(directory) as FileNode;

		if (usedDirectory == null)
			throw new Rebex.IO.FileSystem.MissingNodeException(directory.FullPath);

		return ((IInstanceFactory)usedDirectory.CreateLazyView()).Create<NodeScope>();
	}

	/// <summary>
	/// The paths are copied to an array once, because the lambda pairs each result with its path by
	/// index. This assumes SelectNodes returns one node per path, in the same order.
	/// </summary>
	public IEnumerable<VfsNode2> GetEntries(IEnumerable<NodePath> paths)
	{
		if (paths == null)
			throw new ArgumentNullException("paths");

		var usedPaths = paths.ToArray();
		// An empty input returns at once, without reaching the wrapped system.
		if (!usedPaths.Any())
			return Enumerable.Empty<VfsNode2>();

		// The final ToArray resolves every entry now, so cache updates in ResolveEntry happen
		// during this call and not when the caller enumerates.
		return ((INodeQuery)ihe).GetChildren(usedPaths)
			.Select((node, index) => ResolveEntry(usedPaths[index], node))
			.ToArray();
	}

	/// <summary>
	/// Each string is combined with the wrapped system's root path before lookup, so relative names
	/// resolve under that root.
	/// </summary>
	public IEnumerable<VfsNode2> GetEntriesByPath(IEnumerable<string> paths)
	{
		if (paths == null)
			throw new ArgumentNullException("paths");

		return GetEntries(paths.Select(CombineWithRootPath));
	}

	/// <summary>
	/// The path is first rebased onto this system's Uri, so the lookup goes through the wrapped
	/// system with an internal path.
	/// </summary>
	public VfsNode2 sxi(VirtualPath path)
	{
		var usedPath = ToInternalPath(path);
		VfsNode node = ((INodeQuery)ihe).ExtractNode(usedPath);
		return ResolveEntry(usedPath, node);
	}

	/// <summary>
	/// Existence is checked by path alone, without building or caching an entry.
	/// </summary>
	public bool sxj(VirtualPath path)
	{
		var usedPath = ToInternalPath(path);
		return ((INodeQuery)ihe).CanAdoptPath(usedPath);
	}

	public bool ContainsEntry(VfsNode2 node)
	{
		return ((INodeQuery)ihe).CanAdoptNode(node.GetVfsNode());
	}

	public FileNode sxl()
	{
		return VfsNodeExtensions.GetCachedFor<FileNode>(ihe.Root());
	}

	/// <summary>
	/// This returns the provider's lazily created context, so repeated calls for one provider give
	/// the same instance.
	/// </summary>
	public static NodeScope FromProvider(VfsProviderBase provider)
	{
		return provider.ContextLazy.Value;
	}

	public static NodeScope FromRawProvider(FileOperationProvider provider)
	{
		return provider.ContextLazy.Value;
	}

	public static NodeScope Create(INodeContainer fileSystem)
	{
		return new NodeScope(() => fileSystem, (FileSystemBase2)null);
	}

	/// <summary>
	/// Default names come from the shared generator and are keyed on a private token type.
	/// sxp and CreateTemporary use different tokens, and the two token types are never
	/// instantiated anywhere else.
	/// </summary>
	public static NodeScope sxp()
	{
		return CreateFromRootPath(nameGenerator.GetUniqueName<ProviderToken>(providerToken));
	}

	public static NodeScope CreateFromRoot(string absolutePath)
	{
		return CreateFromRootPath(absolutePath);
	}

	public static NodeScope sxr()
	{
		return CreateFromSettings(nameGenerator.GetUniqueName<RootFactoryToken>(rootFactoryToken));
	}

	public static NodeScope CreateFromSettings(string fileSystemRoot)
	{
		return CreateNodeFileSystem(fileSystemRoot, false);
	}

	public static NodeScope CreateTemporary()
	{
		return CreateNodeFileSystem(nameGenerator.GetUniqueName<RootFactoryToken>(rootFactoryToken), true);
	}

	/// <summary>
	/// Settings are cloned from the defaults once, outside the lambda. The same set is used to
	/// resolve the root and is handed to the constructor, which clones it again. The enabled flag
	/// decides the FlagHolder state of the created node.
	/// </summary>
	private static NodeScope CreateNodeFileSystem(string fileSystemRoot, bool enabled = false)
	{
		ProviderOptions settings = ProviderOptions.Default.Clone();

		return new NodeScope(() =>
		{
			FlagHolder flag = new FlagHolder { Enabled = enabled };
			// The resolver starts with an empty provider list.
			INodeContainer fileSystem = new ShellNamespace(fileSystemRoot, (IFilterStage)new DefaultResolver(Enumerable.Empty<IVfsProvider>()), flag);
			fileSystem = VfsProviderExtensions2.WrapVfsProvider(settings, fileSystem);
			return fileSystem;
		}, (FileSystemBase2)null, settings);
	}

	/// <summary>
	/// A request for FileSystemNotifier returns the single shared RootDirectory instance instead of
	/// a new object. Every other type goes to the base class.
	/// </summary>
	public override T Create<T>()
	{
		if (typeof(T) == typeof(FileSystemNotifier))
			return (T)(object)RootDirectory;

		return base.Create<T>();
	}

	#endregion

	#region Internal constructors

	/// <summary>
	/// This variant wraps the provider's source with caching. Create builds the same way
	/// without the caching wrapper.
	/// </summary>
	internal static NodeScope Create(VfsProviderBase source, ProviderOptions settings)
	{
		return CreateFromProvider(source, true, settings);
	}

	internal static NodeScope Create(FileOperationProvider source, ProviderOptions settings)
	{
		return CreateFromProvider(source, false, settings);
	}

	#endregion

	/// <summary>
	/// The node's path string becomes the single segment under this system's Uri.
	/// </summary>
	private NodePath ToInternalPath(VirtualPath path)
	{
		return NodePath.Create(Uri, new string[] { path.FullPath });
	}

	/// <summary>
	/// Reading ihe here forces the lazy source to be created if it never was, and then disposes
	/// it. The notifier is disposed only if it was ever created.
	/// </summary>
	private void DisposeCore()
	{
		ihe.Dispose();

		if (notifier.Value != null)
			notifier.Value.Dispose();
	}

	private NodePath GetRootPath()
	{
		return ihe.Root().FullPath;
	}

	private VfsNode2 ResolveEntry(NodePath path, VfsNode node)
	{
		// A mount point is first followed along its mount chain, so the entry returned belongs to
		// the node the path finally reaches and not to the mount point.
		if (node.IsLink)
			node = VfsNodeExtensions.ResolveMountChain(node, path, this);

		// This is read before GetOrCreateCached runs, because that call fills the cache. Reading it
		// afterwards would make every entry look cached, and a fresh entry would be compared
		// against its own path.
		bool hasCache = node.UserData != null;
		VfsNode2 entry = VfsNodeExtensions.GetOrCreateCached<VfsNode2>(node, this);
		VirtualPath cachedPath = entry.Path;
		VirtualPath actualPath = path.GetInfo();

		// A cached entry is rebuilt only when its path no longer matches and the directory part is
		// still the same. For example, if /a/x.txt is cached and /a/y.txt is requested, the cache
		// is cleared and a new entry is made. If /b/x.txt is requested instead, the cached entry
		// is returned as it is.
		if (IsPathChanged(hasCache, cachedPath, actualPath) && !IsDirectoryDifferent(cachedPath, actualPath))
		{
			node = VfsNodeExtensions.ResolveMountChain(node, path, this);
			// The cache must be cleared before the next call, or GetOrCreateCached would hand back
			// the same stale entry.
			node.UserData = null;
			entry = VfsNodeExtensions.GetOrCreateCached<VfsNode2>(node, this);
		}

		return entry;
	}

	/// <summary>
	/// A node with no cache before this lookup never counts as changed, because its new entry
	/// already carries the requested path.
	/// </summary>
	private static bool IsPathChanged(bool hasCache, VirtualPath cachedPath, VirtualPath actualPath)
	{
		if (hasCache)
			return !cachedPath.Equals(actualPath);

		return false;
	}

	/// <summary>
	/// Directories are compared ordinal and case-insensitive, so /A/x and /a/x count as the same
	/// directory.
	/// </summary>
	private static bool IsDirectoryDifferent(VirtualPath cachedPath, VirtualPath actualPath)
	{
		return !cachedPath.Parent.FullPath.Equals(actualPath.Parent.FullPath, StringComparison.OrdinalIgnoreCase);
	}

	private static SessionOptions CreateOptions(ProviderOptions settings)
	{
		return new SessionOptions { Mode = MountMode.Default, Recursive = settings.Recursive };
	}

	/// <summary>
	/// The RAM file system is refreshed before the root is resolved, so resolution sees its loaded
	/// content.
	/// </summary>
	private static NodeScope CreateFromRootPath(string fileSystemRoot)
	{
		ProviderOptions settings = ProviderOptions.Default.Clone();
		SessionOptions options = CreateOptions(settings);

		INodeContainer readOnlyFileSystem = new MemoryFileSystem(fileSystemRoot, options);

		((IIdentified)readOnlyFileSystem).MarkDisposed();

		readOnlyFileSystem = VfsProviderExtensions2.WrapVfsProvider(settings, readOnlyFileSystem);

		return WrapReadOnly(readOnlyFileSystem);
	}

	/// <summary>
	/// The wrapping happens eagerly, so every access to ihe returns this same wrapped instance.
	/// </summary>
	private static NodeScope WrapReadOnly(INodeContainer fileSystem)
	{
		INodeContainer wrapped = VfsProviderExtensions.WrapProviderLayer2(fileSystem);
		return new NodeScope(() => wrapped, (FileSystemBase2)null);
	}

	private static NodeScope CreateFromProvider(VfsProviderBase provider, bool caching, ProviderOptions settings)
	{
		// This factory runs only on the first access to ihe, so the provider's filters are
		// applied lazily and at most once per instance.
		Func<INodeContainer> sourceFactory = () =>
		{
			Func<INodeContainer, INodeContainer> filter;
			// When caching is on, a caching wrapper is inserted as the only filter. Otherwise the
			// identity filter passes the file system through unchanged.
			if (caching)
				filter = fileSystem => VfsProviderExtensions.WrapProvider(fileSystem);
			else
				filter = fileSystem => fileSystem;

			return provider.ApplyFilters(new Func<INodeContainer, INodeContainer>[] { filter });
		};

		NodeScope result = new NodeScope(sourceFactory, (FileSystemBase2)provider, settings.Clone());

		// The new instance is published for this thread only while the provider's root factory
		// runs, so code it calls can pick up the system being built.
		Current = new PendingCreation2 { Scope = result, Commit = provider.RootSetter };

		// The finally block clears the per-thread value even when the root factory throws, so a
		// failed build cannot leak the instance into a later build on the same thread.
		try
		{
			FileNode root = CreateRootDirectory(provider);
			// A root that has no file system yet is tied to the instance published above. A root
			// the factory already tied elsewhere is left unchanged.
			if (root.FileSystem == null)
				root.FileSystem = Current.Scope;
		}
		finally
		{
			Current = null;
		}

		return result;
	}

	/// <summary>
	/// A root factory that returns null fails with RootNullMessage, not with a later null
	/// dereference.
	/// </summary>
	private static FileNode CreateRootDirectory(VfsProviderBase provider)
	{
		if (provider == null)
			throw new ArgumentNullException("readOnlyFileSystemProvider");

		FileNode root = provider.RootFactory.Invoke();

		if (root == null)
			throw new Rebex.IO.FileSystem.FileSystemException(RootNullMessage);

		return root;
	}

	private NodePath CombineWithRootPath(string path)
	{
		return PathHelpers.ResolveAgainst(path, GetRootPath());
	}

	private class RootFactoryToken
	{
	}

	private class ProviderToken
	{
	}

	internal class PendingCreation2
	{
		public NodeScope Scope { get; set; }

		public Action<VfsNode> Commit { get; set; }
	}
}
