using System;
using System.Linq;
using System.Collections.Generic;
using Rebex.Utils.Functional;

/// <summary>
/// Read-only virtual file system implementation with caching.
/// </summary>
internal sealed partial class ReadOnlyFileSystem : FileSystemNodeBase, IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver, IClientProvider
{
	/// <summary>
	/// Message of the exception, which is thrown when the root directory is null.
	/// </summary>
	internal const string RootNullMessage = "Root directory is null. Method VirtualReadOnlyRFileSystemImplementor.CreateRootDirectory should return valid root.";

	internal const string ConvertOnceMessage = "One of the methods ConvertToRFileSystem/CreateReadOnlyFileSystem must be called only once for every instance of the implementor.";

	#region Private fields

	private static readonly RootFactoryToken rootFactoryToken = new RootFactoryToken();
	private static readonly ProviderToken providerToken = new ProviderToken();

	private static readonly ITextFormatter2 nameGenerator = new ProtocolNameGenerator();

	private static readonly PerThreadValue<PendingCreation2> pendingCreation = new PerThreadValue<PendingCreation2>();

	private readonly Guid id;

	private readonly ValueHolder<FileSystemNotifier> notifier;

	private readonly ValueHolder<ISessionClient> rootNode;

	private readonly Lazy<IDocumentEvents> source;

	#endregion

	#region Construction

