using System;
using System.Collections.Generic;

/// <summary>
/// A provider together with its node factory, extended properties and lookups: what a provider
/// that hosts nodes offers its nodes and the providers that wrap it, with the events its operations
/// raise (ObservableSource's order and names), which wrappers such as ProviderWrapper pass on.
/// </summary>
internal interface INodeContainer : IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery
{
	/// <summary>
	/// The payload is a plain object, so handlers must cast it themselves.
	/// </summary>
	event EventHandler<ActivatableHolder<object>> Changed;

	/// <summary>
	/// Resolving and Resolved are separate events with the same payload type; a handler on one is
	/// not called for the other.
	/// </summary>
	event EventHandler<ChangeArgs<Attachment>> Resolving;

	event EventHandler<ChangeArgs<Attachment>> Resolved;

	event EventHandler<ActivatableHolder<IEnumerable<NodePath>>> ChildrenListed;

	event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> ChildrenSorted;

	event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> BatchChanged;

	event EventHandler<ActivatableHolder<NodePath>> KeyAdded;

	event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> EntryAdded;

	event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> EntryRemoved;

	event EventHandler<ActivatableHolder<VfsNode>> ValueAdded;

	event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> ValueChanging;

	event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> ValueChanged;

	event EventHandler<ActivatableHolder<VfsNode>> ValueRemoved;

	event EventHandler<ChangeArgs<VfsNode>> ValuesReset;

	event EventHandler<ChangeArgs<VfsNode>> ItemAdded;

	event EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> EntryChanged;

	event EventHandler<ChangeArgs<Tuple<string, VfsNode>>> EntryRenamed;

	event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairAdded;

	event EventHandler<ActivatableHolder<VfsNode>> ItemRemoved;

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> RecordUpdated;

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> RecordDeleted;

	event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> PairChanged;

	event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> TripleChanged;

	/// <summary>
	/// PairAdded2 has the same payload type as PairAdded but is a separate event; anything that
	/// passes events on must forward each one by itself.
	/// </summary>
	event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairAdded2;

	event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> PairRemoved;

	event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairReplaced;

	event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairCleared;

	/// <summary>
	/// Numbered names such as ItemAdded2 and ItemAdded3 are distinct events with their own
	/// payloads, not overloads of ItemAdded.
	/// </summary>
	event EventHandler<ActivatableHolder<VfsNode>> ItemAdded2;

	event EventHandler<ChangeArgs<VfsNode>> ItemRemoved2;

	event EventHandler<ChangeArgs<VfsNode>> ItemChanged;

	/// <summary>
	/// Unlike EntryAdded, this carries a node and its FileContent instead of a path and a node.
	/// </summary>
	event EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> EntryAdded2;

	event EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> EntryRemoved2;

	event EventHandler<ChangeArgs<VfsNode>> StateChanged;

	event EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>> Completed;

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> Progressed;

	event EventHandler<ChangeArgs<VfsNode>> Started;

	event EventHandler<ActivatableHolder<Tuple<VfsNode, string>>> Failed;

	event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> ValueSet;

	event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> ValueUpdated;

	event EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>> Rejected;

	event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> Cancelled;

	event EventHandler<ChangeArgs<Tuple<VfsNode, string>>> MessageReceived;

	event EventHandler<ActivatableHolder<Tuple<VfsNode, FileTimes>>> ItemAdded3;

	event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> ItemUpdated;

	event EventHandler<ChangeArgs<VfsNode>> ItemRemoved3;

	event EventHandler<ActivatableHolder<VfsNode>> BatchCompleted;

	event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> ProgressChanged;

	event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> CountChanged;

	event EventHandler<ActivatableHolder<VfsNode>> Faulted;

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> StateChanged2;

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> Opened;

	event EventHandler<ActivatableHolder<VfsNode>> Closed;

	event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> Renamed;

	event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> Moved;

	event EventHandler<ActivatableHolder<VfsNode>> Deleted;

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> Copied;

	event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> Shared;

	event EventHandler<ActivatableHolder<Tuple<VfsNode, AccessOptions>>> Flagged;

	event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> NodeAdded;

	event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> NodeRemoved;
}
