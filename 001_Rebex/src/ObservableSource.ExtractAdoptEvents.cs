/*
 * Exposes nine change-notification events whose add and remove accessors all route through two
 * shared generic helpers that update the backing delegate field without locking. Each helper reads
 * the field, builds a new invocation list, and publishes it with Interlocked.CompareExchange,
 * retrying if another thread changed the field in the meantime. Because delegates are immutable,
 * concurrent subscribers never lose each other's handlers.
 */
using System;
using System.Collections.Generic;
using System.Threading;

internal abstract partial class ObservableSource : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEquatable<ObservableSource> {

	public event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> BatchChanged
	{
		add => SubscribeHandler(ref this.batchChanged, value);
		remove => UnsubscribeHandler(ref this.batchChanged, value);
	}

	public event EventHandler<ActivatableHolder<NodePath>> KeyAdded
	{
		add => SubscribeHandler(ref this.keyAdded, value);
		remove => UnsubscribeHandler(ref this.keyAdded, value);
	}

	public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> EntryAdded
	{
		add => SubscribeHandler(ref this.entryAdded, value);
		remove => UnsubscribeHandler(ref this.entryAdded, value);
	}

	public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> EntryRemoved
	{
		add => SubscribeHandler(ref this.entryRemoved, value);
		remove => UnsubscribeHandler(ref this.entryRemoved, value);
	}

	public event EventHandler<ActivatableHolder<VfsNode>> ValueAdded
	{
		add => SubscribeHandler(ref this.nodeAdded, value);
		remove => UnsubscribeHandler(ref this.nodeAdded, value);
	}

	public event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> ValueChanging
	{
		add => SubscribeHandler(ref this.nodeFlagChanging, value);
		remove => UnsubscribeHandler(ref this.nodeFlagChanging, value);
	}

	public event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> ValueChanged
	{
		add => SubscribeHandler(ref this.nodeFlagChanged, value);
		remove => UnsubscribeHandler(ref this.nodeFlagChanged, value);
	}

	public event EventHandler<ActivatableHolder<VfsNode>> ValueRemoved
	{
		add => SubscribeHandler(ref this.nodeRemoving, value);
		remove => UnsubscribeHandler(ref this.nodeRemoving, value);
	}

	public event EventHandler<ChangeArgs<VfsNode>> ValuesReset
	{
		add => SubscribeHandler(ref this.nodeRemoved, value);
		remove => UnsubscribeHandler(ref this.nodeRemoved, value);
	}

	private static void SubscribeHandler<T>(ref T field, T value) where T : Delegate
	{
		// Snapshot of the field; when it is null, Delegate.Combine returns the added handler
		// itself.
		T current = field;
		T observed;
		do
		{
			observed = current;
			T combined = (T)Delegate.Combine(observed, value);
			// CompareExchange returns the field's prior value, so equality with the snapshot means
			// the swap happened; otherwise the loop retries with that fresher value.
			current = Interlocked.CompareExchange(ref field, combined, observed);
		}
		while ((object)current != (object)observed);
	}

	private static void UnsubscribeHandler<T>(ref T field, T value) where T : Delegate
	{
		T current = field;
		T observed;
		do
		{
			observed = current;
			// Delegate.Remove drops the last matching handler; removing the only handler yields
			// null, and an absent handler leaves the list unchanged.
			T remaining = (T)Delegate.Remove(observed, value);
			current = Interlocked.CompareExchange(ref field, remaining, observed);
		}
		while ((object)current != (object)observed);
	}

}
