/*
 * Event raisers copy a handler field into a local and, when it is not null, invoke it with this
 * document as sender; each raiser reads exactly one handler field. The helpers resolve paths by
 * folding their segments through ResolveOrCreateEntry, starting from an AccessRequest over
 * GetRoot(). RunDeferredOperation attaches the root only once, and only after isInitialized is
 * set; before that, and after a failure, it queues itself again through lifetime. CanUseFileSystem
 * gates every flush and update sent to defaultNodeFactory. Dispose(true) flushes pending changes
 * before it disposes lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal abstract partial class EventSourceBase : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver, IDocumentVisitor, IScriptContext, IEquatable<EventSourceBase>
{
	protected virtual void OnNodePathUpdated(ValueChangedEventArgs<Tuple<INode, INodePath>> args)
	{
		// The field is copied to a local before the null check, so a handler removed on another
		// thread between the check and the call cannot cause a null invocation. The same pattern
		// is used by every raiser below.
		var handler = this.propertyAddedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodePathRenamed(ValueChangedEventArgs<Tuple<INode, INodePath>> args)
	{
		var handler = this.modeChangedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodePairLinked(CompletableItem<Tuple<INode, INode>> args)
	{
		var handler = this.nodesMergedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnPathNodePairMoved(ValueChangedEventArgs<Tuple<INodePath, INode, INode>> args)
	{
		var handler = this.nodesConcatenatedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodePairMoved(ValueChangedEventArgs<Tuple<INode, INode>> args)
	{
		var handler = this.linkUpdatedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeRemoved(CompletableItem<INode> args)
	{
		var handler = this.itemAddedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeDeleted(ValueChangedEventArgs<INode> args)
	{
		var handler = this.itemRemovedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeCreated(ValueChangedEventArgs<INode> args)
	{
		var handler = this.itemClearedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeLinkChanged(CompletableItem<Tuple<INode, NodeInfo>> args)
	{
		var handler = this.keyAddedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeLinkUpdated(ValueChangedEventArgs<Tuple<INode, NodeInfo>> args)
	{
		var handler = this.keyRemovedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeLocked(ValueChangedEventArgs<INode> args)
	{
		var handler = this.nodeWrittenHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeKeyChanged(CompletableItem<Tuple<INode, NodeAttributes>> args)
	{
		var handler = this.attributeReadHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeKeyUpdated(ValueChangedEventArgs<Tuple<INode, NodeAttributes>> args)
	{
		var handler = this.attributeChangedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeUnlocked(ValueChangedEventArgs<INode> args)
	{
		var handler = this.nodeTruncatedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeModeChanged(CompletableItem<Tuple<INode, FileTimes>> args)
	{
		var handler = this.nodeOwnerHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeModeUpdated(ValueChangedEventArgs<Tuple<INode, FileTimes>> args)
	{
		var handler = this.nodeOwnerChangedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeFlagged(ValueChangedEventArgs<INode> args)
	{
		var handler = this.evictedHandlers;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeCleared(CompletableItem<INode> args)
	{
		var handler = this.nodeRefreshedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeSizeChanged(ValueChangedEventArgs<Tuple<INode, long>> args)
	{
		var handler = this.expiringHandlers;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeSizeUpdated(ValueChangedEventArgs<Tuple<INode, long>> args)
	{
		var handler = this.refreshedHandlers;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeTouched(CompletableItem<INode> args)
	{
		var handler = this.itemClearedHandler2;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeChildrenChanged(ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>> args)
	{
		var handler = this.childrenSortedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeChildrenUpdated(ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>> args)
	{
		var handler = this.childrenFilteredHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeAttributeChanged(CompletableItem<Tuple<INode, AccessOptions>> args)
	{
		var handler = this.itemRenamedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeAttributeLinkChanged(ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>> args)
	{
		var handler = this.itemChangingHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeAttributeLinkUpdated(ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>> args)
	{
		var handler = this.itemChangedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeKeyAdded(ValueChangedEventArgs<Tuple<INode, NodeAttributes>> args)
	{
		var handler = this.kindChangedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeKeyRemoved(ValueChangedEventArgs<Tuple<INode, NodeAttributes>> args)
	{
		var handler = this.kindUpdatedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodePairRenamed(CompletableItem<Tuple<INode, INode>> args)
	{
		var handler = this.nodesSyncedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodePairReplaced(ValueChangedEventArgs<Tuple<INode, INode>> args)
	{
		var handler = this.nodeLockedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodePairSwapped(ValueChangedEventArgs<Tuple<INode, INode>> args)
	{
		var handler = this.itemUpdatedHandler;
		if (handler != null) handler(this, args);
	}

	/// <summary>
	/// The base returns null for any node and name; overrides provide the real reads.
	/// </summary>
	protected virtual object ReadNodeValue(INode node, string name) => null;

	/// <summary>
	/// The base returns NoValue, not the defaultValue argument; overrides decide how defaultValue
	/// is used.
	/// </summary>
	protected virtual object ReadNodeValueOrDefault(INode node, string name, object defaultValue) => NoValue;

	protected virtual void OnNodeNameChanged(CompletableItem<Tuple<INode, string>> args)
	{
		var handler = this.childRenamedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeNameTagChanged(ValueChangedEventArgs<Tuple<INode, string, object>> args)
	{
		var handler = this.propertyTouchedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeNameTagUpdated(ValueChangedEventArgs<Tuple<INode, string, object>> args)
	{
		var handler = this.propertyUpdatedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeNameTagAdded(CompletableItem<Tuple<INode, string, object>> args)
	{
		var handler = this.propertySetHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeNameTagRemoved(ValueChangedEventArgs<Tuple<INode, string, object>> args)
	{
		var handler = errorRaisedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeNameUpdated(ValueChangedEventArgs<Tuple<INode, string>> args)
	{
		var handler = this.messageHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void Dispose(bool disposing)
	{
		// When called with false, as from a finalizer, nothing is touched.
		if (!disposing)
		{
			return;
		}

		// Pending changes are flushed through the factory first, and lifetime is disposed after
		// that.
		FlushPendingChanges();
		this.lifetime.Dispose();
	}

	protected virtual void OnNodeTrimmed(CompletableItem<INode> args)
	{
		var handler = this.clearedHandlers;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeModeRemoved(ValueChangedEventArgs<Tuple<INode, FileTimes>> args)
	{
		var handler = this.attributesUpdatedHandler;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeFlagCleared(CompletableItem<INode> args)
	{
		var handler = this.itemAddedBacking;
		if (handler != null) handler(this, args);
	}

	protected virtual void OnNodeModeAdded(ValueChangedEventArgs<Tuple<INode, FileTimes>> args)
	{
		var handler = this.attributesChangedHandler;
		if (handler != null) handler(this, args);
	}

	private IEnumerable<T> CastNodes<T>(IEnumerable<INode> nodes) where T : class, INode
	{
		// Cast is lazy, so an element of the wrong type throws InvalidCastException only when the
		// result is enumerated.
		return nodes.Cast<T>();
	}

	private IEnumerable<T> CastNodesToList<T>(IEnumerable<INode> nodes) where T : class, INode
	{
		// ToList forces the cast now, so a wrong element type throws here and later changes to the
		// source do not show in the result.
		return nodes.Cast<T>().ToList();
	}

	private bool IsNodeAccessible(INode node)
	{
		// For a node from another volume, the question goes to the document the factory returns
		// for that node and its provider. A node from this volume counts as accessible only if it
		// is a directory.
		if (!BelongsToVolume(node)) return ((INodeResolver)GetNodeContext(node)).HasNode(node);
		return IsDirectory(node);
	}

	private INode GetNodeForPath(INodePath path)
	{
		// With options.bma set, no lookup is done and the caller gets null.
		if (this.options.bma) return null;
		return NodeStore.ppr(path);
	}

	private bool IsPathAccessible(INodePath path)
	{
		// A path that nodeStore.ppt rejects is decided by nodeFilter; any other path is accepted.
		if (!this.nodeStore.ppt(path)) return this.nodeFilter(path);
		return true;
	}

	private bool IsPathOutsideNode(INodePath path, INode node)
	{
		// A node from another volume is never reported as outside the path.
		if (!BelongsToVolume(node))
		{
			return false;
		}

		// A node from this volume is outside the path unless its parent sits
		// at exactly that path; with no parent it always is.
		if (node.Parent != null) return path != node.Parent.FullPath;
		return true;
	}

	private IDocument GetNodeContext(INode node) => this.defaultNodeFactory.wie(node, node.Provider);

	private INode BuildNodeFromPath(INodePath path)
	{
		// The first segment is skipped because the fold already starts at GetRoot(). For segments
		// [s0, s1, s2], ResolveOrCreateEntry runs on (seed, s1), then on that result and s2, and
		// OwnerOfWrapper maps the final AccessRequest to the returned node.
		IEnumerable<string> segments = ((IEnumerable<string>)path).Skip(1);
		AccessRequest seed = new AccessRequest(GetRoot(), false);
		Func<AccessRequest, string, AccessRequest> accumulator = CreatePathAccumulator();
		return segments.Aggregate<string, AccessRequest, IGroupNode>(seed, accumulator, CachedDelegates.Instance.OwnerOfWrapper);
	}

	private bool CanUseFileSystem()
	{
		// When the factory's tfm flag is set, Options.bmd decides; otherwise file-system use is
		// allowed.
		if (this.defaultNodeFactory.tfm) return Options.bmd;
		return true;
	}

	private void FlushPendingChanges()
	{
		if (!CanUseFileSystem()) return;
		// Nothing is flushed when CanUseFileSystem is false.
		this.defaultNodeFactory.wik(this.DetachedName2);
	}

	private void RunDeferredOperation()
	{
		// state carries this document and, once resolved, the root, for the per-child
		// CreateIfMissing callback.
		DeferredActionState state = new DeferredActionState();
		state.usb = this;
		// Before initialization the method queues itself through lifetime.aiw and returns without
		// attaching anything.
		if (!this.isInitialized)
		{
			this.lifetime.aiw(new Action(RunDeferredOperation));
			return;
		}

		// rootInitialized makes the attach one-shot: once set, later deferred
		// calls return without attaching the root again.
		if (this.rootInitialized) return;
		this.rootInitialized = true;
		try
		{
			state.Options = GetRoot();
			AttachAndNotify(state.Options, RootNode);
			// Each entry of children is passed to state.CreateIfMissing with state.Options holding
			// the root.
			this.children.ForEach(new Action<INode>(state.CreateIfMissing));
			if (this.options.bmc)
			{
				// Only when options.bmc is set are all nodes reset after the root is attached.
				ResetAllNodes();
			}
		}
		catch (Exception ex)
		{
			// On failure the one-shot flag is cleared and the operation is queued again, so a
			// later run retries the attach. The caught exception becomes the inner exception of
			// the thrown FileSystemException.
			this.rootInitialized = false;
			this.lifetime.aiw(new Action(RunDeferredOperation));
			throw new Rebex.IO.FileSystem.FileSystemException(RootInitFailedMessage, ex);
		}
	}

	private bool IsSpecialPath(INodePath path)
	{
		// Scopes are tried in the order tmz, tmy, tna, and the check stops at the first one for
		// which a node exists.
		if (MatchesPathFlag(path, SearchScope.tmz)) return true;
		if (MatchesPathFlag(path, SearchScope.tmy)) return true;
		return MatchesPathFlag(path, SearchScope.tna);
	}

	private bool MatchesPathFlag(INodePath path, SearchScope scope)
	{
		// A probe node for the path and scope is built with this document as provider, and only
		// its existence is tested.
		DetachedNode3 node = new DetachedNode3(path, scope) { Provider = this };
		return this.HasNode(node);
	}

	private bool ShouldIncludePath(INodePath path)
	{
		AccessChecker checker = new AccessChecker();
		checker.Owner = this;
		checker.Path = path.vbo;
		IGroupNode root = GetRoot();
		// This uses the same fold as BuildNodeFromPath, but over the segments of path.vcb. It ends
		// in checker.CanAccess, which was given this document and path.vbo.
		return PathUtil.EnumerateSegments(path.vcb).Skip(1).Aggregate<string, AccessRequest, bool>(new AccessRequest(root, false), CreatePathAccumulator(), new Func<AccessRequest, bool>(checker.CanAccess));
	}

	private Func<AccessRequest, string, AccessRequest> CreatePathAccumulator() => new Func<AccessRequest, string, AccessRequest>(ResolveOrCreateEntry);

	private void RunInFileSystemContext(Action action)
	{
		// Inside a running operation context the action goes to lifetime.aiv; otherwise it goes to
		// lifetime.aix with false.
		if (Rebex.IO.FileSystem.Internal.FspOperationContext.RunningInContext)
		{
			this.lifetime.aiv(action);
			return;
		}

		this.lifetime.aix(action, false);
	}

	private void NotifyNodeOwner(INode node, IDocumentEvents owner)
	{
		// A null owner is skipped, and nodes that do not implement IPipeline are left alone.
		if (owner == null) return;
		IPipeline pipeline = node as IPipeline;
		if (pipeline != null) pipeline.Apply(owner);
	}

	private bool MatchesRootPath(INodePath path)
	{
		return ProtocolRoot.Equals(path);
	}

	private bool AddNodeFromName(string name, IGroupNode parent, SearchScope scope)
	{
		// A node object is built from scope, name and parent with a fresh attribute store, and the
		// result is whether this document has it.
		INode node = sqn(scope, name, parent, new NodeAttributeStore());
		return this.HasNode(node);
	}

	private void ValidateNode(INode node)
	{
		// A null node throws ArgumentNullException naming the node parameter.
		if (node == null)
		{
			throw new ArgumentNullException(nameof(node));
		}
	}

	private void EnsureNodeNotNull(INode node)
	{
		if (node == null)
		{
			throw new ArgumentNullException(nameof(node));
		}
	}

	private void AttachAndNotify(IGroupNode group, IDocumentEvents events)
	{
		// The group node is handed the events owner first; the events are then registered with a
		// flush.
		NotifyNodeOwner(group, events);
		NotifyIfNotNull(events);
	}

	private void NotifyIfNotNull(IDocumentEvents events)
	{
		if (events == null) return;
		// Passing true makes pending changes flush before the events are handed to the factory.
		ApplyNodeUpdate(events, true);
	}

	private void ApplyNodeUpdate(IDocumentEvents events, bool flush = false)
	{
		// When CanUseFileSystem is false, both the flush and the wij call are skipped.
		if (!CanUseFileSystem()) return;
		if (flush)
		{
			FlushPendingChanges();
		}

		this.defaultNodeFactory.wij(this.DetachedName2, events);
	}
}
