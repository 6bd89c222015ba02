/*
 * Presents a set of node providers as one document: nearly every query or edit asks the current
 * INodeQuery for the provider that owns the given node, path or protocol name, and forwards the
 * call to it unchanged. The full constructor builds an in-memory tree named by the protocol and
 * puts one link under its root for each provider. It then wraps that tree and adds it to the
 * resolver as one more provider. Event subscriptions are stored in a HandlerRegistry under a
 * per-event sentinel key and also attached to every current device. Whenever the resolver is
 * replaced, SetResolver diffs the providers: devices that appear receive all stored handlers, and
 * devices that vanish lose them. A static SharedNodes tree exposes each local drive as a linked
 * root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Members either route to a provider through Resolver or forward to _inner. The second kind works
/// only after the full constructor has built _inner.
/// </summary>
internal sealed class ThisPcNode : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver, IScriptContext {
	
	/// <summary>
	/// Name of the in-memory tree that EnsureSharedNodes builds to hold the drive roots.
	/// </summary>
	public const string RootName = "ThisPC";
	
	/// <summary>
	/// Built through the private constructor with a new ProviderResolver. It therefore has a
	/// generated protocol name and no inner document. Instance exposes it as IDocument.
	/// </summary>
	private static readonly ThisPcNode _instance = new ThisPcNode();
	/// <summary>
	/// Holds the drive tree that EnsureSharedNodes stores; SharedNodes returns its value after
	/// calling EnsureSharedNodes.
	/// </summary>
	private static readonly ValueHolder<IDocument> _sharedNodes = new ValueHolder<IDocument>();
	
	/// <summary>
	/// Fixed at construction. It is exposed as DetachedName2, names the inner RAM tree, and is the
	/// key under which that tree is added to the resolver.
	/// </summary>
	private readonly string _protocol;
	
	/// <summary>
	/// Set by Dispose so that a second call does nothing.
	/// </summary>
	private bool _disposed;
	/// <summary>
	/// Remembers every subscribed handler under its event's sentinel. Devices that join later can
	/// then be given the full set, and devices that leave can be stripped of it.
	/// </summary>
	private HandlerRegistry _handlers;
	/// <summary>
	/// After BuildDocument this is the outermost wrapper around the inner tree. Document, Tag,
	/// GetRoot and the IScriptContext forwards all go here. The single-argument constructor never
	/// assigns it.
	/// </summary>
	private IDocumentEvents _inner;
	private ProtocolNameGenerator _nameGenerator;
	/// <summary>
	/// The holder itself is created by Initialize and must exist before any Set. That is why both
	/// constructors call Initialize before storing the resolver.
	/// </summary>
	private ValueHolder<INodeQuery> _resolver;
	/// <summary>
	/// Array snapshot of the event-raising providers from the last SetResolver. It starts empty, so
	/// the first resolver change treats every device as new.
	/// </summary>
	private ValueHolder<IEnumerable<IDocumentEvents>> _devices;
	/// <summary>
	/// Only IsEnabled is read here, by ApplyReadOnlyPolicy.
	/// </summary>
	private FlagHolder _options;

	/// <summary>
	/// Lightweight form, used through the private constructor. It generates a protocol name for
	/// this type and stores the resolver directly. It does not run BuildDocument or SetResolver, so
	/// no devices are tracked and Options stays unset.
	/// </summary>
	public ThisPcNode(INodeQuery resolver) {
		if (resolver == null) throw new ArgumentNullException(nameof(resolver));
		Initialize();
		_protocol = _nameGenerator.GenerateName<ThisPcNode>(this);
		_resolver.Set(resolver);
	}

	/// <summary>
	/// Full form, and its order matters. Options must be set before BuildDocument because
	/// ApplyReadOnlyPolicy reads it. The caller's resolver must also be stored before
	/// BuildDocument, because LinkProviders enumerates its providers.
	/// </summary>
	public ThisPcNode(string protocolName, INodeQuery resolver, FlagHolder options = null) {
		Options = options ?? new FlagHolder();
		if (resolver == null) throw new ArgumentNullException(nameof(resolver));
		if (String.IsNullOrEmpty(protocolName)) throw new ArgumentException(nameof(protocolName));
		Initialize();
		_protocol = protocolName;
		_resolver.Set(resolver);
		// Links are made only for the caller's providers, because the inner tree has not been
		// added to the resolver yet.
		BuildDocument();
		// Adds the finished inner tree as one more provider under this node's protocol name.
		// SetResolver then subscribes the stored handlers to the new set of devices and pushes the
		// combined query to every IScriptContext provider.
		INodeQuery combined = resolver.WithProvider(this.DetachedName2, _inner);
		SetResolver(combined);
	}

	/// <summary>
	/// Used only by the static _instance field.
	/// </summary>
	private ThisPcNode() : this((INodeQuery)new ProviderResolver()) { }

	/// <summary>
	/// The private setter is assigned once, in the full constructor, where a null argument becomes
	/// a new FlagHolder.
	/// </summary>
	public FlagHolder Options { get => _options; private set => _options = value; }

	public static IDocument Instance { get => _instance; }

	/// <summary>
	/// Each read calls EnsureSharedNodes, which enumerates the drives and builds a candidate tree
	/// again. After the first store, the same stored tree keeps being returned.
	/// </summary>
	public static IDocument SharedNodes { get { EnsureSharedNodes(); return _sharedNodes.Value; } }

	/// <summary>
	/// Every routed call reads this at call time, so a later SetResolver redirects calls without
	/// rebuilding anything.
	/// </summary>
	public INodeQuery Resolver { get => _resolver.Value; }

	private IEnumerable<IDocumentEvents> Devices { get => _devices.Value; }

	/// <summary>
	/// Only INode arguments are accepted. The provider that owns the node must also implement
	/// IGenericAccessor, or the cast throws InvalidCastException.
	/// </summary>
	public T GetValue<T>(object obj, string name) {
		if (!(obj is INode node)) throw new ArgumentException("obj");
		return ((IGenericAccessor)Resolver.FindProviderForNode(node)).GetValue<T>(obj, name);
	}

	/// <summary>
	/// Uses the same argument check, routing and cast as GetValue.
	/// </summary>
	public void SetValue<T>(object obj, string name, T value) {
		if (!(obj is INode node)) throw new ArgumentException("obj");
		((IGenericAccessor)Resolver.FindProviderForNode(node)).SetValue<T>(obj, name, value);
	}

	/// <summary>
	/// The parent is cast to INode to pick the provider, so the new node is created by the provider
	/// that owns its parent.
	/// </summary>
	public IParentNode CreateTextNode(string name, IGroupNode parent, NodeAttributeStore attributes)
		{ return Resolver.FindProviderForNode((INode)parent).CreateTextNode(name, parent, attributes); }
	public FileHandle CreateAttributeNode(string name, IGroupNode parent, NodeAttributeStore attributes)
		{ return Resolver.FindProviderForNode((INode)parent).CreateAttributeNode(name, parent, attributes); }
	public IGroupNode CreateElementNode(string name, IGroupNode parent, NodeAttributeStore attributes)
		{ return Resolver.FindProviderForNode((INode)parent).CreateElementNode(name, parent, attributes); }

	/// <summary>
	/// A second call returns at once. Every provider the resolver currently lists is disposed,
	/// which after the full constructor includes the inner tree; the handler registry is disposed
	/// after them.
	/// </summary>
	public void Dispose() {
		if (_disposed) return;
		Resolver.GetProviders().ForEach(x => x.Dispose());
		_handlers.Dispose();
		_disposed = true;
	}

	public string DetachedName2 { get => _protocol; }

	/// <summary>
	/// Document, Tag and GetRoot read _inner, so they need the full constructor.
	/// </summary>
	public ChildCollection Document { get => _inner.Document; }

	public object Tag { get => _inner.Tag; set => _inner.Tag = value; }

	public IGroupNode GetRoot() { return _inner.GetRoot(); }

	/// <summary>
	/// Paths are grouped by protocol name, and each group goes to its provider in a single call.
	/// Example: paths a/x, b/y, a/z form groups a:[x, z] and b:[y], so results come back as a's
	/// nodes then b's, not in input order. ToArray runs every provider lookup now rather than on
	/// enumeration.
	/// </summary>
	public IEnumerable<INode> SelectNodes(IEnumerable<INodePath> paths) {
		IEnumerable<INodePath> p = paths;
		Func<INodePath, string> f = x => x.ProtocolName;
		return p.GroupBy(f).SelectMany(x => ((INodeResolver)Resolver.FindProvider(x.Key)).SelectNodes(x)).ToArray();
	}

	/// <summary>
	/// Single-path and single-node queries go to the provider of that path or node. Casting the
	/// provider to INodeResolver throws if it does not implement it.
	/// </summary>
	public INode SelectNode(INodePath path) => ((INodeResolver)Resolver.FindProviderForPath(path)).SelectNode(path);
	public bool HasPath(INodePath path) => ((INodeResolver)Resolver.FindProviderForPath(path)).HasPath(path);
	public bool HasNode(INode node) => ((INodeResolver)Resolver.FindProviderForNode(node)).HasNode(node);

	/// <summary>
	/// Each member below forwards unchanged to the provider that owns one of its arguments. Where a
	/// parent and a child are both given, the parent decides the provider.
	/// </summary>
	public INode Create(INode parentNode, INode childNode) => Resolver.FindProviderForNode(parentNode).Create(parentNode, childNode);
	public INode Create(INodePath parentPath, INode childNode) => Resolver.FindProviderForPath(parentPath).Create(parentPath, childNode);
	public INode FindChild(INode node, string name) => Resolver.FindProviderForNode(node).FindChild(node, name);
	public INode FindChildByPath(INodePath path, string name) => Resolver.FindProviderForPath(path).FindChildByPath(path, name);
	public INode AddChild(INode parent, INode child) => Resolver.FindProviderForNode(parent).AddChild(parent, child);
	public INode AddChildPath(INode parent, INodePath child) => Resolver.FindProviderForNode(parent).AddChildPath(parent, child);
	public INode AddChildByPath(INodePath parent, INode child) => Resolver.FindProviderForPath(parent).AddChildByPath(parent, child);
	/// <summary>
	/// Moves are routed by the target, so the target's provider receives the source even when the
	/// source belongs to another provider.
	/// </summary>
	public INode MoveNode(INode source, INode target) => Resolver.FindProviderForNode(target).MoveNode(source, target);
	public INode MoveNodePath(INodePath source, INodePath target) => Resolver.FindProviderForPath(target).MoveNodePath(source, target);
	public INode MoveNodeFromPath(INodePath source, INode target) => Resolver.FindProviderForNode(target).MoveNodeFromPath(source, target);
	public INode MoveNodeToPath(INode source, INodePath target) => Resolver.FindProviderForPath(target).MoveNodeToPath(source, target);
	public INode RemoveNode(INode node) => Resolver.FindProviderForNode(node).RemoveNode(node);
	public INode RemoveNodePath(INodePath path) => Resolver.FindProviderForPath(path).RemoveNodePath(path);
	public NodeInfo GetEntry(INodePath path, AccessOptions options) => Resolver.FindProviderForPath(path).GetEntry(path, options);
	public NodeInfo GetNodeEntry(INode node, AccessOptions options) => Resolver.FindProviderForNode(node).GetNodeEntry(node, options);
	public INode SetEntry(INodePath path, NodeInfo info) => Resolver.FindProviderForPath(path).SetEntry(path, info);
	public INode SetNodeEntry(INode node, NodeInfo info) => Resolver.FindProviderForNode(node).SetNodeEntry(node, info);
	public INode SetProperty(INode node, NodeAttributes attributes) => Resolver.FindProviderForNode(node).SetProperty(node, attributes);
	public INode SetPropertyByPath(INodePath path, NodeAttributes attributes) => Resolver.FindProviderForPath(path).SetPropertyByPath(path, attributes);
	public long GetSize(INode node) => Resolver.FindProviderForNode(node).GetSize(node);
	public long GetSizeByPath(INodePath path) => Resolver.FindProviderForPath(path).GetSizeByPath(path);
	public NodeAttributes GetProperty(INode node) => Resolver.FindProviderForNode(node).GetProperty(node);
	public NodeAttributes GetPropertyByPath(INodePath path) => Resolver.FindProviderForPath(path).GetPropertyByPath(path);
	public FileTimes GetAttribute(INode node) => Resolver.FindProviderForNode(node).GetAttribute(node);
	public FileTimes GetAttributeByPath(INodePath path) => Resolver.FindProviderForPath(path).GetAttributeByPath(path);
	public INode SetAttribute(INode node, FileTimes times) => Resolver.FindProviderForNode(node).SetAttribute(node, times);
	public INode SetAttributeByPath(INodePath path, FileTimes times) => Resolver.FindProviderForPath(path).SetAttributeByPath(path, times);
	public IEnumerable<T> GetChildren<T>(INode node, SearchScope scope = SearchScope.Default2) where T : class, INode
		=> Resolver.FindProviderForNode(node).GetChildren<T>(node, scope);
	public IEnumerable<T> GetChildrenByPath<T>(INodePath path, SearchScope scope = SearchScope.Default2) where T : class, INode
		=> Resolver.FindProviderForPath(path).GetChildrenByPath<T>(path, scope);
	public INodePath GetPath(INode node) => Resolver.FindProviderForNode(node).GetPath(node);

	/// <summary>
	/// Every event below follows this pattern. The handler is stored in _handlers under a sentinel
	/// used by no other event, then attached to each device known now. Devices that appear later
	/// receive it through AttachHandlers, which passes the stored key and handler entries to them.
	/// </summary>
	public event EventHandler<CompletableItem<object>> ValueChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel01, value, null);
			// While Devices is still empty, as with the lightweight constructor, the handler
			// exists only in the registry.
			Devices.ForEach(x => x.ValueChanged += value);
		}
		remove {
			// Removal mirrors adding: the registry entry goes, so later devices will not receive
			// the handler, and each current device drops it.
			_handlers.RemoveHandler(SentinelRegistry.Sentinel01, value, null);
			Devices.ForEach(x => x.ValueChanged -= value);
		}
	}

	/// <summary>
	/// Sentinels are not assigned in declaration order; this event uses 03 and NodeRemoved uses 02.
	/// What matters is that each key pairs with exactly one event.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<IGroupNode>> NodeAdded {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel03, value, null);
			Devices.ForEach(x => x.NodeAdded += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel03, value, null);
			Devices.ForEach(x => x.NodeAdded -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<IGroupNode>> NodeRemoved {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel02, value, null);
			Devices.ForEach(x => x.NodeRemoved += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel02, value, null);
			Devices.ForEach(x => x.NodeRemoved -= value);
		}
	}

	public event EventHandler<CompletableItem<IEnumerable<INodePath>>> PathsChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel04, value, null);
			Devices.ForEach(x => x.PathsChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel04, value, null);
			Devices.ForEach(x => x.PathsChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> MappingsChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel05, value, null);
			Devices.ForEach(x => x.MappingsChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel05, value, null);
			Devices.ForEach(x => x.MappingsChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> MappingsUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel06, value, null);
			Devices.ForEach(x => x.MappingsUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel06, value, null);
			Devices.ForEach(x => x.MappingsUpdated -= value);
		}
	}

	public event EventHandler<CompletableItem<INodePath>> PathChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel07, value, null);
			Devices.ForEach(x => x.PathChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel07, value, null);
			Devices.ForEach(x => x.PathChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> PathNodeAdded {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel08, value, null);
			Devices.ForEach(x => x.PathNodeAdded += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel08, value, null);
			Devices.ForEach(x => x.PathNodeAdded -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> PathNodeRemoved {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel09, value, null);
			Devices.ForEach(x => x.PathNodeRemoved += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel09, value, null);
			Devices.ForEach(x => x.PathNodeRemoved -= value);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel10, value, null);
			Devices.ForEach(x => x.NodeChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel10, value, null);
			Devices.ForEach(x => x.NodeChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> NodeFlagChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel11, value, null);
			Devices.ForEach(x => x.NodeFlagChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel11, value, null);
			Devices.ForEach(x => x.NodeFlagChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> NodeFlagUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel12, value, null);
			Devices.ForEach(x => x.NodeFlagUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel12, value, null);
			Devices.ForEach(x => x.NodeFlagUpdated -= value);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeCreated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel13, value, null);
			Devices.ForEach(x => x.NodeCreated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel13, value, null);
			Devices.ForEach(x => x.NodeCreated -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeDeleted {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel14, value, null);
			Devices.ForEach(x => x.NodeDeleted += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel14, value, null);
			Devices.ForEach(x => x.NodeDeleted -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeRenamed {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel15, value, null);
			Devices.ForEach(x => x.NodeRenamed += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel15, value, null);
			Devices.ForEach(x => x.NodeRenamed -= value);
		}
	}

	public event EventHandler<CompletableItem<Tuple<string, INode>>> NamedNodeAdded {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel16, value, null);
			Devices.ForEach(x => x.NamedNodeAdded += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel16, value, null);
			Devices.ForEach(x => x.NamedNodeAdded -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<string, INode>>> NamedNodeRemoved {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel17, value, null);
			Devices.ForEach(x => x.NamedNodeRemoved += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel17, value, null);
			Devices.ForEach(x => x.NamedNodeRemoved -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> NodeLinked {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel18, value, null);
			Devices.ForEach(x => x.NodeLinked += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel18, value, null);
			Devices.ForEach(x => x.NodeLinked -= value);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeMoved {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel19, value, null);
			Devices.ForEach(x => x.NodeMoved += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel19, value, null);
			Devices.ForEach(x => x.NodeMoved -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>> NodePathLinked {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel20, value, null);
			Devices.ForEach(x => x.NodePathLinked += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel20, value, null);
			Devices.ForEach(x => x.NodePathLinked -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>> NodePathUnlinked {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel21, value, null);
			Devices.ForEach(x => x.NodePathUnlinked += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel21, value, null);
			Devices.ForEach(x => x.NodePathUnlinked -= value);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, INode>>> NodeTargetsChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel22, value, null);
			Devices.ForEach(x => x.NodeTargetsChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel22, value, null);
			Devices.ForEach(x => x.NodeTargetsChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode, INode>>> LinkChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel23, value, null);
			Devices.ForEach(x => x.LinkChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel23, value, null);
			Devices.ForEach(x => x.LinkChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkAdded {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel24, value, null);
			Devices.ForEach(x => x.LinkAdded += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel24, value, null);
			Devices.ForEach(x => x.LinkAdded -= value);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, INode>>> LinkUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel25, value, null);
			Devices.ForEach(x => x.LinkUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel25, value, null);
			Devices.ForEach(x => x.LinkUpdated -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkRemoved {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel26, value, null);
			Devices.ForEach(x => x.LinkRemoved += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel26, value, null);
			Devices.ForEach(x => x.LinkRemoved -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkSet {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel27, value, null);
			Devices.ForEach(x => x.LinkSet += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel27, value, null);
			Devices.ForEach(x => x.LinkSet -= value);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeStateChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel28, value, null);
			Devices.ForEach(x => x.NodeStateChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel28, value, null);
			Devices.ForEach(x => x.NodeStateChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel29, value, null);
			Devices.ForEach(x => x.NodeUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel29, value, null);
			Devices.ForEach(x => x.NodeUpdated -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeRefreshed {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel30, value, null);
			Devices.ForEach(x => x.NodeRefreshed += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel30, value, null);
			Devices.ForEach(x => x.NodeRefreshed -= value);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, NodeInfo>>> EntryChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel31, value, null);
			Devices.ForEach(x => x.EntryChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel31, value, null);
			Devices.ForEach(x => x.EntryChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>> EntryUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel33, value, null);
			Devices.ForEach(x => x.EntryUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel33, value, null);
			Devices.ForEach(x => x.EntryUpdated -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeStored {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel35, value, null);
			Devices.ForEach(x => x.NodeStored += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel35, value, null);
			Devices.ForEach(x => x.NodeStored -= value);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>> PropertyStored {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel36, value, null);
			Devices.ForEach(x => x.PropertyStored += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel36, value, null);
			Devices.ForEach(x => x.PropertyStored -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> PropertyUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel37, value, null);
			Devices.ForEach(x => x.PropertyUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel37, value, null);
			Devices.ForEach(x => x.PropertyUpdated -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeLoaded {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel38, value, null);
			Devices.ForEach(x => x.NodeLoaded += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel38, value, null);
			Devices.ForEach(x => x.NodeLoaded -= value);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, string>>> NameChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel57, value, null);
			Devices.ForEach(x => x.NameChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel57, value, null);
			Devices.ForEach(x => x.NameChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> NamedValueChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel58, value, null);
			Devices.ForEach(x => x.NamedValueChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel58, value, null);
			Devices.ForEach(x => x.NamedValueChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> NamedValueUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel59, value, null);
			Devices.ForEach(x => x.NamedValueUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel59, value, null);
			Devices.ForEach(x => x.NamedValueUpdated -= value);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, string, object>>> NamedValueSet {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel60, value, null);
			Devices.ForEach(x => x.NamedValueSet += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel60, value, null);
			Devices.ForEach(x => x.NamedValueSet -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> NamedValueStored {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel61, value, null);
			Devices.ForEach(x => x.NamedValueStored += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel61, value, null);
			Devices.ForEach(x => x.NamedValueStored -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, string>>> NameUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel62, value, null);
			Devices.ForEach(x => x.NameUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel62, value, null);
			Devices.ForEach(x => x.NameUpdated -= value);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, FileTimes>>> ExtentChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel39, value, null);
			Devices.ForEach(x => x.ExtentChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel39, value, null);
			Devices.ForEach(x => x.ExtentChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> ExtentUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel40, value, null);
			Devices.ForEach(x => x.ExtentUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel40, value, null);
			Devices.ForEach(x => x.ExtentUpdated -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<INode>> NodeSynced {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel41, value, null);
			Devices.ForEach(x => x.NodeSynced += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel41, value, null);
			Devices.ForEach(x => x.NodeSynced -= value);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeImported {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel42, value, null);
			Devices.ForEach(x => x.NodeImported += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel42, value, null);
			Devices.ForEach(x => x.NodeImported -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, long>>> SizeChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel43, value, null);
			Devices.ForEach(x => x.SizeChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel43, value, null);
			Devices.ForEach(x => x.SizeChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, long>>> SizeUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel44, value, null);
			Devices.ForEach(x => x.SizeUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel44, value, null);
			Devices.ForEach(x => x.SizeUpdated -= value);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeExported {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel45, value, null);
			Devices.ForEach(x => x.NodeExported += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel45, value, null);
			Devices.ForEach(x => x.NodeExported -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> TimeChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel46, value, null);
			Devices.ForEach(x => x.TimeChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel46, value, null);
			Devices.ForEach(x => x.TimeChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> TimeUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel47, value, null);
			Devices.ForEach(x => x.TimeUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel47, value, null);
			Devices.ForEach(x => x.TimeUpdated -= value);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeReset {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel48, value, null);
			Devices.ForEach(x => x.NodeReset += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel48, value, null);
			Devices.ForEach(x => x.NodeReset -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> AttributeChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel49, value, null);
			Devices.ForEach(x => x.AttributeChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel49, value, null);
			Devices.ForEach(x => x.AttributeChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> AttributeUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel50, value, null);
			Devices.ForEach(x => x.AttributeUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel50, value, null);
			Devices.ForEach(x => x.AttributeUpdated -= value);
		}
	}

	public event EventHandler<CompletableItem<INode>> NodeRenewed {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel51, value, null);
			Devices.ForEach(x => x.NodeRenewed += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel51, value, null);
			Devices.ForEach(x => x.NodeRenewed -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> ChildrenChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel52, value, null);
			Devices.ForEach(x => x.ChildrenChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel52, value, null);
			Devices.ForEach(x => x.ChildrenChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> ChildrenUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel53, value, null);
			Devices.ForEach(x => x.ChildrenUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel53, value, null);
			Devices.ForEach(x => x.ChildrenUpdated -= value);
		}
	}

	public event EventHandler<CompletableItem<Tuple<INode, AccessOptions>>> OwnerChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel54, value, null);
			Devices.ForEach(x => x.OwnerChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel54, value, null);
			Devices.ForEach(x => x.OwnerChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> OwnerDetailsChanged {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel55, value, null);
			Devices.ForEach(x => x.OwnerDetailsChanged += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel55, value, null);
			Devices.ForEach(x => x.OwnerDetailsChanged -= value);
		}
	}

	public event EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> OwnerDetailsUpdated {
		add {
			_handlers.AddHandler(SentinelRegistry.Sentinel56, value, null);
			Devices.ForEach(x => x.OwnerDetailsUpdated += value);
		}
		remove {
			_handlers.RemoveHandler(SentinelRegistry.Sentinel56, value, null);
			Devices.ForEach(x => x.OwnerDetailsUpdated -= value);
		}
	}

	/// <summary>
	/// Typed form of SelectNodes, with the same grouping by protocol name and the same result
	/// order.
	/// </summary>
	public IEnumerable<TNode> SelectNodes<TNode>(IEnumerable<INodePath> paths) where TNode : class, INode {
		IEnumerable<INodePath> p = paths;
		Func<INodePath, string> f = x => x.ProtocolName;
		return p.GroupBy(f).SelectMany(x => ((INodeResolver)Resolver.FindProvider(x.Key)).SelectNodes<TNode>(x)).ToArray();
	}

	public TNode SelectNode<TNode>(INodePath path) where TNode : class, INode
		{ return ((INodeResolver)Resolver.FindProviderForPath(path)).SelectNode<TNode>(path); }

	/// <summary>
	/// Does nothing; the inner tree is refreshed only once, in BuildDocument.
	/// </summary>
	public void Refresh() { }

	/// <summary>
	/// Passes the query to the inner tree only; Resolver and the tracked devices are left
	/// unchanged.
	/// </summary>
	public void AttachResolver(INodeQuery resolver) => ((IScriptContext)_inner).AttachResolver(resolver);

	/// <summary>
	/// The inner tree sees the new query first. The query is then merged into the current Resolver
	/// and installed through SetResolver, which rewires handlers for providers that appear or
	/// vanish.
	/// </summary>
	public void ApplyResolver(INodeQuery resolver) {
		((IScriptContext)_inner).ApplyResolver(resolver);
		INodeQuery combined = Resolver.Combine(resolver);
		SetResolver(combined);
	}

	public INodeQuery GetResolver() => Resolver;

	/// <summary>
	/// Follows the same order as ApplyResolver, except the current Resolver is rewritten by the
	/// caller's function instead of merged.
	/// </summary>
	public void TransformResolver(Func<INodeQuery, INodeQuery> transform) {
		((IScriptContext)_inner).TransformResolver(transform);
		INodeQuery transformed = Resolver.Transform(transform);
		SetResolver(transformed);
	}

	/// <summary>
	/// DenyCreate consults these extents when deciding whether to allow a create under the root.
	/// </summary>
	public NodeCache GetExtents() => ((IScriptContext)_inner).GetExtents();

	/// <summary>
	/// Creates a fresh resolver holder, an empty device snapshot and an empty registry. Both
	/// constructors call it before anything touches _resolver, _devices or _handlers.
	/// </summary>
	private void Initialize() {
		_resolver = new ValueHolder<INodeQuery>((INodeQuery)null);
		_nameGenerator = new ProtocolNameGenerator();
		_devices = new ValueHolder<IEnumerable<IDocumentEvents>>(Enumerable.Empty<IDocumentEvents>());
		_handlers = new HandlerRegistry();
		_disposed = false;
	}

	/// <summary>
	/// Devices are diffed against the old snapshot first. Next, the new query is pushed to each
	/// IScriptContext provider, and only then does Resolver switch. During ForwardResolver this
	/// node still routes through the previous query.
	/// </summary>
	private void SetResolver(INodeQuery resolver) {
		UpdateDevices(resolver);
		ForwardResolver(resolver);
		_resolver.Set(resolver);
	}

	/// <summary>
	/// Each provider that also implements IScriptContext receives the whole combined query, not
	/// just its own part.
	/// </summary>
	private void ForwardResolver(INodeQuery resolver) {
		resolver.GetProviders().OfType<IScriptContext>().ForEach(x => x.ApplyResolver(resolver));
	}

	/// <summary>
	/// Diffs old and new devices with NodeComparer. Example: old {A, B} and new {B, C} means C gets
	/// every stored handler, A loses them, and B is left alone so it is not subscribed twice. The
	/// new array becomes the snapshot that the event accessors iterate.
	/// </summary>
	private void UpdateDevices(INodeQuery resolver) {
		IEnumerable<IDocumentEvents> current = Devices;
		IDocumentEvents[] updated = resolver.GetProviders().OfType<IDocumentEvents>().ToArray();
		IEnumerable<IDocumentEvents> added = updated.Except(current, new NodeComparer<IDocumentEvents>());
		AttachHandlers(added);
		IEnumerable<IDocumentEvents> removed = current.Except(updated, new NodeComparer<IDocumentEvents>());
		DetachHandlers(removed);
		_devices.Set(updated);
	}

	private void AttachHandlers(IEnumerable<IDocumentEvents> devices) {
		// Materializes the lazy Except result once so Any and ForEach do not run it twice. An
		// empty set returns before the registry is read.
		IDocumentEvents[] array = devices as IDocumentEvents[] ?? devices.ToArray();
		if (!array.Any()) return;
		IEnumerable<KeyValuePair<object, Delegate>> entries = _handlers.GetEntries();
		array.ForEach(x => x.AttachEventHandlers(entries));
	}

	private void DetachHandlers(IEnumerable<IDocumentEvents> devices) {
		// Mirror of AttachHandlers, detaching the same stored entries.
		IDocumentEvents[] array = devices as IDocumentEvents[] ?? devices.ToArray();
		if (!array.Any()) return;
		IEnumerable<KeyValuePair<object, Delegate>> entries = _handlers.GetEntries();
		array.ForEach(x => x.DetachEventHandlers(entries));
	}

	/// <summary>
	/// Builds the inner tree in stages: a RAM tree named by the protocol, an optional write policy,
	/// and one link per provider under the root. The result is then wrapped read-only and placed
	/// inside a PathRoutingProvider.
	/// </summary>
	private void BuildDocument() {
		_inner = new RamFileSystem(this.DetachedName2);
		((IScriptContext)_inner).Refresh();
		// The policy wrap happens before linking, so LinkProviders takes the root from the
		// possibly wrapped tree.
		ApplyReadOnlyPolicy();
		LinkProviders(_inner.GetRoot(), Resolver.GetProviders());
		// This wrap happens after linking, so all links exist before the tree is wrapped
		// read-only.
		_inner = new PathRoutingProvider(_inner.WrapReadOnly());
	}

	private void ApplyReadOnlyPolicy() {
		// With the flag off, no policy wrapper is added and _inner stays the plain RAM tree.
		if (!Options.IsEnabled) return;
		// Each rule returns true to deny. Delete is denied except on mount contexts, and setting
		// content is denied except on mount points. Creating links or folders is never denied. The
		// lambdas call SelectNode only when invoked, so they route through whatever Resolver holds
		// at that moment, not the one present at build time.
		ReadOnlyFileSystem2.ReadOnlyPolicy policy = new ReadOnlyFileSystem2.ReadOnlyPolicy {
			DenyCreate = DenyCreate,
			DenyDelete = path => !IsMountPath(path),
			DenyCreateLink = () => false,
			DenyCreateFolder = () => false,
			DenySetContent = (path, info) => !SelectNode(path).IsMountPoint
		};
		_inner = _inner.WrapWithSettings(policy);
	}

	/// <summary>
	/// Looks the node up through Resolver at call time, then tests it for a mount context.
	/// </summary>
	private bool IsMountPath(INodePath path) => SelectNode(path).IsMountContext();

	/// <summary>
	/// Aggregate returns the seed root at every step, so each provider's link is a direct child of
	/// root rather than nested under the previous link. Example: providers named C and D give root
	/// two link nodes, C and D, each with its provider's root as the link target. The aggregate
	/// result is discarded.
	/// </summary>
	private void LinkProviders(IGroupNode root, IEnumerable<IDocument> providers) {
		// Links are created through the root's own provider, not through Resolver.
		IDocument linkTarget = root.Provider;
		providers.Aggregate(root, (parent, provider) => {
			NodeAttributeStore attributes = new NodeAttributeStore();
			attributes.Set("Extended property - link node target", provider.GetRoot());
			linkTarget.CreateTextNode(provider.DetachedName2, parent, attributes).Create();
			return parent;
		});
	}

	/// <summary>
	/// Builds one link file system per drive. Each is named by the first character of the drive
	/// name and rooted at the full name, so "C:\" gives protocol "C". Their roots then become the
	/// children of a read-only RAM tree named RootName.
	/// </summary>
	private static void EnsureSharedNodes() {
		DriveInfo[] drives = DriveInfo.GetDrives();
		VfsLinkFileSystem[] driveSystems = drives.Select(x => VfsLinkFileSystem.CreateWithDefaultStore(x.Name.First().ToString(), x.Name)).ToArray();
		IDocumentEvents thisPc = new RamFileSystem(RootName, driveSystems.Select(x => x.GetRoot()).Cast<INode>().ToArray()).WrapReadOnly();
		// The predicate is true only while the holder is empty. The first tree stored is kept, and
		// trees built by later calls are discarded.
		_sharedNodes.SetIf(thisPc, (current, candidate) => current == null);
	}

	/// <summary>
	/// Any mount point or mount context is allowed. Under the root, a parent path is allowed only
	/// if the extents already contain it, and every path outside the root is allowed.
	/// </summary>
	private bool DenyCreate(INodePath path, INode node) {
		// Called through the policy's DenyCreate, so the final result is inverted: true means the
		// create is refused.
		bool allowed;
		// Example: a plain node under the root whose path is not in GetExtents gives allowed
		// false, so the create is denied. The same node at a path outside the root is allowed.
		if (node.IsMountPoint || node.IsMountContext()) allowed = true;
		else if (path.IsChildOf(GetRoot().FullPath)) allowed = GetExtents().ContainsPath(path);
		else allowed = true;
		return !allowed;
	}

}
