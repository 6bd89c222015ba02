/*
 * Part of ObservableSource that exposes node events and the public node operations: create,
 * detach, adopt checks, child listing, extraction, length and attributes. Each node operation
 * fills a small per-call state object and passes its methods, together with delegates cached in
 * static fields and this source's raise methods, to NodeOperation.Create, then runs the result
 * with Execute(this). Path overloads first turn a path into a node with ResolveWithContext, or
 * resolve aliases, or hand the call to the provider that activeOwner returns for paths this root
 * does not own.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NodeChangeHandler = System.EventHandler<ChangeArgs<System.Tuple<VfsNode, AccessOptions, FileContent>>>;

internal abstract partial class ObservableSource : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource> {

	/// <summary>
	/// Lock-free subscription: the current delegate is combined with the new handler, and
	/// CompareExchange stores the result only if addedHandler still holds the value that was read.
	/// If another thread changed the field first, the loop retries with the newer value, so no
	/// concurrent subscription is lost.
	/// </summary>
	public event NodeChangeHandler NodeAdded {
		add {
			var current = addedHandler;
			NodeChangeHandler previous;
			do {
				previous = current;
				var combined = ( NodeChangeHandler ) Delegate.Combine( previous, value );
				current = Interlocked.CompareExchange( ref addedHandler, combined, previous );
			} while (!ReferenceEquals( current, previous ));
		}
		remove {
			var current = addedHandler;
			NodeChangeHandler previous;
			do {
				previous = current;
				var reduced = ( NodeChangeHandler ) Delegate.Remove( previous, value );
				current = Interlocked.CompareExchange( ref addedHandler, reduced, previous );
			} while (!ReferenceEquals( current, previous ));
		}
	}

	/// <summary>
	/// Uses the same compare-and-swap retry loop as NodeAdded, but on the nodeAccessSet field.
	/// Removing the only handler leaves the field null.
	/// </summary>
	public event NodeChangeHandler NodeRemoved {
		add {
			var current = nodeAccessSet;
			NodeChangeHandler previous;
			do {
				previous = current;
				var combined = ( NodeChangeHandler ) Delegate.Combine( previous, value );
				current = Interlocked.CompareExchange( ref nodeAccessSet, combined, previous );
			} while (!ReferenceEquals( current, previous ));
		}
		remove {
			var current = nodeAccessSet;
			NodeChangeHandler previous;
			do {
				previous = current;
				var reduced = ( NodeChangeHandler ) Delegate.Remove( previous, value );
				current = Interlocked.CompareExchange( ref nodeAccessSet, reduced, previous );
			} while (!ReferenceEquals( current, previous ));
		}
	}

	public INodeInfo Children {
		// Computed on first read by GetFlags and kept in childCache for later reads.
		get { return childCache ?? (childCache = GetFlags()); }
	}

	public object Tag {
		// Tag reads and writes the syncRoot field directly.
		get => syncRoot;
		set => syncRoot = value;
	}

	public string Description {
		get => description;
		private set => description = value;
	}

	public virtual VfsNode Create( VfsNode parentNode, VfsNode childNode ) {
		var state = new CreateNodeState();
		state.owner = this;
		state.parent = parentNode;
		state.source = childNode;
		state.currentNode = null;
		// The operation runs against the mount source of the child, not the child itself. The
		// child is still what the ActivatableHolder wraps.
		state.target = VfsNodeExtensions.GetMountSource( state.source );
		Action resolve = state.Resolve;
		// Each ??= fills a static FuncCache field on first use, so later calls reuse the same
		// delegate instances.
		return NodeOperation.Create<VfsNode, VfsNode, VfsNode, VfsNode>(
			state.target,
			resolve,
			new ActivatableHolder<VfsNode>( state.source ),
			FuncCache.WrapNodeForward ??= FuncCache.Instance.WrapNodeValue,
			FuncCache.UnwrapNodeForward ??= FuncCache.Instance.UnwrapNodeValue,
			FuncCache.WrapNodeBackward ??= FuncCache.Instance.WrapNodeValueAlt,
			FuncCache.UnwrapNodeBackward ??= FuncCache.Instance.UnwrapNodeValueAlt,
			RaiseTermReplaced,
			RaiseTermAdded,
			RaiseTermRemoved,
			state.GetTargetNode,
			state.IsLinkNode ).Execute( this );
	}

	public virtual VfsNode Create( NodePath parentPath, VfsNode childNode ) {
		var state = new CreatePathState();
		state.owner = this;
		state.request = parentPath;
		// The root has no parent, so it can never serve as the parent path.
		if (state.request.IsRoot) throw new ArgumentException( "parentPath" );
		var alias = Backend.ResolveAliasPath( state.request );
		// For an aliased path, the call restarts with the resolved path. All of the checks below
		// then run again on that path.
		if (alias.Item1) return Create( alias.Item2, childNode );
		// Paths that belong to another provider are forwarded unchanged, including the root check
		// already passed.
		if (!IsOwnedByRoot( state.request )) return activeOwner.GetProvider( state.request ).Create( state.request, childNode );
		if (IsPathOutsideNode( state.request, childNode )) throw new Rebex.IO.FileSystem.FileSystemException( "parentPath and childNode.Parent.Path does not match!" );
		state.resolvedNode = null;
		// ResolveOrCreate runs inside both FspOperationContext scopes. It stores the parent node
		// in state.resolvedNode, which the node overload then receives.
		using (Rebex.IO.FileSystem.Internal.FspOperationContext.Begin())
		using (Rebex.IO.FileSystem.Internal.FspOperationContext.CreateWithoutThrow()) {
			NodeOperation.RunInContext<VfsNode>( this, state.ResolveOrCreate );
		}
		return Create( state.resolvedNode, childNode );
	}

	public virtual VfsNode DetachByPath( NodePath path ) {
		var node = ResolveWithContext( path );
		return DetachNode( node );
	}

	public virtual VfsNode DetachNode( VfsNode node ) {
		var state = new DetachNodeState();
		state.owner = this;
		state.node = node;
		return NodeOperation.Create<VfsNode, VfsNode, VfsNode, VfsNode>(
			state.node,
			state.Remove,
			new ActivatableHolder<VfsNode>( state.node ),
			FuncCache.WrapNodeFirst ??= FuncCache.Instance.WrapNodeValueTwo,
			FuncCache.UnwrapNodeFirst ??= FuncCache.Instance.UnwrapNodeValueTwo,
			FuncCache.WrapNodeSecond ??= FuncCache.Instance.WrapNodeValueThree,
			FuncCache.UnwrapNodeSecond ??= FuncCache.Instance.UnwrapNodeValueThree,
			RaiseTermBound,
			RaiseTermUnbound,
			RaiseTermDetached,
			RemoveRecursive,
			state.IsRemovable ).Execute( this );
	}

	public virtual bool CanAdoptNode( VfsNode node ) {
		var state = new CanAdoptState();
		state.owner = this;
		state.node = node;
		// false is the first argument here. The tuple wrappers carry a node together with a bool
		// flag, and the two selectors pull that flag back out.
		return NodeOperation.Create<VfsNode, Tuple<VfsNode, bool>, Tuple<VfsNode, bool>, bool>(
			false,
			state.Detach,
			new ActivatableHolder<VfsNode>( state.node ),
			state.WrapWithoutFlag,
			FuncCache.TupleFlagSelectorA ??= FuncCache.Instance.FlagOfFirstTuple,
			state.WrapWithFlag,
			FuncCache.TupleFlagSelectorB ??= FuncCache.Instance.FlagOfSecondTuple,
			RaiseTermChanged,
			RaiseTermFlagged,
			RaiseTermFlagCleared,
			state.CanDetach,
			null ).Execute( this );
	}

	public virtual bool CanAdoptPath( NodePath nodePath ) {
		if (nodePath.IsRoot) throw new ArgumentException( "nodePath" );
		// Unlike Create and ExtractNode, the resolved path (Item2) is used whether or not an alias
		// was found, and there is no recursion.
		var path = Backend.ResolveAliasPath( nodePath ).Item2;
		if (!IsOwnedByRoot( path )) return (( INodeQuery ) activeOwner.GetProvider( path )).CanAdoptPath( path );
		// Only the root path reaches the node-based check. Every other owned path is answered by
		// IsPathFiltered.
		if (!IsRootPath( path )) return IsPathFiltered( path );
		return CanAdoptNode( ( VfsNode ) Root() );
	}

	public virtual IEnumerable<T> GetChildrenByPath<T>( NodePath path, NodeKind kind = NodeKind.All ) where T : class, VfsNode {
		var node = ResolveWithContext( path );
		return GetChildren<T>( node, kind );
	}

	public virtual IEnumerable<T> GetChildren<T>( VfsNode node, NodeKind kind = NodeKind.All ) where T : class, VfsNode {
		var state = new GetChildrenState<T>();
		state.owner = this;
		state.node = node;
		state.mode = kind;
		IEnumerable<VfsNode> children = NodeOperation.Create<VfsNode, Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>, Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>, IEnumerable<VfsNode>>(
			null,
			state.Apply,
			new ActivatableHolder<VfsNode>( state.node ),
			state.CreateWithNoChildren,
			NodeEnumDelegates<T>.FirstSelector ??= NodeEnumDelegates<T>.Instance.SelectFirstChildren,
			state.CreateWithChildren,
			NodeEnumDelegates<T>.SecondSelector ??= NodeEnumDelegates<T>.Instance.SelectSecondChildren,
			RaiseTermMoved,
			RaiseTripleListAdded,
			RaiseTripleListSet,
			state.GetChildren,
			null ).Execute( this );
		// A null result becomes an empty list, so callers always get an enumerable.
		if (children == null) {
			children = new List<VfsNode>();
		}
		// With caching on, CastNodes is used; otherwise CastNodesToList is used. Which of them
		// copies the nodes is decided by those helpers.
		if (Options.UseCache) return CastNodes<T>( children );
		return CastNodesToList<T>( children );
	}

	public virtual VfsNode ExtractNode( NodePath nodePath ) {
		var state = new ExtractNodeState();
		state.Key = nodePath;
		state.Tree = this;
		if (state.Key.IsRoot) throw new ArgumentNullException( "nodePath" );
		// The ownership check comes before alias resolution here, which is the reverse of the
		// order in Create(NodePath, VfsNode).
		if (!IsOwnedByRoot( state.Key )) return (( INodeQuery ) activeOwner.GetProvider( state.Key )).ExtractNode( state.Key );
		var alias = Backend.ResolveAliasPath( state.Key );
		// An alias restarts extraction with the target path, which passes through the root and
		// ownership checks again.
		if (alias.Item1) return ExtractNode( alias.Item2 );
		state.Node = null;
		// The first argument is state.Node, which is null at this point. The action passed is a
		// no-op from FuncCache.
		return NodeOperation.Create<NodePath, Tuple<NodePath, VfsNode>, Tuple<NodePath, VfsNode>, VfsNode>(
			state.Node,
			FuncCache.ActionNoop ??= FuncCache.Instance.DoNothing,
			new ActivatableHolder<NodePath>( state.Key ),
			state.CreatePairWithStoredNode,
			FuncCache.TupleNodeFirstA ??= FuncCache.Instance.NodeOfFirstPair,
			state.CreatePairWithNode,
			FuncCache.TupleNodeFirstB ??= FuncCache.Instance.NodeOfSecondPair,
			RaiseLabelChanged,
			RaiseLabelAssigned,
			RaiseLabelCleared,
			state.ResolveNode,
			null ).Execute( this );
	}

	public virtual long GetLength( VfsNode node ) {
		var state = new GetLengthState();
		state.Tree = this;
		state.Node = node;
		// long.MinValue is given as the first argument. No real length can equal it, so it stands
		// apart from every measured value.
		return NodeOperation.Create<VfsNode, Tuple<VfsNode, long>, Tuple<VfsNode, long>, long>(
			long.MinValue,
			state.ClearEntry,
			new ActivatableHolder<VfsNode>( state.Node ),
			state.CreateMinimalPair,
			FuncCache.TupleLongSelectorA ??= FuncCache.Instance.LongOfFirstTuple,
			state.CreateOffsetPair,
			FuncCache.TupleLongSelectorB ??= FuncCache.Instance.LongOfSecondTuple,
			RaiseTermRenamed,
			RaiseCountChanged,
			RaiseCountSet,
			state.MeasureEntry,
			null ).Execute( this );
	}

	public virtual long GetLengthByPath( NodePath path ) {
		var node = ResolveWithContext( path );
		return GetLength( node );
	}

	public virtual NodeAttributes GetAttributes( VfsNode node ) {
		var state = new GetAttributesState();
		state.Tree = this;
		state.Node = node;
		// Attributes start as FileAttributes.Normal. This value is both the first argument and the
		// extent stored in the state.
		state.Extent = new NodeAttributes( System.IO.FileAttributes.Normal );
		return NodeOperation.Create<VfsNode, Tuple<VfsNode, NodeAttributes>, Tuple<VfsNode, NodeAttributes>, NodeAttributes>(
			state.Extent,
			state.RemoveEntry,
			new ActivatableHolder<VfsNode>( state.Node ),
			state.CreatePairWithExtent,
			FuncCache.TupleSizeSelectorA ??= FuncCache.Instance.SizeOfFirstTuple,
			state.CreatePairWithExtentValue,
			FuncCache.TupleSizeSelectorB ??= FuncCache.Instance.SizeOfSecondTuple,
			OnNodeRemoved,
			RaiseEntrySignaled,
			RaiseEntryToggled,
			state.GetExtent,
			null ).Execute( this );
	}

	public virtual NodeAttributes GetAttributesByPath( NodePath path ) {
		var node = ResolveWithContext( path );
		return GetAttributes( node );
	}
}
