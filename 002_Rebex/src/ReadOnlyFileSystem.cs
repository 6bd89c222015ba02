/*
 * Exposes a virtual file system through a lazily built inner node container, and forwards nearly
 * every interface member and event straight to that container. The source is built only when first
 * touched, by a factory the constructor receives; the static factory methods decide what that
 * factory builds (an in-memory system, a shell namespace, or a provider's filtered container).
 * Path lookups go through ToInternalPath or CombineWithRootPath, and then through ResolveEntry,
 * which reuses cached entries and rebuilds them when a node's path changes within its directory.
 * During provider-based creation a read-once static slot (Current) holds the new scope while the
 * provider's root factory runs, and it is cleared afterwards even if the factory throws.
 */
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

	/// <summary>
	/// Private marker instances that key the shared name generator, so each token type gets its own
	/// run of generated names.
	/// </summary>
	private static readonly RootFactoryToken rootFactoryToken = new RootFactoryToken();
	private static readonly ProviderToken providerToken = new ProviderToken();

	/// <summary>
	/// One generator is shared by every scope in the process, so names it hands out do not repeat
	/// across scopes for the same token type.
	/// </summary>
	private static readonly IVfsFactory nameGenerator = new NodeRegistry();

	/// <summary>
	/// Holds the scope being built while a provider's root factory runs; it is read and written
	/// only through Current.
	/// </summary>
	private static readonly ReentrancyCounter<PendingCreation2> pendingCreation = new ReentrancyCounter<PendingCreation2>();

	/// <summary>
	/// Key for the recursion breaker in Dispose, so each scope is tracked apart from the others.
	/// </summary>
	private readonly Guid id;

	/// <summary>
	/// Filled lazily by RootDirectory and disposed in DisposeCore only if it was ever created.
	/// </summary>
	private readonly ValueHolder<FileSystemNotifier> notifier;

	/// <summary>
	/// Filled lazily by the FileSystemRootProvider.FileSystem getter.
	/// </summary>
	private readonly ValueHolder<IFileSystem> rootNode;

	/// <summary>
	/// The factory passed to the constructor runs on the first read of Source; every forwarded
	/// member and event reads Source, so any of them can trigger it.
	/// </summary>
	private readonly Lazy<INodeContainer> source;

	#endregion

	#region Construction

	/// <summary>
	/// The two-argument constructor runs before the null check, so a null settings object fails
	/// only after base setup. The stored settings are a clone, so later changes to the caller's
	/// object do not reach this scope.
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

	/// <summary>
	/// Reading this builds the source if it does not exist yet. ToInternalPath uses it as the first
	/// part of every internal path.
	/// </summary>
	public string Uri
	{
		get { return Source.Description; }
	}

	/// <summary>
	/// The provider of the wrapped file system.
	/// </summary>
	/// <remarks>
	/// It is a lazy loading property.
	/// </remarks>
	internal INodeContainer Source
	{
		get { return source.Value; }
	}

	/// <summary>
	/// Two callers can each build a notifier at the same time; SetIf stores a value only while the
	/// slot is still null, and both callers return the stored value, so only one notifier is ever
	/// handed out.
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
	/// Reading the value empties the slot, so a second read returns null until the slot is set
	/// again.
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
	/// Works like RootDirectory: a candidate wrapping the original source is built and stored only
	/// if the slot is still empty, and the stored one is returned.
	/// </summary>
	IFileSystem FileSystemRootProvider.FileSystem
	{
		get
		{
			if (rootNode.Value == null)
			{
				IFileSystem created = FileSystemExtensions.AsFileSystem(new OriginalFileSystem(Source));
				rootNode.SetIf(created, (current, candidate) => current == null);
			}
			return rootNode.Value;
		}
	}

	string IVfsProvider.Description
	{
		get { return Source.Description; }
	}

	INodeInfo IVfsProvider.Children
	{
		get { return Source.Children; }
	}

	/// <summary>
	/// Setting the tag writes it onto the source itself; this scope keeps no copy of its own.
	/// </summary>
	object IVfsProvider.Tag
	{
		get { return Source.Tag; }
		set { Source.Tag = value; }
	}

	#endregion
	#region Forwarded members

	/// <summary>
	/// Each member in this region passes its arguments to Source unchanged, casting it to the
	/// matching interface where needed, and returns the source's result as is.
	/// </summary>
	T IPropertyStore.ReadExtendedProperty<T>(object target, string name)
	{
		return ((IPropertyStore)Source).ReadExtendedProperty<T>(target, name);
	}

	void IPropertyStore.WriteExtendedProperty<T>(object target, string name, T value)
	{
		((IPropertyStore)Source).WriteExtendedProperty<T>(target, name, value);
	}

	DirectoryNode IChangeTracker.CreateDirectoryNode(string name, Attachment parent, PropertyStore attributes)
	{
		return Source.CreateDirectoryNode(name, parent, attributes);
	}

	DirectoryHandle IChangeTracker.CreateFileNode(string name, Attachment parent, PropertyStore attributes)
	{
		return Source.CreateFileNode(name, parent, attributes);
	}

	Attachment IChangeTracker.CreateFolderEntry(string name, Attachment parent, PropertyStore attributes)
	{
		return Source.CreateFolderEntry(name, parent, attributes);
	}

	IEnumerable<VfsNode> INodeQuery.GetChildren(IEnumerable<NodePath> paths)
	{
		return ((INodeQuery)Source).GetChildren(paths);
	}

	IEnumerable<T> INodeQuery.GetChildren<T>(IEnumerable<NodePath> paths)
	{
		return ((INodeQuery)Source).GetChildren<T>(paths);
	}

	VfsNode INodeQuery.ExtractNode(NodePath path)
	{
		return ((INodeQuery)Source).ExtractNode(path);
	}

	T INodeQuery.ExtractNode<T>(NodePath path)
	{
		return ((INodeQuery)Source).ExtractNode<T>(path);
	}

	bool INodeQuery.CanAdoptPath(NodePath path)
	{
		return ((INodeQuery)Source).CanAdoptPath(path);
	}

	bool INodeQuery.CanAdoptNode(VfsNode node)
	{
		return ((INodeQuery)Source).CanAdoptNode(node);
	}

	Attachment INodeQuery.Root()
	{
		return Source.Root();
	}

	VfsNode IVfsProvider.Create(VfsNode node, VfsNode target)
	{
		return ((IVfsProvider)Source).Create(node, target);
	}

	VfsNode IVfsProvider.Create(NodePath path, VfsNode target)
	{
		return ((IVfsProvider)Source).Create(path, target);
	}

	VfsNode IVfsProvider.Child(VfsNode node, string name)
	{
		return ((IVfsProvider)Source).Child(node, name);
	}

	VfsNode IVfsProvider.Child(NodePath path, string name)
	{
		return ((IVfsProvider)Source).Child(path, name);
	}

	VfsNode IVfsProvider.Join(VfsNode node, VfsNode target)
	{
		return ((IVfsProvider)Source).Join(node, target);
	}

	VfsNode IVfsProvider.Join(VfsNode node, NodePath target)
	{
		return ((IVfsProvider)Source).Join(node, target);
	}

	VfsNode IVfsProvider.Join(NodePath path, VfsNode target)
	{
		return ((IVfsProvider)Source).Join(path, target);
	}

	VfsNode IVfsProvider.Move(VfsNode node, VfsNode target)
	{
		return ((IVfsProvider)Source).Move(node, target);
	}

	VfsNode IVfsProvider.Move(NodePath path, NodePath target)
	{
		return ((IVfsProvider)Source).Move(path, target);
	}

	VfsNode IVfsProvider.Move(NodePath path, VfsNode target)
	{
		return ((IVfsProvider)Source).Move(path, target);
	}

	VfsNode IVfsProvider.Move(VfsNode node, NodePath target)
	{
		return ((IVfsProvider)Source).Move(node, target);
	}

	VfsNode IVfsProvider.DetachNode(VfsNode node)
	{
		return ((IVfsProvider)Source).DetachNode(node);
	}

	VfsNode IVfsProvider.DetachByPath(NodePath path)
	{
		return ((IVfsProvider)Source).DetachByPath(path);
	}

	FileContent IVfsProvider.Lookup(NodePath path, AccessOptions options)
	{
		return ((IVfsProvider)Source).Lookup(path, options);
	}

	FileContent IVfsProvider.Lookup(VfsNode node, AccessOptions options)
	{
		return ((IVfsProvider)Source).Lookup(node, options);
	}

	VfsNode IVfsProvider.SetContent(NodePath path, FileContent info)
	{
		return ((IVfsProvider)Source).SetContent(path, info);
	}

	VfsNode IVfsProvider.SetContent(VfsNode node, FileContent info)
	{
		return ((IVfsProvider)Source).SetContent(node, info);
	}

	VfsNode IVfsProvider.Insert(VfsNode node, NodeAttributes attributes)
	{
		return ((IVfsProvider)Source).Insert(node, attributes);
	}

	VfsNode IVfsProvider.Insert(NodePath path, NodeAttributes attributes)
	{
		return ((IVfsProvider)Source).Insert(path, attributes);
	}

	long IVfsProvider.GetLength(VfsNode node)
	{
		return ((IVfsProvider)Source).GetLength(node);
	}

	long IVfsProvider.GetLengthByPath(NodePath path)
	{
		return ((IVfsProvider)Source).GetLengthByPath(path);
	}

	NodeAttributes IVfsProvider.GetAttributes(VfsNode node)
	{
		return ((IVfsProvider)Source).GetAttributes(node);
	}

	NodeAttributes IVfsProvider.GetAttributesByPath(NodePath path)
	{
		return ((IVfsProvider)Source).GetAttributesByPath(path);
	}

	FileTimes IVfsProvider.Resolve(VfsNode node)
	{
		return ((IVfsProvider)Source).Resolve(node);
	}

	FileTimes IVfsProvider.Resolve(NodePath path)
	{
		return ((IVfsProvider)Source).Resolve(path);
	}

	VfsNode IVfsProvider.Attach(VfsNode node, FileTimes times)
	{
		return ((IVfsProvider)Source).Attach(node, times);
	}

	VfsNode IVfsProvider.Attach(NodePath path, FileTimes times)
	{
		return ((IVfsProvider)Source).Attach(path, times);
	}

	IEnumerable<T> IVfsProvider.GetChildren<T>(VfsNode node, NodeKind scope)
	{
		return ((IVfsProvider)Source).GetChildren<T>(node, scope);
	}

	IEnumerable<T> IVfsProvider.GetChildrenByPath<T>(NodePath path, NodeKind scope)
	{
		return ((IVfsProvider)Source).GetChildrenByPath<T>(path, scope);
	}

	NodePath IVfsProvider.ToNode(VfsNode node)
	{
		return Source.ToNode(node);
	}

	#endregion
	#region Forwarded events

	/// <summary>
	/// Each event in this region attaches handlers to the source's own event, so a handler added
	/// through the scope can be removed through the scope or through the source.
	/// </summary>
	event EventHandler<ActivatableHolder<object>> INodeContainer.Changed
	{
		add { Source.Changed += value; }
		remove { Source.Changed -= value; }
	}

	event EventHandler<ChangeArgs<Attachment>> INodeContainer.Resolving
	{
		add { Source.Resolving += value; }
		remove { Source.Resolving -= value; }
	}

	event EventHandler<ChangeArgs<Attachment>> INodeContainer.Resolved
	{
		add { Source.Resolved += value; }
		remove { Source.Resolved -= value; }
	}

	event EventHandler<ActivatableHolder<IEnumerable<NodePath>>> INodeContainer.ChildrenListed
	{
		add { Source.ChildrenListed += value; }
		remove { Source.ChildrenListed -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> INodeContainer.ChildrenSorted
	{
		add { Source.ChildrenSorted += value; }
		remove { Source.ChildrenSorted -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> INodeContainer.BatchChanged
	{
		add { Source.BatchChanged += value; }
		remove { Source.BatchChanged -= value; }
	}

	event EventHandler<ActivatableHolder<NodePath>> INodeContainer.KeyAdded
	{
		add { Source.KeyAdded += value; }
		remove { Source.KeyAdded -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> INodeContainer.EntryAdded
	{
		add { Source.EntryAdded += value; }
		remove { Source.EntryAdded -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> INodeContainer.EntryRemoved
	{
		add { Source.EntryRemoved += value; }
		remove { Source.EntryRemoved -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.ValueAdded
	{
		add { Source.ValueAdded += value; }
		remove { Source.ValueAdded -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> INodeContainer.ValueChanging
	{
		add { Source.ValueChanging += value; }
		remove { Source.ValueChanging -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> INodeContainer.ValueChanged
	{
		add { Source.ValueChanged += value; }
		remove { Source.ValueChanged -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.ValueRemoved
	{
		add { Source.ValueRemoved += value; }
		remove { Source.ValueRemoved -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.ValuesReset
	{
		add { Source.ValuesReset += value; }
		remove { Source.ValuesReset -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.ItemAdded
	{
		add { Source.ItemAdded += value; }
		remove { Source.ItemAdded -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> INodeContainer.EntryChanged
	{
		add { Source.EntryChanged += value; }
		remove { Source.EntryChanged -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<string, VfsNode>>> INodeContainer.EntryRenamed
	{
		add { Source.EntryRenamed += value; }
		remove { Source.EntryRenamed -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> INodeContainer.PairAdded
	{
		add { Source.PairAdded += value; }
		remove { Source.PairAdded -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.ItemRemoved
	{
		add { Source.ItemRemoved += value; }
		remove { Source.ItemRemoved -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> INodeContainer.RecordUpdated
	{
		add { Source.RecordUpdated += value; }
		remove { Source.RecordUpdated -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> INodeContainer.RecordDeleted
	{
		add { Source.RecordDeleted += value; }
		remove { Source.RecordDeleted -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> INodeContainer.PairChanged
	{
		add { Source.PairChanged += value; }
		remove { Source.PairChanged -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> INodeContainer.TripleChanged
	{
		add { Source.TripleChanged += value; }
		remove { Source.TripleChanged -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> INodeContainer.PairAdded2
	{
		add { Source.PairAdded2 += value; }
		remove { Source.PairAdded2 -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> INodeContainer.PairRemoved
	{
		add { Source.PairRemoved += value; }
		remove { Source.PairRemoved -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> INodeContainer.PairReplaced
	{
		add { Source.PairReplaced += value; }
		remove { Source.PairReplaced -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> INodeContainer.PairCleared
	{
		add { Source.PairCleared += value; }
		remove { Source.PairCleared -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.ItemAdded2
	{
		add { Source.ItemAdded2 += value; }
		remove { Source.ItemAdded2 -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.ItemRemoved2
	{
		add { Source.ItemRemoved2 += value; }
		remove { Source.ItemRemoved2 -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.ItemChanged
	{
		add { Source.ItemChanged += value; }
		remove { Source.ItemChanged -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> INodeContainer.EntryAdded2
	{
		add { Source.EntryAdded2 += value; }
		remove { Source.EntryAdded2 -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> INodeContainer.EntryRemoved2
	{
		add { Source.EntryRemoved2 += value; }
		remove { Source.EntryRemoved2 -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.StateChanged
	{
		add { Source.StateChanged += value; }
		remove { Source.StateChanged -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>> INodeContainer.Completed
	{
		add { Source.Completed += value; }
		remove { Source.Completed -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> INodeContainer.Progressed
	{
		add { Source.Progressed += value; }
		remove { Source.Progressed -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.Started
	{
		add { Source.Started += value; }
		remove { Source.Started -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, string>>> INodeContainer.Failed
	{
		add { Source.Failed += value; }
		remove { Source.Failed -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> INodeContainer.ValueSet
	{
		add { Source.ValueSet += value; }
		remove { Source.ValueSet -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> INodeContainer.ValueUpdated
	{
		add { Source.ValueUpdated += value; }
		remove { Source.ValueUpdated -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>> INodeContainer.Rejected
	{
		add { Source.Rejected += value; }
		remove { Source.Rejected -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> INodeContainer.Cancelled
	{
		add { Source.Cancelled += value; }
		remove { Source.Cancelled -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, string>>> INodeContainer.MessageReceived
	{
		add { Source.MessageReceived += value; }
		remove { Source.MessageReceived -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, FileTimes>>> INodeContainer.ItemAdded3
	{
		add { Source.ItemAdded3 += value; }
		remove { Source.ItemAdded3 -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> INodeContainer.ItemUpdated
	{
		add { Source.ItemUpdated += value; }
		remove { Source.ItemUpdated -= value; }
	}

	event EventHandler<ChangeArgs<VfsNode>> INodeContainer.ItemRemoved3
	{
		add { Source.ItemRemoved3 += value; }
		remove { Source.ItemRemoved3 -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.BatchCompleted
	{
		add { Source.BatchCompleted += value; }
		remove { Source.BatchCompleted -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> INodeContainer.ProgressChanged
	{
		add { Source.ProgressChanged += value; }
		remove { Source.ProgressChanged -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> INodeContainer.CountChanged
	{
		add { Source.CountChanged += value; }
		remove { Source.CountChanged -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.Faulted
	{
		add { Source.Faulted += value; }
		remove { Source.Faulted -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> INodeContainer.StateChanged2
	{
		add { Source.StateChanged2 += value; }
		remove { Source.StateChanged2 -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> INodeContainer.Opened
	{
		add { Source.Opened += value; }
		remove { Source.Opened -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.Closed
	{
		add { Source.Closed += value; }
		remove { Source.Closed -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> INodeContainer.Renamed
	{
		add { Source.Renamed += value; }
		remove { Source.Renamed -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> INodeContainer.Moved
	{
		add { Source.Moved += value; }
		remove { Source.Moved -= value; }
	}

	event EventHandler<ActivatableHolder<VfsNode>> INodeContainer.Deleted
	{
		add { Source.Deleted += value; }
		remove { Source.Deleted -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> INodeContainer.Copied
	{
		add { Source.Copied += value; }
		remove { Source.Copied -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> INodeContainer.Shared
	{
		add { Source.Shared += value; }
		remove { Source.Shared -= value; }
	}

	event EventHandler<ActivatableHolder<Tuple<VfsNode, AccessOptions>>> INodeContainer.Flagged
	{
		add { Source.Flagged += value; }
		remove { Source.Flagged -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> INodeContainer.NodeAdded
	{
		add { Source.NodeAdded += value; }
		remove { Source.NodeAdded -= value; }
	}

	event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> INodeContainer.NodeRemoved
	{
		add { Source.NodeRemoved += value; }
		remove { Source.NodeRemoved -= value; }
	}

	#endregion
	#region Operation methods

	/// <summary>
	/// DisposeCore is wrapped into a Func of Unit so the breaker can run it, and the breaker is
	/// keyed on this scope's id.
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
		// The null-or-root check comes first, so a root path fails with ArgumentException before
		// any lookup reaches the source.
		if (VirtualPath.IsNullOrRoot(directory))
			throw new ArgumentException("directory");

		// GetEntry resolves the path and may rebuild a stale cached entry; the as cast turns any
		// entry type other than FileNode into null.
		FileNode usedDirectory = GetEntry(directory) as FileNode;

		if (usedDirectory == null)
			throw new Rebex.IO.FileSystem.MissingNodeException(directory.FullPath);

		// The new scope is produced by the directory's lazy view, not by this class's
		// constructors.
		return ((IInstanceFactory)usedDirectory.CreateLazyView()).Create<NodeScope>();
	}

	public IEnumerable<VfsNode2> GetEntries(IEnumerable<NodePath> paths)
	{
		if (paths == null)
			throw new ArgumentNullException("paths");

		// The paths are copied to an array so the caller's sequence is read only once, and so
		// results can be matched back to paths by index.
		var usedPaths = paths.ToArray();
		// An empty input returns at once without calling the source.
		if (!usedPaths.Any())
			return Enumerable.Empty<VfsNode2>();

		// The node at position i is paired with usedPaths[i], so the source must return exactly
		// one node per path, in the same order. ToArray resolves every entry now rather than on
		// later enumeration.
		return ((INodeQuery)Source).GetChildren(usedPaths)
			.Select((node, index) => ResolveEntry(usedPaths[index], node))
			.ToArray();
	}

	public IEnumerable<VfsNode2> GetEntriesByPath(IEnumerable<string> paths)
	{
		if (paths == null)
			throw new ArgumentNullException("paths");

		// Each string is resolved against the source root before lookup. GetRootPath asks the
		// source for its root once per path.
		return GetEntries(paths.Select(CombineWithRootPath));
	}

	public VfsNode2 GetEntry(VirtualPath path)
	{
		// The path's full string is placed under this scope's Uri, so the lookup is addressed to
		// this source.
		var usedPath = ToInternalPath(path);
		VfsNode node = ((INodeQuery)Source).ExtractNode(usedPath);
		return ResolveEntry(usedPath, node);
	}

	public bool EntryExists(VirtualPath path)
	{
		var usedPath = ToInternalPath(path);
		// Existence is decided by whether the source can adopt the translated path; no entry is
		// resolved or cached.
		return ((INodeQuery)Source).CanAdoptPath(usedPath);
	}

	public bool ContainsEntry(VfsNode2 node)
	{
		return ((INodeQuery)Source).CanAdoptNode(node.GetVfsNode());
	}

	public FileNode GetRootNode()
	{
		// Returns the cached FileNode attached to the source's root node.
		return VfsNodeExtensions.GetCachedFor<FileNode>(Source.Root());
	}

	/// <summary>
	/// Both FromProvider and FromRawProvider return the scope held by the provider's own lazy
	/// context; they do not build a new one here.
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
		// The given container is captured as it is, with no wrapper and no owner; the
		// settings-taking constructor is not used.
		return new NodeScope(() => fileSystem, (FileSystemBase2)null);
	}

	/// <summary>
	/// Default names come from the shared generator and are keyed on a private token type.
	/// CreateInMemory and CreateTemporary use different tokens, and the two token types are never
	/// instantiated anywhere else.
	/// </summary>
	public static NodeScope CreateInMemory()
	{
		// The generated name becomes the root of a new in-memory system built by
		// CreateFromRootPath.
		return CreateFromRootPath(nameGenerator.GetUniqueName<ProviderToken>(providerToken));
	}

	/// <summary>
	/// Same path as CreateInMemory, but with a root name supplied by the caller.
	/// </summary>
	public static NodeScope CreateFromRoot(string absolutePath)
	{
		return CreateFromRootPath(absolutePath);
	}

	/// <summary>
	/// Builds a shell-namespace scope with a generated root and the flag off; CreateTemporary does
	/// the same with the flag on.
	/// </summary>
	public static NodeScope sxr()
	{
		return CreateFromSettings(nameGenerator.GetUniqueName<RootFactoryToken>(rootFactoryToken));
	}

	/// <summary>
	/// Caller-supplied root with the flag off.
	/// </summary>
	public static NodeScope CreateFromSettings(string fileSystemRoot)
	{
		return CreateNodeFileSystem(fileSystemRoot, false);
	}

	public static NodeScope CreateTemporary()
	{
		return CreateNodeFileSystem(nameGenerator.GetUniqueName<RootFactoryToken>(rootFactoryToken), true);
	}

	private static NodeScope CreateNodeFileSystem(string fileSystemRoot, bool enabled = false)
	{
		// This one clone is captured by the source factory and is also passed to the constructor,
		// which clones it again. Changing the scope's Settings later does not reach the wrapper
		// built by the factory.
		ProviderOptions settings = ProviderOptions.Default.Clone();

		// The shell namespace and its wrapper are built only when Source is first read, not when
		// this method returns.
		return new NodeScope(() =>
		{
			FlagHolder flag = new FlagHolder { Enabled = enabled };
			// The resolver gets an empty provider list, and the flag holder carries the enabled
			// value chosen by the caller.
			INodeContainer fileSystem = new ShellNamespace(fileSystemRoot, (IFilterStage)new DefaultResolver(Enumerable.Empty<IVfsProvider>()), flag);
			fileSystem = VfsProviderExtensions2.WrapVfsProvider(settings, fileSystem);
			return fileSystem;
		}, (FileSystemBase2)null, settings);
	}

	public override T Create<T>()
	{
		// A request for the notifier type returns the shared RootDirectory instance, so repeated
		// requests give the same object; any other type goes to the base factory.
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

	/// <summary>
	/// Passes false, so the source is built without the caching wrapper.
	/// </summary>
	internal static NodeScope Create(FileOperationProvider source, ProviderOptions settings)
	{
		return CreateFromProvider(source, false, settings);
	}

	#endregion

	private NodePath ToInternalPath(VirtualPath path)
	{
		// Example: with Uri "mem:" and a path whose FullPath is "/a/b", the internal path is built
		// from "mem:" and the single segment "/a/b".
		return NodePath.Create(Uri, new string[] { path.FullPath });
	}

	private void DisposeCore()
	{
		// Reading Source here builds the source if it was never used, only to dispose it. The
		// source is disposed before the notifier.
		Source.Dispose();

		if (notifier.Value != null)
			notifier.Value.Dispose();
	}

	private NodePath GetRootPath()
	{
		// Asks the source for its root on every call; nothing is cached.
		return Source.Root().FullPath;
	}

	private VfsNode2 ResolveEntry(NodePath path, VfsNode node)
	{
		// A link node is replaced by the node at the end of its mount chain before any cache
		// check, so the cache holds the target, not the link.
		if (node.IsLink)
			node = VfsNodeExtensions.ResolveMountChain(node, path, this);

		// This is read before GetOrCreateCached runs, because that call fills the cache. Reading it
		// afterwards would make every entry look cached, and a fresh entry would be compared
		// against its own path.
		bool hasCache = node.UserData != null;
		VfsNode2 entry = VfsNodeExtensions.GetOrCreateCached<VfsNode2>(node, this);
		VirtualPath cachedPath = entry.Path;
		VirtualPath actualPath = path.GetInfo();

		// A rebuild happens only when a cached entry existed, its path differs from the actual
		// one, and both share the same parent. For example, cached "/docs/old.txt" and actual
		// "/docs/new.txt" have the parent "/docs" in common, so the entry is rebuilt. Cached
		// "/a/x" and actual "/b/x" have different parents, so the cached entry is returned
		// unchanged.
		if (IsPathChanged(hasCache, cachedPath, actualPath) && !IsDirectoryDifferent(cachedPath, actualPath))
		{
			// The mount chain is resolved again from the current node before its cache is cleared.
			node = VfsNodeExtensions.ResolveMountChain(node, path, this);
			// The cache must be cleared before the next call, or GetOrCreateCached would hand back
			// the same stale entry.
			node.UserData = null;
			entry = VfsNodeExtensions.GetOrCreateCached<VfsNode2>(node, this);
		}

		return entry;
	}

	/// <summary>
	/// A node with no cache before this lookup never counts as changed, because its new entry was
	/// just built from the current path.
	/// </summary>
	private static bool IsPathChanged(bool hasCache, VirtualPath cachedPath, VirtualPath actualPath)
	{
		if (hasCache)
			return !cachedPath.Equals(actualPath);

		return false;
	}

	private static bool IsDirectoryDifferent(VirtualPath cachedPath, VirtualPath actualPath)
	{
		// Parent paths are compared with ordinal, case-insensitive rules, so "/Docs" and "/docs"
		// count as the same directory.
		return !cachedPath.Parent.FullPath.Equals(actualPath.Parent.FullPath, StringComparison.OrdinalIgnoreCase);
	}

	private static SessionOptions CreateOptions(ProviderOptions settings)
	{
		// Only the recursive setting is taken from the provider options; the mode is always the
		// default.
		return new SessionOptions { Mode = MountMode.Default, Recursive = settings.Recursive };
	}

	private static NodeScope CreateFromRootPath(string fileSystemRoot)
	{
		// The settings are cloned from the defaults so that wrapping does not touch the shared
		// default object.
		ProviderOptions settings = ProviderOptions.Default.Clone();
		SessionOptions options = CreateOptions(settings);

		INodeContainer readOnlyFileSystem = new MemoryFileSystem(fileSystemRoot, options);

		((IIdentified)readOnlyFileSystem).MarkDisposed();

		// The settings wrapper goes on first, and WrapReadOnly then adds the outer layer.
		readOnlyFileSystem = VfsProviderExtensions2.WrapVfsProvider(settings, readOnlyFileSystem);

		return WrapReadOnly(readOnlyFileSystem);
	}

	private static NodeScope WrapReadOnly(INodeContainer fileSystem)
	{
		// This wrapping happens at once, unlike the factory-based builders; the lambda only
		// returns the already wrapped container.
		INodeContainer wrapped = VfsProviderExtensions.WrapProviderLayer2(fileSystem);
		return new NodeScope(() => wrapped, (FileSystemBase2)null);
	}

	private static NodeScope CreateFromProvider(VfsProviderBase provider, bool caching, ProviderOptions settings)
	{
		// Runs on the first read of Source, so the filter is applied then and not at creation
		// time.
		Func<INodeContainer> sourceFactory = () =>
		{
			Func<INodeContainer, INodeContainer> filter;
			// With caching the container is wrapped by WrapProvider; without it the identity
			// filter leaves the container as is.
			if (caching)
				filter = fileSystem => VfsProviderExtensions.WrapProvider(fileSystem);
			else
				filter = fileSystem => fileSystem;

			return provider.ApplyFilters(new Func<INodeContainer, INodeContainer>[] { filter });
		};

		NodeScope result = new NodeScope(sourceFactory, (FileSystemBase2)provider, settings.Clone());

		// The slot carries the new scope and the provider's root setter for the duration of the
		// root factory call.
		Current = new PendingCreation2 { Scope = result, Commit = provider.RootSetter };

		try
		{
			FileNode root = CreateRootDirectory(provider);
			// The new scope is assigned only when the root has no file system yet; a root that
			// already has one keeps it.
			if (root.FileSystem == null)
				root.FileSystem = result;
		}
		finally
		{
			// Clearing in finally leaves the slot empty even when the root factory throws.
			Current = null;
		}

		return result;
	}

	private static FileNode CreateRootDirectory(VfsProviderBase provider)
	{
		if (provider == null)
			throw new ArgumentNullException("readOnlyFileSystemProvider");

		// The provider's root factory is called exactly once per creation.
		FileNode root = provider.RootFactory.Invoke();

		// A null root is reported with RootNullMessage.
		if (root == null)
			throw new Rebex.IO.FileSystem.FileSystemException(RootNullMessage);

		return root;
	}

	private NodePath CombineWithRootPath(string path)
	{
		// The relative or absolute path string is resolved against the source's current root path.
		return PathHelpers.ResolveAgainst(path, GetRootPath());
	}

	private class RootFactoryToken
	{
	}

	private class ProviderToken
	{
	}

	/// <summary>
	/// Pairs the scope under construction with the provider's RootSetter while CreateFromProvider
	/// runs.
	/// </summary>
	internal class PendingCreation2
	{
		public NodeScope Scope { get; set; }

		/// <summary>
		/// Taken from the provider's RootSetter at creation time.
		/// </summary>
		public Action<VfsNode> Commit { get; set; }
	}
}
