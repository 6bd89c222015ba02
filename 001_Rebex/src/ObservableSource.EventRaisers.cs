/*
 * Combines virtual-file-system nodes by looking up delegates keyed by node kind, copies file
 * content for special nodes, and declares a long series of protected virtual raisers. Each raiser
 * forwards its argument object to one event delegate field, with this as the sender. In
 * DispatchCall the order is fixed: the property store is built from the source node, then the
 * child is created, validated and passed through GetOrCreateNode, and only then is the kind
 * operator looked up. InvokeWith applies GetOrCreateNode in the same way before its transform
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal abstract partial class ObservableSource: INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource> {
	/* Creates a child node for the target.
	 *
	 * If the target is not a root node, the node's provider joins
	 * the two nodes. Otherwise a child node is created, validated
	 * and passed to the operator registered for the node's kind.
	 */
	protected virtual VfsNode DispatchCall(VfsNode node, VfsNode target, ref VfsNode result) {
		// For a non-root target the provider's Join result is returned at once and result is left
		// untouched, so the caller keeps whatever value it passed by ref.
		if (!IsRootNode(target)) {
			return GetNodeProvider(node).Join(node, target);
		}
		
		// The properties come from the source node rather than the target, so the child's link
		// target is fixed at the moment it is created.
		PropertyStore properties = CreateFrame(node);
		result = CreateChildNode(node.Kind, node.Name, target as Attachment, properties);
		// Validation sees the freshly built child, but result is then reassigned, so both the ref
		// parameter and the operator end up with the node that GetOrCreateNode returned.
		ValidateNewNode(result);
		result = GetOrCreateNode(result);
		// binaryOperators must hold an entry for every node.Kind that reaches this line, otherwise
		// the dictionary lookup throws.
		return binaryOperators[node.Kind](node, result);
	}
	
	/* Copies the content of special nodes, otherwise returns the source. */
	protected virtual VfsNode ResolveOrSelf(VfsNode source, VfsNode target) {
		// Only a special source has its content copied. For any other node the target is ignored
		// and the source comes back as is.
		if (IsSpecialNode(source)) {
			return CopyResource(source, target);
		}
		
		return source;
	}
	
	/* Copies the file content of the source node into the target node. */
	protected virtual VfsNode CopyResource(VfsNode source, VfsNode target) {
		// The input is opened through the source provider's Read lookup and the output through the
		// target's Write content. The nested using blocks dispose the output stream first, then
		// its FileContent, then the input.
		using (System.IO.Stream input = source.Provider.Lookup(source, AccessOptions.Read).GetStream())
		using (FileContent content = target.OpenContent(AccessOptions.Write)) {
			using (System.IO.Stream output = content.GetStream()) {
				// Copy the data to the result
				input.CopyTo(output);
			}
		}
		
		// The source is returned, not the target, so ResolveOrSelf hands back the same node
		// whether or not a copy took place.
		return source;
	}
	
	/* Joins every child of the node with the given node. */
	protected virtual VfsNode ForEachApply(VfsNode node, VfsNode other) {
		// Children of every kind are listed through the node's own provider. Each child is joined
		// with other, the Join results are discarded, and the parent is returned.
		foreach (VfsNode child in node.Provider.GetChildren<VfsNode>(node, NodeKind.All)) {
			// Join the child
			Join(child, other);
		}
		
		return node;
	}
	
	/* Creates the property store for a new child node. */
	protected virtual PropertyStore CreateFrame(VfsNode node) {
		// A new store is made on each call, so children never share property state.
		PropertyStore properties = new PropertyStore();
		
		// When node.IsLink is false the link target is stored as null. When it is true, node must be
		// a DirectoryNode, because a failed as cast would throw NullReferenceException on ResolvedTarget.
		properties.Set(LinkTargetPropertyName, (!node.IsLink ? 0 : 1) != 0 ? (node as DirectoryNode).ResolvedTarget : null);
		
		return properties;
	}
	
	protected virtual VfsNode InvokeWith(VfsNode node, VfsNode other) {
		// The transform receives the node returned by GetOrCreateNode, not the argument the caller
		// passed.
		other = GetOrCreateNode(other);
		// nodeTransforms needs an entry for node.Kind; a missing kind throws on lookup.
		return nodeTransforms[node.Kind](node, other);
	}
	
	protected virtual VfsNode ReduceLeft(VfsNode left, VfsNode right) {
		// ReduceLeft, ReduceRight and ReduceBoth all call ReplaceNode with left and right in the
		// same order. They behave alike unless a subclass overrides one of them.
		return ReplaceNode(left, right);
	}
	
	
	protected virtual VfsNode ReduceRight(VfsNode left, VfsNode right) {
		return ReplaceNode(left, right);
	}
	
	protected virtual VfsNode ReduceBoth(VfsNode left, VfsNode right) {
		return ReplaceNode(left, right);
	}
	
	/* The Raise methods below raise the matching event.
	 *
	 * When overriding them, make sure to call the base type
	 * version so that the event handlers on this type are called.
	 */
	protected virtual void RaiseStateChanged(ActivatableHolder<object> args) {
		// The sender is always this. When nothing is subscribed the call does nothing, so raising
		// is harmless without listeners.
		changed?.Invoke(this, args);
	}
	
	protected virtual void RaiseItemAdded(ChangeArgs<Attachment> args) {
		// The added-item arguments go to the resolving delegate; the null check skips the call
		// when it has no subscribers.
		if (resolving != null) resolving(this, args);
	}
	
	protected virtual void RaiseItemRemoved(ChangeArgs<Attachment> args) {
		// The removed-item arguments go to the resolved delegate.
		resolved?.Invoke(this, args);
	}
	
	protected virtual void RaiseChildrenChanged(ActivatableHolder<System.Collections.Generic.IEnumerable<NodePath>> args) {
		childrenListed?.Invoke(this, args);
	}
	
	protected virtual void RaiseLinksAdded(ChangeArgs<System.Tuple<System.Collections.Generic.IEnumerable<NodePath>, System.Collections.Generic.IEnumerable<VfsNode>>> args) {
		// Link additions are delivered through childrenSorted, and link removals below through
		// batchChanged.
		if (childrenSorted != null) childrenSorted(this, args);
	}
	
	protected virtual void RaiseLinksRemoved(ChangeArgs<System.Tuple<System.Collections.Generic.IEnumerable<NodePath>, System.Collections.Generic.IEnumerable<VfsNode>>> args) {
		if (batchChanged != null) batchChanged(this, args);
	}
	
	protected virtual void RaiseLabelChanged(ActivatableHolder<NodePath> args) {
		keyAdded?.Invoke(this, args);
	}
	
	protected virtual void RaiseLabelAssigned(ChangeArgs<System.Tuple<NodePath, VfsNode>> args) {
		entryAdded?.Invoke(this, args);
	}
	
	protected virtual void RaiseLabelCleared(ChangeArgs<System.Tuple<NodePath, VfsNode>> args) {
		entryRemoved?.Invoke(this, args);
	}
	
	protected virtual void RaiseTermChanged(ActivatableHolder<VfsNode> args) {
		nodeAdded?.Invoke(this, args);
	}
	
	protected virtual void RaiseTermFlagged(ChangeArgs<System.Tuple<VfsNode, bool>> args) {
		if (nodeFlagChanging != null) nodeFlagChanging(this, args);
	}
	
	protected virtual void RaiseTermFlagCleared(ChangeArgs<System.Tuple<VfsNode, bool>> args) {
		nodeFlagChanged?.Invoke(this, args);
	}
	
	protected virtual void RaiseTermReplaced(ActivatableHolder<VfsNode> args) {
		nodeRemoving?.Invoke(this, args);
	}
	
	protected virtual void RaiseTermAdded(ChangeArgs<VfsNode> args) {
		// RaiseTermAdded invokes nodeRemoved and RaiseTermRemoved invokes itemAddedHandler, so
		// subscribers are reached through those fields.
		if (nodeRemoved != null) nodeRemoved(this, args);
	}
	
	protected virtual void RaiseTermRemoved(ChangeArgs<VfsNode> args) {
		itemAddedHandler?.Invoke(this, args);
	}
	
	protected virtual void RaiseNamedTermChanged(ActivatableHolder<System.Tuple<string, VfsNode>> args) {
		entryChangedHandler?.Invoke(this, args);
	}
	
	protected virtual void RaiseNamedTermSet(ChangeArgs<System.Tuple<string, VfsNode>> args) {
		entryRenamedHandler?.Invoke(this, args);
	}
	
	protected virtual void RaisePairChanged(ChangeArgs<System.Tuple<VfsNode, VfsNode>> args) {
		nodeLinked?.Invoke(this, args);
	}
	
	protected virtual void RaiseTermUpdated(ActivatableHolder<VfsNode> args) {
		itemRemovedHandler?.Invoke(this, args);
	}
	
	protected virtual void RaiseLabelledTermAdded(ChangeArgs<System.Tuple<VfsNode, NodePath>> args) {
		if (nodeLocated != null) nodeLocated(this, args);
	}
	
	protected virtual void RaiseLabelledTermRemoved(ChangeArgs<System.Tuple<VfsNode, NodePath>> args) {
		nodeRelocated?.Invoke(this, args);
	}
	
	protected virtual void RaisePairUpdated(ActivatableHolder<System.Tuple<VfsNode, VfsNode>> args) {
		nodeCopying?.Invoke(this, args);
	}
	
	protected virtual void RaiseTripleAdded(ChangeArgs<System.Tuple<NodePath, VfsNode, VfsNode>> args) {
		if (nodeCopied != null) nodeCopied(this, args);
	}
	
	protected virtual void RaisePairAdded(ChangeArgs<System.Tuple<VfsNode, VfsNode>> args) {
		nodeReplaced?.Invoke(this, args);
	}
	
	protected virtual void RaiseTermBound(ActivatableHolder<VfsNode> args) {
		itemAddedHandler2?.Invoke(this, args);
	}
	
	protected virtual void RaiseTermUnbound(ChangeArgs<VfsNode> args) {
		// Both guard styles used here, the explicit null test and ?.Invoke, skip the call when the
		// delegate field is null.
		if (itemRemovedHandler2 != null) itemRemovedHandler2(this, args);
	}
	
	protected virtual void RaiseTermDetached(ChangeArgs<VfsNode> args) {
		itemChangedHandler?.Invoke(this, args);
	}
	
	protected virtual void RaiseBoundPairChanged(ActivatableHolder<System.Tuple<VfsNode, FileContent>> args) {
		entryAddedHandler?.Invoke(this, args);
	}
	
	protected virtual void RaiseBoundPairSet(ChangeArgs<System.Tuple<VfsNode, FileContent>> args) {
		if (entryRemovedHandler != null) entryRemovedHandler(this, args);
	}
	
	protected virtual void RaiseTermCleared(ChangeArgs<VfsNode> args) {
		nodeDeleted?.Invoke(this, args);
	}
	
	protected virtual void RaiseEntryChanged(ActivatableHolder<System.Tuple<VfsNode, NodeAttributes>> args) {
		completedHandler?.Invoke(this, args);
	}
	
	protected virtual void RaiseEntrySet(ChangeArgs<System.Tuple<VfsNode, NodeAttributes>> args) {
		if (nodePropertyChanged != null) nodePropertyChanged(this, args);
	}
	
	protected virtual void RaiseEntryCleared(ChangeArgs<VfsNode> args) {
		nodeFlushed?.Invoke(this, args);
	}
	
	protected virtual void RaisePathChanged(ActivatableHolder<System.Tuple<VfsNode, FileTimes>> args) {
		itemAddedHandlers?.Invoke(this, args);
	}
	
	protected virtual void RaisePathSet(ChangeArgs<System.Tuple<VfsNode, FileTimes>> args) {
		// Each FileTimes pair update reaches itemUpdatedHandlers, while RaisePathCleared carries
		// only the node.
		if (itemUpdatedHandlers != null) itemUpdatedHandlers(this, args);
	}
	
	protected virtual void RaisePathCleared(ChangeArgs<VfsNode> args) {
		itemRemovedHandlers?.Invoke(this, args);
	}
	
	protected virtual void RaiseTermRenamed(ActivatableHolder<VfsNode> args) {
		batchCompletedHandlers?.Invoke(this, args);
	}
	
	protected virtual void RaiseCountChanged(ChangeArgs<System.Tuple<VfsNode, long>> args) {
		if (nodeSizeChanged != null) nodeSizeChanged(this, args);
	}
	
	protected virtual void RaiseCountSet(ChangeArgs<System.Tuple<VfsNode, long>> args) {
		countChangedHandlers?.Invoke(this, args);
	}
	
	protected virtual void RaiseTermMoved(ActivatableHolder<VfsNode> args) {
		deletedHandler?.Invoke(this, args);
	}
	
	protected virtual void RaiseTripleListAdded(ChangeArgs<System.Tuple<VfsNode, NodeKind, System.Collections.Generic.IEnumerable<VfsNode>>> args) {
		// The tuple holds the parent node, the kind filter and the affected children, and it is
		// passed through unchanged.
		if (copiedHandler != null) copiedHandler(this, args);
	}
	
	protected virtual void RaiseTripleListSet(ChangeArgs<System.Tuple<VfsNode, NodeKind, System.Collections.Generic.IEnumerable<VfsNode>>> args) {
		nodeChildrenSet?.Invoke(this, args);
	}
	
	protected virtual void RaiseHandleChanged(ActivatableHolder<System.Tuple<VfsNode, AccessOptions>> args) {
		flaggedHandler?.Invoke(this, args);
	}
	
	protected virtual void RaiseHandleTripleChanged(ChangeArgs<System.Tuple<VfsNode, AccessOptions, FileContent>> args) {
		// The tuple carries the node, the access options used and the opened FileContent, so
		// subscribers can see the content handle.
		if (addedHandler != null) addedHandler(this, args);
	}
	
	protected virtual void RaiseHandleTripleSet(ChangeArgs<System.Tuple<VfsNode, AccessOptions, FileContent>> args) {
		nodeAccessSet?.Invoke(this, args);
	}
	
	protected virtual void RaiseEntrySignaled(ChangeArgs<System.Tuple<VfsNode, NodeAttributes>> args) {
		nodeStatusChanged?.Invoke(this, args);
	}
	
	protected virtual void RaiseEntryToggled(ChangeArgs<System.Tuple<VfsNode, NodeAttributes>> args) {
		nodeStatusSet?.Invoke(this, args);
	}
	
	protected virtual void RaisePairRemoved(ActivatableHolder<System.Tuple<VfsNode, VfsNode>> args) {
		// RaisePairRemoved reports through nodeSwapping, RaisePairReplaced through nodeSwapped,
		// and RaisePairSwapped through nodeMerged.
		nodeSwapping?.Invoke(this, args);
	}
	
	protected virtual void RaisePairReplaced(ChangeArgs<System.Tuple<VfsNode, VfsNode>> args) {
		nodeSwapped?.Invoke(this, args);
	}
	
	protected virtual void RaisePairSwapped(ChangeArgs<System.Tuple<VfsNode, VfsNode>> args) {
		nodeMerged?.Invoke(this, args);
	}
	
	protected virtual object LookupValue(VfsNode node, string name) {
		// The base version returns null whatever node and name it is given.
		return null;
	}
	
	
	protected virtual object LookupValueOr(VfsNode node, string name, object defaultValue) {
		// The base version returns DefaultSentinel whatever arguments it is given.
		return DefaultSentinel;
	}
	
	protected virtual void RaiseNameChanged(ActivatableHolder<System.Tuple<VfsNode, string>> args) {
		// Name-change arguments, a node paired with a string, are delivered to the failedHandler
		// delegate.
		failedHandler?.Invoke(this, args);
	}
}