	/// <summary>
	/// The chained constructor runs before this null check. Settings are cloned so that later
	/// changes the caller makes to the passed set do not reach this instance.
	/// </summary>
	internal ReadOnlyFileSystem(Func<IDocumentEvents> sourceFileSystemProvider, EntryFilter provider, ProfileSet settings)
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
		get { return Source.DetachedName2; }
	}

	/// <summary>
	/// The provider of the wrapped file system.
	/// </summary>
	/// <remarks>
	/// It is a lazy loading property.
	/// </remarks>
	internal IDocumentEvents Source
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

	public ProfileSet Settings { get; private set; }

	/// <summary>
	/// The getter consumes the value: it returns the value stored for the current thread and then
	/// clears it. A second read on the same thread gives null. Storage is per thread, so builds
	/// running on other threads do not see each other's value.
	/// </summary>
	internal static PendingCreation2 PendingCreation
	{
		get
		{
			PendingCreation2 value = pendingCreation.Value;
			pendingCreation.Value = null;
			return value;
		}
		set { pendingCreation.Value = value; }
	}

	internal EntryFilter Provider { get; set; }

	/// <summary>
	/// The root node is built lazily the same way as RootDirectory. Only the first value stored is
	/// kept, and every caller gets that value.
	/// </summary>
	ISessionClient IClientProvider.RootNode
	{
		get
		{
			if (rootNode.Value == null)
			{
				ISessionClient created = FileSystemExtensions.AsFileSystem(new NodeFileSystemProvider(Source));
				rootNode.SetIf(created, (current, candidate) => current == null);
			}
			return rootNode.Value;
		}
	}

	string IDocument.DetachedName2
	{
		get { return Source.DetachedName2; }
	}

	ChildCollection IDocument.Document
	{
		get { return Source.Document; }
	}

	object IDocument.Tag
	{
		get { return Source.Tag; }
		set { Source.Tag = value; }
	}

	#endregion
	#region Forwarded members

	T IGenericAccessor.GetValue<T>(object target, string name)
	{
		return ((IGenericAccessor)Source).GetValue<T>(target, name);
	}

	void IGenericAccessor.SetValue<T>(object target, string name, T value)
	{
		((IGenericAccessor)Source).SetValue<T>(target, name, value);
	}

	IParentNode INodeFactory.CreateTextNode(string name, IGroupNode parent, NodeAttributeStore attributes)
	{
		return Source.CreateTextNode(name, parent, attributes);
	}

	FileHandle INodeFactory.CreateAttributeNode(string name, IGroupNode parent, NodeAttributeStore attributes)
	{
		return Source.CreateAttributeNode(name, parent, attributes);
	}

	IGroupNode INodeFactory.CreateElementNode(string name, IGroupNode parent, NodeAttributeStore attributes)
	{
		return Source.CreateElementNode(name, parent, attributes);
	}

	IEnumerable<INode> INodeResolver.SelectNodes(IEnumerable<INodePath> paths)
	{
		return ((INodeResolver)Source).SelectNodes(paths);
	}

	IEnumerable<T> INodeResolver.SelectNodes<T>(IEnumerable<INodePath> paths)
	{
		return ((INodeResolver)Source).SelectNodes<T>(paths);
	}

	INode INodeResolver.SelectNode(INodePath path)
	{
		return ((INodeResolver)Source).SelectNode(path);
	}

	T INodeResolver.SelectNode<T>(INodePath path)
	{
		return ((INodeResolver)Source).SelectNode<T>(path);
	}

	bool INodeResolver.HasPath(INodePath path)
	{
		return ((INodeResolver)Source).HasPath(path);
	}

	bool INodeResolver.HasNode(INode node)
	{
		return ((INodeResolver)Source).HasNode(node);
	}

	IGroupNode INodeResolver.GetRoot()
	{
		return Source.GetRoot();
	}

	INode IDocument.Create(INode node, INode target)
	{
		return ((IDocument)Source).Create(node, target);
	}

	INode IDocument.Create(INodePath path, INode target)
	{
		return ((IDocument)Source).Create(path, target);
	}

	INode IDocument.FindChild(INode node, string name)
	{
		return ((IDocument)Source).FindChild(node, name);
	}

	INode IDocument.FindChildByPath(INodePath path, string name)
	{
		return ((IDocument)Source).FindChildByPath(path, name);
	}

	INode IDocument.AddChild(INode node, INode target)
	{
		return ((IDocument)Source).AddChild(node, target);
	}

	INode IDocument.AddChildPath(INode node, INodePath target)
	{
		return ((IDocument)Source).AddChildPath(node, target);
	}

	INode IDocument.AddChildByPath(INodePath path, INode target)
	{
		return ((IDocument)Source).AddChildByPath(path, target);
	}

	INode IDocument.MoveNode(INode node, INode target)
	{
		return ((IDocument)Source).MoveNode(node, target);
	}

	INode IDocument.MoveNodePath(INodePath path, INodePath target)
	{
		return ((IDocument)Source).MoveNodePath(path, target);
	}

	INode IDocument.MoveNodeFromPath(INodePath path, INode target)
	{
		return ((IDocument)Source).MoveNodeFromPath(path, target);
	}

	INode IDocument.MoveNodeToPath(INode node, INodePath target)
	{
		return ((IDocument)Source).MoveNodeToPath(node, target);
	}

	INode IDocument.RemoveNode(INode node)
	{
		return ((IDocument)Source).RemoveNode(node);
	}

	INode IDocument.RemoveNodePath(INodePath path)
	{
		return ((IDocument)Source).RemoveNodePath(path);
	}

	NodeInfo IDocument.GetEntry(INodePath path, AccessOptions options)
	{
		return ((IDocument)Source).GetEntry(path, options);
	}

	NodeInfo IDocument.GetNodeEntry(INode node, AccessOptions options)
	{
		return ((IDocument)Source).GetNodeEntry(node, options);
	}

	INode IDocument.SetEntry(INodePath path, NodeInfo info)
	{
		return ((IDocument)Source).SetEntry(path, info);
	}

	INode IDocument.SetNodeEntry(INode node, NodeInfo info)
	{
		return ((IDocument)Source).SetNodeEntry(node, info);
	}

	INode IDocument.SetProperty(INode node, NodeAttributes attributes)
	{
		return ((IDocument)Source).SetProperty(node, attributes);
	}

	INode IDocument.SetPropertyByPath(INodePath path, NodeAttributes attributes)
	{
		return ((IDocument)Source).SetPropertyByPath(path, attributes);
	}

	long IDocument.GetSize(INode node)
	{
		return ((IDocument)Source).GetSize(node);
	}

	long IDocument.GetSizeByPath(INodePath path)
	{
		return ((IDocument)Source).GetSizeByPath(path);
	}

	NodeAttributes IDocument.GetProperty(INode node)
	{
		return ((IDocument)Source).GetProperty(node);
	}

	NodeAttributes IDocument.GetPropertyByPath(INodePath path)
	{
		return ((IDocument)Source).GetPropertyByPath(path);
	}

	FileTimes IDocument.GetAttribute(INode node)
	{
		return ((IDocument)Source).GetAttribute(node);
	}

	FileTimes IDocument.GetAttributeByPath(INodePath path)
	{
		return ((IDocument)Source).GetAttributeByPath(path);
	}

	INode IDocument.SetAttribute(INode node, FileTimes times)
	{
		return ((IDocument)Source).SetAttribute(node, times);
	}

	INode IDocument.SetAttributeByPath(INodePath path, FileTimes times)
	{
		return ((IDocument)Source).SetAttributeByPath(path, times);
	}

	IEnumerable<T> IDocument.GetChildren<T>(INode node, SearchScope scope)
	{
		return ((IDocument)Source).GetChildren<T>(node, scope);
	}

	IEnumerable<T> IDocument.GetChildrenByPath<T>(INodePath path, SearchScope scope)
	{
		return ((IDocument)Source).GetChildrenByPath<T>(path, scope);
	}

	INodePath IDocument.GetPath(INode node)
	{
		return Source.GetPath(node);
	}

	#endregion
	#region Forwarded events

	event EventHandler<CompletableItem<object>> IDocumentEvents.ValueChanged
	{
		add { Source.ValueChanged += value; }
		remove { Source.ValueChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<IGroupNode>> IDocumentEvents.NodeAdded
	{
		add { Source.NodeAdded += value; }
		remove { Source.NodeAdded -= value; }
	}

	event EventHandler<ValueChangedEventArgs<IGroupNode>> IDocumentEvents.NodeRemoved
	{
		add { Source.NodeRemoved += value; }
		remove { Source.NodeRemoved -= value; }
	}

	event EventHandler<CompletableItem<IEnumerable<INodePath>>> IDocumentEvents.PathsChanged
	{
		add { Source.PathsChanged += value; }
		remove { Source.PathsChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> IDocumentEvents.MappingsChanged
	{
		add { Source.MappingsChanged += value; }
		remove { Source.MappingsChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> IDocumentEvents.MappingsUpdated
	{
		add { Source.MappingsUpdated += value; }
		remove { Source.MappingsUpdated -= value; }
	}

	event EventHandler<CompletableItem<INodePath>> IDocumentEvents.PathChanged
	{
		add { Source.PathChanged += value; }
		remove { Source.PathChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> IDocumentEvents.PathNodeAdded
	{
		add { Source.PathNodeAdded += value; }
		remove { Source.PathNodeAdded -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> IDocumentEvents.PathNodeRemoved
	{
		add { Source.PathNodeRemoved += value; }
		remove { Source.PathNodeRemoved -= value; }
	}

	event EventHandler<CompletableItem<INode>> IDocumentEvents.NodeChanged
	{
		add { Source.NodeChanged += value; }
		remove { Source.NodeChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> IDocumentEvents.NodeFlagChanged
	{
		add { Source.NodeFlagChanged += value; }
		remove { Source.NodeFlagChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> IDocumentEvents.NodeFlagUpdated
	{
		add { Source.NodeFlagUpdated += value; }
		remove { Source.NodeFlagUpdated -= value; }
	}

	event EventHandler<CompletableItem<INode>> IDocumentEvents.NodeCreated
	{
		add { Source.NodeCreated += value; }
		remove { Source.NodeCreated -= value; }
	}

	event EventHandler<ValueChangedEventArgs<INode>> IDocumentEvents.NodeDeleted
	{
		add { Source.NodeDeleted += value; }
		remove { Source.NodeDeleted -= value; }
	}

	event EventHandler<ValueChangedEventArgs<INode>> IDocumentEvents.NodeRenamed
	{
		add { Source.NodeRenamed += value; }
		remove { Source.NodeRenamed -= value; }
	}

	event EventHandler<CompletableItem<Tuple<string, INode>>> IDocumentEvents.NamedNodeAdded
	{
		add { Source.NamedNodeAdded += value; }
		remove { Source.NamedNodeAdded -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<string, INode>>> IDocumentEvents.NamedNodeRemoved
	{
		add { Source.NamedNodeRemoved += value; }
		remove { Source.NamedNodeRemoved -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> IDocumentEvents.NodeLinked
	{
		add { Source.NodeLinked += value; }
		remove { Source.NodeLinked -= value; }
	}

	event EventHandler<CompletableItem<INode>> IDocumentEvents.NodeMoved
	{
		add { Source.NodeMoved += value; }
		remove { Source.NodeMoved -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>> IDocumentEvents.NodePathLinked
	{
		add { Source.NodePathLinked += value; }
		remove { Source.NodePathLinked -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>> IDocumentEvents.NodePathUnlinked
	{
		add { Source.NodePathUnlinked += value; }
		remove { Source.NodePathUnlinked -= value; }
	}

	event EventHandler<CompletableItem<Tuple<INode, INode>>> IDocumentEvents.NodeTargetsChanged
	{
		add { Source.NodeTargetsChanged += value; }
		remove { Source.NodeTargetsChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode, INode>>> IDocumentEvents.LinkChanged
	{
		add { Source.LinkChanged += value; }
		remove { Source.LinkChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> IDocumentEvents.LinkAdded
	{
		add { Source.LinkAdded += value; }
		remove { Source.LinkAdded -= value; }
	}

	event EventHandler<CompletableItem<Tuple<INode, INode>>> IDocumentEvents.LinkUpdated
	{
		add { Source.LinkUpdated += value; }
		remove { Source.LinkUpdated -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> IDocumentEvents.LinkRemoved
	{
		add { Source.LinkRemoved += value; }
		remove { Source.LinkRemoved -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> IDocumentEvents.LinkSet
	{
		add { Source.LinkSet += value; }
		remove { Source.LinkSet -= value; }
	}

	event EventHandler<CompletableItem<INode>> IDocumentEvents.NodeStateChanged
	{
		add { Source.NodeStateChanged += value; }
		remove { Source.NodeStateChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<INode>> IDocumentEvents.NodeUpdated
	{
		add { Source.NodeUpdated += value; }
		remove { Source.NodeUpdated -= value; }
	}

	event EventHandler<ValueChangedEventArgs<INode>> IDocumentEvents.NodeRefreshed
	{
		add { Source.NodeRefreshed += value; }
		remove { Source.NodeRefreshed -= value; }
	}

	event EventHandler<CompletableItem<Tuple<INode, NodeInfo>>> IDocumentEvents.EntryChanged
	{
		add { Source.EntryChanged += value; }
		remove { Source.EntryChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>> IDocumentEvents.EntryUpdated
	{
		add { Source.EntryUpdated += value; }
		remove { Source.EntryUpdated -= value; }
	}

	event EventHandler<ValueChangedEventArgs<INode>> IDocumentEvents.NodeStored
	{
		add { Source.NodeStored += value; }
		remove { Source.NodeStored -= value; }
	}

	event EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>> IDocumentEvents.PropertyStored
	{
		add { Source.PropertyStored += value; }
		remove { Source.PropertyStored -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> IDocumentEvents.PropertyUpdated
	{
		add { Source.PropertyUpdated += value; }
		remove { Source.PropertyUpdated -= value; }
	}

	event EventHandler<ValueChangedEventArgs<INode>> IDocumentEvents.NodeLoaded
	{
		add { Source.NodeLoaded += value; }
		remove { Source.NodeLoaded -= value; }
	}

	event EventHandler<CompletableItem<Tuple<INode, string>>> IDocumentEvents.NameChanged
	{
		add { Source.NameChanged += value; }
		remove { Source.NameChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> IDocumentEvents.NamedValueChanged
	{
		add { Source.NamedValueChanged += value; }
		remove { Source.NamedValueChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> IDocumentEvents.NamedValueUpdated
	{
		add { Source.NamedValueUpdated += value; }
		remove { Source.NamedValueUpdated -= value; }
	}

	event EventHandler<CompletableItem<Tuple<INode, string, object>>> IDocumentEvents.NamedValueSet
	{
		add { Source.NamedValueSet += value; }
		remove { Source.NamedValueSet -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> IDocumentEvents.NamedValueStored
	{
		add { Source.NamedValueStored += value; }
		remove { Source.NamedValueStored -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, string>>> IDocumentEvents.NameUpdated
	{
		add { Source.NameUpdated += value; }
		remove { Source.NameUpdated -= value; }
	}

	event EventHandler<CompletableItem<Tuple<INode, FileTimes>>> IDocumentEvents.ExtentChanged
	{
		add { Source.ExtentChanged += value; }
		remove { Source.ExtentChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> IDocumentEvents.ExtentUpdated
	{
		add { Source.ExtentUpdated += value; }
		remove { Source.ExtentUpdated -= value; }
	}

	event EventHandler<ValueChangedEventArgs<INode>> IDocumentEvents.NodeSynced
	{
		add { Source.NodeSynced += value; }
		remove { Source.NodeSynced -= value; }
	}

	event EventHandler<CompletableItem<INode>> IDocumentEvents.NodeImported
	{
		add { Source.NodeImported += value; }
		remove { Source.NodeImported -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, long>>> IDocumentEvents.SizeChanged
	{
		add { Source.SizeChanged += value; }
		remove { Source.SizeChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, long>>> IDocumentEvents.SizeUpdated
	{
		add { Source.SizeUpdated += value; }
		remove { Source.SizeUpdated -= value; }
	}

	event EventHandler<CompletableItem<INode>> IDocumentEvents.NodeExported
	{
		add { Source.NodeExported += value; }
		remove { Source.NodeExported -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> IDocumentEvents.TimeChanged
	{
		add { Source.TimeChanged += value; }
		remove { Source.TimeChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> IDocumentEvents.TimeUpdated
	{
		add { Source.TimeUpdated += value; }
		remove { Source.TimeUpdated -= value; }
	}

	event EventHandler<CompletableItem<INode>> IDocumentEvents.NodeReset
	{
		add { Source.NodeReset += value; }
		remove { Source.NodeReset -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> IDocumentEvents.AttributeChanged
	{
		add { Source.AttributeChanged += value; }
		remove { Source.AttributeChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> IDocumentEvents.AttributeUpdated
	{
		add { Source.AttributeUpdated += value; }
		remove { Source.AttributeUpdated -= value; }
	}

	event EventHandler<CompletableItem<INode>> IDocumentEvents.NodeRenewed
	{
		add { Source.NodeRenewed += value; }
		remove { Source.NodeRenewed -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> IDocumentEvents.ChildrenChanged
	{
		add { Source.ChildrenChanged += value; }
		remove { Source.ChildrenChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> IDocumentEvents.ChildrenUpdated
	{
		add { Source.ChildrenUpdated += value; }
		remove { Source.ChildrenUpdated -= value; }
	}

	event EventHandler<CompletableItem<Tuple<INode, AccessOptions>>> IDocumentEvents.OwnerChanged
	{
		add { Source.OwnerChanged += value; }
		remove { Source.OwnerChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> IDocumentEvents.OwnerDetailsChanged
	{
		add { Source.OwnerDetailsChanged += value; }
		remove { Source.OwnerDetailsChanged -= value; }
	}

	event EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> IDocumentEvents.OwnerDetailsUpdated
	{
		add { Source.OwnerDetailsUpdated += value; }
		remove { Source.OwnerDetailsUpdated -= value; }
	}

	#endregion
	#region Operation methods

	/// <summary>
	/// The guard is keyed on this instance's id, so a Dispose reached again from inside DisposeCore
	/// returns instead of recursing.
	/// </summary>
	public void Dispose()
	{
		RecursionBreakerExtensions.WithRecursionGuard<Unit>(FuncUtils.ToFunc(new Action(DisposeCore)), (object)id).Invoke();
	}

	/// <summary>
	/// A null or root path is rejected, and so is a path whose entry is not a DirectoryNode.
	/// </summary>
	public ReadOnlyFileSystem OpenDirectory(NodePath directory)
	{
		if (NodePath.IsNullOrRoot(directory))
			throw new ArgumentException("directory");

		DirectoryNode usedDirectory = GetEntry(directory) as DirectoryNode;

		if (usedDirectory == null)
			throw new Rebex.IO.FileSystem.MissingNodeException(directory.FullPath);

		return ((IObjectFactory2)usedDirectory.GetFolder()).Create3<ReadOnlyFileSystem>();
	}

	/// <summary>
	/// The paths are copied to an array once, because the lambda pairs each result with its path by
	/// index. This assumes SelectNodes returns one node per path, in the same order.
	/// </summary>
	public IEnumerable<VfsNode> GetEntries(IEnumerable<INodePath> paths)
	{
		if (paths == null)
			throw new ArgumentNullException("paths");

		var usedPaths = paths.ToArray();
		// An empty input returns at once, without reaching the wrapped system.
		if (!usedPaths.Any())
			return Enumerable.Empty<VfsNode>();

		// The final ToArray resolves every entry now, so cache updates in ResolveEntry happen
		// during this call and not when the caller enumerates.
		return ((INodeResolver)Source).SelectNodes(usedPaths)
			.Select((node, index) => ResolveEntry(usedPaths[index], node))
			.ToArray();
	}

	/// <summary>
	/// Each string is combined with the wrapped system's root path before lookup, so relative names
	/// resolve under that root.
	/// </summary>
	public IEnumerable<VfsNode> GetEntriesByPath(IEnumerable<string> paths)
	{
		if (paths == null)
			throw new ArgumentNullException("paths");

		return GetEntries(paths.Select(CombineWithRootPath));
	}

	/// <summary>
	/// The path is first rebased onto this system's Uri, so the lookup goes through the wrapped
	/// system with an internal path.
	/// </summary>
	public VfsNode GetEntry(NodePath path)
	{
		var usedPath = ToInternalPath(path);
		INode node = ((INodeResolver)Source).SelectNode(usedPath);
		return ResolveEntry(usedPath, node);
	}

	/// <summary>
	/// Existence is checked by path alone, without building or caching an entry.
	/// </summary>
	public bool Exists(NodePath path)
	{
		var usedPath = ToInternalPath(path);
		return ((INodeResolver)Source).HasPath(usedPath);
	}

	public bool ContainsEntry(VfsNode node)
	{
		return ((INodeResolver)Source).HasNode(node.GetBackend());
	}

	public DirectoryNode GetRootDirectory()
	{
		return VfsNodeExtensions.GetProviderCache<DirectoryNode>(Source.GetRoot());
	}

	/// <summary>
	/// This returns the provider's lazily created context, so repeated calls for one provider give
	/// the same instance.
	/// </summary>
	public static ReadOnlyFileSystem FromProvider(FileSystemProviderBase provider)
	{
		return provider.ContextLazy.Value;
	}

	public static ReadOnlyFileSystem FromRawProvider(FileOperationsBase provider)
	{
		return provider.ContextLazy.Value;
	}

	public static ReadOnlyFileSystem FromFileSystem(IDocumentEvents fileSystem)
	{
		return new ReadOnlyFileSystem(() => fileSystem, (EntryFilter)null);
	}

	/// <summary>
	/// Default names come from the shared generator and are keyed on a private token type.
	/// CreateDefault and CreateTemporary use different tokens, and the two token types are never
	/// instantiated anywhere else.
	/// </summary>
	public static ReadOnlyFileSystem CreateDefault()
	{
		return CreateFromRootPath(nameGenerator.GenerateName<ProviderToken>(providerToken));
	}

	public static ReadOnlyFileSystem CreateFromRoot(string absolutePath)
	{
		return CreateFromRootPath(absolutePath);
	}

	public static ReadOnlyFileSystem CreateDefaultFactory()
	{
		return CreateFromSettings(nameGenerator.GenerateName<RootFactoryToken>(rootFactoryToken));
	}

	public static ReadOnlyFileSystem CreateFromSettings(string fileSystemRoot)
	{
		return CreateNodeFileSystem(fileSystemRoot, false);
	}

	public static ReadOnlyFileSystem CreateTemporary()
	{
		return CreateNodeFileSystem(nameGenerator.GenerateName<RootFactoryToken>(rootFactoryToken), true);
	}

	/// <summary>
	/// Settings are cloned from the defaults once, outside the lambda. The same set is used to
	/// resolve the root and is handed to the constructor, which clones it again. The enabled flag
	/// decides the FlagHolder state of the created node.
	/// </summary>
	private static ReadOnlyFileSystem CreateNodeFileSystem(string fileSystemRoot, bool enabled = false)
	{
		ProfileSet settings = ProfileSet.Default.Clone();

		return new ReadOnlyFileSystem(() =>
		{
			FlagHolder flag = new FlagHolder { IsEnabled = enabled };
			// The resolver starts with an empty provider list.
			IDocumentEvents fileSystem = new ThisPcNode(fileSystemRoot, (INodeQuery)new ProviderResolver(Enumerable.Empty<IDocument>()), flag);
			fileSystem = ProviderExtensions.ResolveRoot(settings, fileSystem);
			return fileSystem;
		}, (EntryFilter)null, settings);
	}

	/// <summary>
	/// A request for FileSystemNotifier returns the single shared RootDirectory instance instead of
	/// a new object. Every other type goes to the base class.
	/// </summary>
	public override T Create3<T>()
	{
		if (typeof(T) == typeof(FileSystemNotifier))
			return (T)(object)RootDirectory;

		return base.Create3<T>();
	}

	#endregion

	#region Internal constructors

	/// <summary>
	/// This variant wraps the provider's source with caching. CreateReadOnly builds the same way
	/// without the caching wrapper.
	/// </summary>
	internal static ReadOnlyFileSystem Create4(FileSystemProviderBase source, ProfileSet settings)
	{
		return CreateFromProvider(source, true, settings);
	}

	internal static ReadOnlyFileSystem CreateReadOnly(FileOperationsBase source, ProfileSet settings)
	{
		return CreateFromProvider(source, false, settings);
	}

	#endregion

	/// <summary>
	/// The node's path string becomes the single segment under this system's Uri.
	/// </summary>
	private INodePath ToInternalPath(NodePath path)
	{
		return INodePath.Create(Uri, new string[] { path.GetNode().ToPathString() });
	}

	/// <summary>
	/// Reading Source here forces the lazy source to be created if it never was, and then disposes
	/// it. The notifier is disposed only if it was ever created.
	/// </summary>
	private void DisposeCore()
	{
		Source.Dispose();

		if (notifier.Value != null)
			notifier.Value.Dispose();
	}

	private INodePath GetRootPath()
	{
		return Source.GetRoot().FullPath;
	}

	private VfsNode ResolveEntry(INodePath path, INode node)
	{
		// A mount point is first followed along its mount chain, so the entry returned belongs to
		// the node the path finally reaches and not to the mount point.
		if (node.IsMountPoint)
			node = VfsNodeExtensions.ResolveMountChain(node, path, this);

		// This is read before GetOrCreateCache runs, because that call fills the cache. Reading it
		// afterwards would make every entry look cached, and a fresh entry would be compared
		// against its own path.
		bool hasCache = node.CacheValue != null;
		VfsNode entry = VfsNodeExtensions.GetOrCreateCache<VfsNode>(node, this);
		NodePath cachedPath = entry.Path;
		NodePath actualPath = path.ToNodePath();

		// A cached entry is rebuilt only when its path no longer matches and the directory part is
		// still the same. For example, if /a/x.txt is cached and /a/y.txt is requested, the cache
		// is cleared and a new entry is made. If /b/x.txt is requested instead, the cached entry
		// is returned as it is.
		if (IsPathChanged(hasCache, cachedPath, actualPath) && !IsDirectoryDifferent(cachedPath, actualPath))
		{
			node = VfsNodeExtensions.ResolveMountChain(node, path, this);
			// The cache must be cleared before the next call, or GetOrCreateCache would hand back
			// the same stale entry.
			node.CacheValue = null;
			entry = VfsNodeExtensions.GetOrCreateCache<VfsNode>(node, this);
		}

		return entry;
	}

	/// <summary>
	/// A node with no cache before this lookup never counts as changed, because its new entry
	/// already carries the requested path.
	/// </summary>
	private static bool IsPathChanged(bool hasCache, NodePath cachedPath, NodePath actualPath)
	{
		if (hasCache)
			return !cachedPath.Equals(actualPath);

		return false;
	}

	/// <summary>
	/// Directories are compared ordinal and case-insensitive, so /A/x and /a/x count as the same
	/// directory.
	/// </summary>
	private static bool IsDirectoryDifferent(NodePath cachedPath, NodePath actualPath)
	{
		return !cachedPath.Directory.Equals(actualPath.Directory, StringComparison.OrdinalIgnoreCase);
	}

	private static ProcessingOptions CreateOptions(ProfileSet settings)
	{
		return new ProcessingOptions { DefaultFlags = LookupMode.Default, LogErrors = settings.LogErrors };
	}

	/// <summary>
	/// The RAM file system is refreshed before the root is resolved, so resolution sees its loaded
	/// content.
	/// </summary>
	private static ReadOnlyFileSystem CreateFromRootPath(string fileSystemRoot)
	{
		ProfileSet settings = ProfileSet.Default.Clone();
		ProcessingOptions options = CreateOptions(settings);

		IDocumentEvents readOnlyFileSystem = new RamFileSystem(fileSystemRoot, options);

		((IScriptContext)readOnlyFileSystem).Refresh();

		readOnlyFileSystem = ProviderExtensions.ResolveRoot(settings, readOnlyFileSystem);

		return WrapReadOnly(readOnlyFileSystem);
	}

	/// <summary>
	/// The wrapping happens eagerly, so every access to Source returns this same wrapped instance.
	/// </summary>
	private static ReadOnlyFileSystem WrapReadOnly(IDocumentEvents fileSystem)
	{
		IDocumentEvents wrapped = VfsProviderExtensions.WrapReadOnly(fileSystem);
		return new ReadOnlyFileSystem(() => wrapped, (EntryFilter)null);
	}

	private static ReadOnlyFileSystem CreateFromProvider(FileSystemProviderBase provider, bool caching, ProfileSet settings)
	{
		// This factory runs only on the first access to Source, so the provider's filters are
		// applied lazily and at most once per instance.
		Func<IDocumentEvents> sourceFactory = () =>
		{
			Func<IDocumentEvents, IDocumentEvents> filter;
			// When caching is on, a caching wrapper is inserted as the only filter. Otherwise the
			// identity filter passes the file system through unchanged.
			if (caching)
				filter = fileSystem => VfsProviderExtensions.WrapCaching(fileSystem);
			else
				filter = fileSystem => fileSystem;

			return provider.ApplyFilters(new Func<IDocumentEvents, IDocumentEvents>[] { filter });
		};

		ReadOnlyFileSystem result = new ReadOnlyFileSystem(sourceFactory, (EntryFilter)provider, settings.Clone());

		// The new instance is published for this thread only while the provider's root factory
		// runs, so code it calls can pick up the system being built.
		PendingCreation = new PendingCreation2 { FileSystem = result, RootSetter = provider.RootSetter };

		// The finally block clears the per-thread value even when the root factory throws, so a
		// failed build cannot leak the instance into a later build on the same thread.
		try
		{
			DirectoryNode root = CreateRootDirectory(provider);
			// A root that has no file system yet is tied to the instance published above. A root
			// the factory already tied elsewhere is left unchanged.
			if (root.FileSystem == null)
				root.FileSystem = PendingCreation.FileSystem;
		}
		finally
		{
			PendingCreation = null;
		}

		return result;
	}

	/// <summary>
	/// A root factory that returns null fails with RootNullMessage, not with a later null
	/// dereference.
	/// </summary>
	private static DirectoryNode CreateRootDirectory(FileSystemProviderBase provider)
	{
		if (provider == null)
			throw new ArgumentNullException("readOnlyFileSystemProvider");

		DirectoryNode root = provider.RootFactory.Invoke();

		if (root == null)
			throw new Rebex.IO.FileSystem.FileSystemException(RootNullMessage);

		return root;
	}

	private INodePath CombineWithRootPath(string path)
	{
		return PathUtil.CombineWithRoot(path, GetRootPath());
	}

	private class RootFactoryToken
	{
	}

	private class ProviderToken
	{
	}

	internal class PendingCreation2
	{
		public ReadOnlyFileSystem FileSystem { get; set; }

		public Action<INode> RootSetter { get; set; }
	}
}
