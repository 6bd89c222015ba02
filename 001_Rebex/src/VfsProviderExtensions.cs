/*
 * Builds, rebuilds and tears down stacks of wrapper providers around an INodeContainer or
 * IVfsProvider, creates nodes, creates missing directories along a path, and adds or removes event
 * subscriptions. Subscriptions travel as key/delegate pairs: AttachEventHandlers and
 * DetachEventHandlers look each key up in one of two parallel static tables, whose lambdas cast
 * the delegate to the event's handler type and apply += or -=. ApplyDecorators walks an existing
 * wrapper chain down to its innermost wrapper and replays the same wrappers, in the same order,
 * over a new target. The class keeps no mutable state: both tables are filled once during static
 * initialization and are only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex;
using Rebex.IO.FileSystem.Internal;

/// <summary>
/// Static extension holder, so every method is called on a provider instance, and a null receiver
/// reaches the method and hits the null checks in the bodies.
/// </summary>
internal static class VfsProviderExtensions
{
    /// <summary>
    /// Maps each subscription key to a lambda that casts the untyped Delegate to the exact
    /// EventHandler type of one event and subscribes it with +=. A delegate of any other type fails
    /// the cast with InvalidCastException, while a null delegate passes the cast. Keys are matched
    /// with the key objects' own equality. A repeated key in this initializer would throw the first
    /// time the type is used, and would surface as TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<object, Action<INodeContainer, Delegate>> AttachEventsDispatchTable = new Dictionary<object, Action<INodeContainer, Delegate>>
    {
        { SentinelKeys.LookupKey01, (provider, handler) => provider.Changed += (EventHandler<ActivatableHolder<object>>)handler },
        { SentinelKeys.LookupKey03, (provider, handler) => provider.Resolving += (EventHandler<ChangeArgs<Attachment>>)handler },
        { SentinelKeys.LookupKey02, (provider, handler) => provider.Resolved += (EventHandler<ChangeArgs<Attachment>>)handler },
        { SentinelKeys.LookupKey04, (provider, handler) => provider.ChildrenListed += (EventHandler<ActivatableHolder<IEnumerable<NodePath>>>)handler },
        { SentinelKeys.LookupKey05, (provider, handler) => provider.ChildrenSorted += (EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>>)handler },
        { SentinelKeys.LookupKey06, (provider, handler) => provider.BatchChanged += (EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>>)handler },
        { SentinelKeys.LookupKey07, (provider, handler) => provider.KeyAdded += (EventHandler<ActivatableHolder<NodePath>>)handler },
        { SentinelKeys.LookupKey08, (provider, handler) => provider.EntryAdded += (EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>>)handler },
        { SentinelKeys.LookupKey09, (provider, handler) => provider.EntryRemoved += (EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>>)handler },
        { SentinelKeys.LookupKey10, (provider, handler) => provider.ValueAdded += (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey11, (provider, handler) => provider.ValueChanging += (EventHandler<ChangeArgs<Tuple<VfsNode, bool>>>)handler },
        { SentinelKeys.LookupKey12, (provider, handler) => provider.ValueChanged += (EventHandler<ChangeArgs<Tuple<VfsNode, bool>>>)handler },
        { SentinelKeys.LookupKey13, (provider, handler) => provider.ValueRemoved += (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey14, (provider, handler) => provider.ValuesReset += (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey15, (provider, handler) => provider.ItemAdded += (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey16, (provider, handler) => provider.EntryChanged += (EventHandler<ActivatableHolder<Tuple<string, VfsNode>>>)handler },
        { SentinelKeys.LookupKey17, (provider, handler) => provider.EntryRenamed += (EventHandler<ChangeArgs<Tuple<string, VfsNode>>>)handler },
        { SentinelKeys.LookupKey18, (provider, handler) => provider.PairAdded += (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey19, (provider, handler) => provider.ItemRemoved += (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey20, (provider, handler) => provider.RecordUpdated += (EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>)handler },
        { SentinelKeys.LookupKey21, (provider, handler) => provider.RecordDeleted += (EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>)handler },
        { SentinelKeys.LookupKey22, (provider, handler) => provider.PairChanged += (EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey23, (provider, handler) => provider.TripleChanged += (EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey24, (provider, handler) => provider.PairAdded2 += (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey25, (provider, handler) => provider.PairRemoved += (EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey26, (provider, handler) => provider.PairReplaced += (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey27, (provider, handler) => provider.PairCleared += (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey28, (provider, handler) => provider.ItemAdded2 += (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey29, (provider, handler) => provider.ItemRemoved2 += (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey30, (provider, handler) => provider.ItemChanged += (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey31, (provider, handler) => provider.EntryAdded2 += (EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>>)handler },
        { SentinelKeys.LookupKey33, (provider, handler) => provider.EntryRemoved2 += (EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>>)handler },
        { SentinelKeys.LookupKey35, (provider, handler) => provider.StateChanged += (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey36, (provider, handler) => provider.Completed += (EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>>)handler },
        { SentinelKeys.LookupKey37, (provider, handler) => provider.Progressed += (EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>>)handler },
        { SentinelKeys.LookupKey38, (provider, handler) => provider.Started += (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey39, (provider, handler) => provider.ItemAdded3 += (EventHandler<ActivatableHolder<Tuple<VfsNode, FileTimes>>>)handler },
        { SentinelKeys.LookupKey40, (provider, handler) => provider.ItemUpdated += (EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>>)handler },
        { SentinelKeys.LookupKey41, (provider, handler) => provider.ItemRemoved3 += (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey42, (provider, handler) => provider.BatchCompleted += (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey43, (provider, handler) => provider.ProgressChanged += (EventHandler<ChangeArgs<Tuple<VfsNode, long>>>)handler },
        { SentinelKeys.LookupKey44, (provider, handler) => provider.CountChanged += (EventHandler<ChangeArgs<Tuple<VfsNode, long>>>)handler },
        { SentinelKeys.LookupKey45, (provider, handler) => provider.Faulted += (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey46, (provider, handler) => provider.StateChanged2 += (EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>>)handler },
        { SentinelKeys.LookupKey47, (provider, handler) => provider.Opened += (EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>>)handler },
        { SentinelKeys.LookupKey48, (provider, handler) => provider.Closed += (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey49, (provider, handler) => provider.Renamed += (EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>>)handler },
        { SentinelKeys.LookupKey50, (provider, handler) => provider.Moved += (EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>>)handler },
        { SentinelKeys.LookupKey51, (provider, handler) => provider.Deleted += (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey52, (provider, handler) => provider.Copied += (EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>>)handler },
        { SentinelKeys.LookupKey53, (provider, handler) => provider.Shared += (EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>>)handler },
        { SentinelKeys.LookupKey54, (provider, handler) => provider.Flagged += (EventHandler<ActivatableHolder<Tuple<VfsNode, AccessOptions>>>)handler },
        { SentinelKeys.LookupKey55, (provider, handler) => provider.NodeAdded += (EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>>)handler },
        { SentinelKeys.LookupKey56, (provider, handler) => provider.NodeRemoved += (EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>>)handler },
        { SentinelKeys.LookupKey57, (provider, handler) => provider.Failed += (EventHandler<ActivatableHolder<Tuple<VfsNode, string>>>)handler },
        { SentinelKeys.LookupKey58, (provider, handler) => provider.ValueSet += (EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>)handler },
        { SentinelKeys.LookupKey59, (provider, handler) => provider.ValueUpdated += (EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>)handler },
        { SentinelKeys.LookupKey60, (provider, handler) => provider.Rejected += (EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>>)handler },
        { SentinelKeys.LookupKey61, (provider, handler) => provider.Cancelled += (EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>)handler },
        { SentinelKeys.LookupKey62, (provider, handler) => provider.MessageReceived += (EventHandler<ChangeArgs<Tuple<VfsNode, string>>>)handler }
    };

    /// <summary>
    /// Mirror of the attach table, with the same keys and casts but -= instead of +=. Edit both
    /// tables together: a key present in only one of them lets a handler be attached that
    /// DetachEventHandlers cannot remove (it would throw KeyNotFoundException), or the reverse.
    /// </summary>
    private static readonly Dictionary<object, Action<INodeContainer, Delegate>> DetachEventsDispatchTable = new Dictionary<object, Action<INodeContainer, Delegate>>
    {
        { SentinelKeys.LookupKey01, (provider, handler) => provider.Changed -= (EventHandler<ActivatableHolder<object>>)handler },
        { SentinelKeys.LookupKey03, (provider, handler) => provider.Resolving -= (EventHandler<ChangeArgs<Attachment>>)handler },
        { SentinelKeys.LookupKey02, (provider, handler) => provider.Resolved -= (EventHandler<ChangeArgs<Attachment>>)handler },
        { SentinelKeys.LookupKey04, (provider, handler) => provider.ChildrenListed -= (EventHandler<ActivatableHolder<IEnumerable<NodePath>>>)handler },
        { SentinelKeys.LookupKey05, (provider, handler) => provider.ChildrenSorted -= (EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>>)handler },
        { SentinelKeys.LookupKey06, (provider, handler) => provider.BatchChanged -= (EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>>)handler },
        { SentinelKeys.LookupKey07, (provider, handler) => provider.KeyAdded -= (EventHandler<ActivatableHolder<NodePath>>)handler },
        { SentinelKeys.LookupKey08, (provider, handler) => provider.EntryAdded -= (EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>>)handler },
        { SentinelKeys.LookupKey09, (provider, handler) => provider.EntryRemoved -= (EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>>)handler },
        { SentinelKeys.LookupKey10, (provider, handler) => provider.ValueAdded -= (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey11, (provider, handler) => provider.ValueChanging -= (EventHandler<ChangeArgs<Tuple<VfsNode, bool>>>)handler },
        { SentinelKeys.LookupKey12, (provider, handler) => provider.ValueChanged -= (EventHandler<ChangeArgs<Tuple<VfsNode, bool>>>)handler },
        { SentinelKeys.LookupKey13, (provider, handler) => provider.ValueRemoved -= (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey14, (provider, handler) => provider.ValuesReset -= (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey15, (provider, handler) => provider.ItemAdded -= (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey16, (provider, handler) => provider.EntryChanged -= (EventHandler<ActivatableHolder<Tuple<string, VfsNode>>>)handler },
        { SentinelKeys.LookupKey17, (provider, handler) => provider.EntryRenamed -= (EventHandler<ChangeArgs<Tuple<string, VfsNode>>>)handler },
        { SentinelKeys.LookupKey18, (provider, handler) => provider.PairAdded -= (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey19, (provider, handler) => provider.ItemRemoved -= (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey20, (provider, handler) => provider.RecordUpdated -= (EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>)handler },
        { SentinelKeys.LookupKey21, (provider, handler) => provider.RecordDeleted -= (EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>>)handler },
        { SentinelKeys.LookupKey22, (provider, handler) => provider.PairChanged -= (EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey23, (provider, handler) => provider.TripleChanged -= (EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey24, (provider, handler) => provider.PairAdded2 -= (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey25, (provider, handler) => provider.PairRemoved -= (EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey26, (provider, handler) => provider.PairReplaced -= (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey27, (provider, handler) => provider.PairCleared -= (EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>>)handler },
        { SentinelKeys.LookupKey28, (provider, handler) => provider.ItemAdded2 -= (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey29, (provider, handler) => provider.ItemRemoved2 -= (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey30, (provider, handler) => provider.ItemChanged -= (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey31, (provider, handler) => provider.EntryAdded2 -= (EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>>)handler },
        { SentinelKeys.LookupKey33, (provider, handler) => provider.EntryRemoved2 -= (EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>>)handler },
        { SentinelKeys.LookupKey35, (provider, handler) => provider.StateChanged -= (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey36, (provider, handler) => provider.Completed -= (EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>>)handler },
        { SentinelKeys.LookupKey37, (provider, handler) => provider.Progressed -= (EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>>)handler },
        { SentinelKeys.LookupKey38, (provider, handler) => provider.Started -= (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey39, (provider, handler) => provider.ItemAdded3 -= (EventHandler<ActivatableHolder<Tuple<VfsNode, FileTimes>>>)handler },
        { SentinelKeys.LookupKey40, (provider, handler) => provider.ItemUpdated -= (EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>>)handler },
        { SentinelKeys.LookupKey41, (provider, handler) => provider.ItemRemoved3 -= (EventHandler<ChangeArgs<VfsNode>>)handler },
        { SentinelKeys.LookupKey42, (provider, handler) => provider.BatchCompleted -= (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey43, (provider, handler) => provider.ProgressChanged -= (EventHandler<ChangeArgs<Tuple<VfsNode, long>>>)handler },
        { SentinelKeys.LookupKey44, (provider, handler) => provider.CountChanged -= (EventHandler<ChangeArgs<Tuple<VfsNode, long>>>)handler },
        { SentinelKeys.LookupKey45, (provider, handler) => provider.Faulted -= (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey46, (provider, handler) => provider.StateChanged2 -= (EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>>)handler },
        { SentinelKeys.LookupKey47, (provider, handler) => provider.Opened -= (EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>>)handler },
        { SentinelKeys.LookupKey48, (provider, handler) => provider.Closed -= (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey49, (provider, handler) => provider.Renamed -= (EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>>)handler },
        { SentinelKeys.LookupKey50, (provider, handler) => provider.Moved -= (EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>>)handler },
        { SentinelKeys.LookupKey51, (provider, handler) => provider.Deleted -= (EventHandler<ActivatableHolder<VfsNode>>)handler },
        { SentinelKeys.LookupKey52, (provider, handler) => provider.Copied -= (EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>>)handler },
        { SentinelKeys.LookupKey53, (provider, handler) => provider.Shared -= (EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>>)handler },
        { SentinelKeys.LookupKey54, (provider, handler) => provider.Flagged -= (EventHandler<ActivatableHolder<Tuple<VfsNode, AccessOptions>>>)handler },
        { SentinelKeys.LookupKey55, (provider, handler) => provider.NodeAdded -= (EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>>)handler },
        { SentinelKeys.LookupKey56, (provider, handler) => provider.NodeRemoved -= (EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>>)handler },
        { SentinelKeys.LookupKey57, (provider, handler) => provider.Failed -= (EventHandler<ActivatableHolder<Tuple<VfsNode, string>>>)handler },
        { SentinelKeys.LookupKey58, (provider, handler) => provider.ValueSet -= (EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>)handler },
        { SentinelKeys.LookupKey59, (provider, handler) => provider.ValueUpdated -= (EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>)handler },
        { SentinelKeys.LookupKey60, (provider, handler) => provider.Rejected -= (EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>>)handler },
        { SentinelKeys.LookupKey61, (provider, handler) => provider.Cancelled -= (EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>>)handler },
        { SentinelKeys.LookupKey62, (provider, handler) => provider.MessageReceived -= (EventHandler<ChangeArgs<Tuple<VfsNode, string>>>)handler }
    };

    /// <summary>
    /// Wraps the provider in a read-only file system layer.
    /// </summary>
    /// <param name="provider"></param>
    public static INodeContainer WrapProvider(this INodeContainer provider)
    {
        // Fails fast here rather than leaving a null inner provider inside the wrapper, where it
        // would only fail on first use.
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }

        // Each call adds exactly one layer, so calling it on an already wrapped provider stacks a
        // second ReadOnlyFileSystem on top of the first.
        return new ReadOnlyFileSystem(provider);
    }

    /// <summary>
    /// Disposes the event hosts of the chain up to and including the last alias path provider.
    /// </summary>
    /// <param name="vfsProvider"></param>
    public static void DisposeLeadingNodes(this IVfsProvider vfsProvider)
    {
        if (vfsProvider == null)
        {
            throw new ArgumentNullException(nameof(vfsProvider));
        }

        // Only a provider that is itself an AliasPathProvider starts a chain to dispose. Any other
        // provider, even one whose chain contains an AliasPathProvider further down, makes the
        // call a silent no-op.
        if (!(vfsProvider is AliasPathProvider bottom))
        {
            return;
        }

        // Materializing the chain first means every EventHost link is read before any element is
        // disposed, and it gives FindLastIndex the array it requires.
        var chain = GetDecoratorChain(bottom).ToArray();

        // Index 0 is the starting AliasPathProvider, so lastIndex is at least 0 and never -1. For
        // example, with a chain [Alias, X, Alias, Y], lastIndex is 2.
        var lastIndex = Array.FindLastIndex(chain, d => d is AliasPathProvider);
        // Disposes elements 0 through lastIndex in chain order, starting from the provider passed
        // in. In the [Alias, X, Alias, Y] example, the first three are disposed and Y is left
        // alone.
        chain.Take(lastIndex + 1).ForEach(d => d.Dispose());
    }

    /// <summary>
    /// Lazy iterator that yields the start element and then follows EventHost links until one is
    /// null. Nothing is read until the caller enumerates it.
    /// </summary>
    private static IEnumerable<IEventHost> GetDecoratorChain(IEventHost bottom)
    {
        for (var d = bottom; d != null; d = d.EventHost)
        {
            yield return d;
        }
    }

    /// <summary>
    /// Rebuilds the decorator chain of <paramref name="vfsProvider"/> on top of <paramref name="newTarget"/>.
    /// </summary>
    /// <param name="vfsProvider"></param>
    /// <param name="newTarget"></param>
    public static INodeContainer ApplyDecorators(this INodeContainer vfsProvider, INodeContainer newTarget)
    {
        // The receiver must be a ProviderWrapper, because its wrapper layers are what get
        // replayed. A plain container is rejected with ArgumentException.
        if (!(vfsProvider is ProviderWrapper vfsProviderDecorator))
        {
            throw new ArgumentException(nameof(vfsProviderDecorator));
        }

        if (newTarget == null)
        {
            throw new ArgumentNullException(nameof(newTarget));
        }

        // A stack reverses the walk order: wrappers are pushed from the outermost down to the
        // innermost, and they come back out innermost first.
        var chain = new Stack<ProviderWrapper>();

        // Follows WrappedProvider for as long as it is another ProviderWrapper. The first
        // non-wrapper found is the old target, and it is dropped from the rebuilt chain.
        for (var d = vfsProviderDecorator; d != null; d = d.WrappedProvider as ProviderWrapper)
        {
            chain.Push(d);
        }

        // Each wrapper's own WrapProvider is called on the result built so far, beginning with
        // newTarget. For a chain A over B over P, this gives
        // A.WrapProvider(B.WrapProvider(newTarget)), so the layer order is kept. If any step
        // returns null, the `??` makes the next layer wrap newTarget directly instead.
        return chain.Aggregate(newTarget, (t, a) => a.WrapProvider(t ?? newTarget));
    }

    public static INodeContainer WrapProviderLayer2(this INodeContainer provider)
    {
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }

        return new LockingVfsProvider(provider);
    }

    /// <summary>
    /// Creates a file, directory or link node of the given kind.
    /// </summary>
    public static VfsNode3 CreateNode(this IVfsProvider provider, NodeKind kind, string name, Attachment parent, NodeAttributes attributes, FileTimes times, PropertyStore properties = null, object tag = null)
    {
        // A non-null parent whose Provider is set supplies the provider. Otherwise the provider
        // this method was called on is used, for example for a node with no parent.
        var nodeProvider = parent?.Provider ?? provider;

        // Only the File, Directory and Link kinds are handled. Any other NodeKind value reaches
        // the default branch and throws.
        switch (kind)
        {
            case NodeKind.File:
                return new FileNode2(name, parent, nodeProvider, attributes, times, tag);
            case NodeKind.Directory:
                // The parent == null argument marks a folder created without a parent, which is
                // the only case where that flag is true.
                return new FolderNode(name, parent, nodeProvider, attributes, parent == null, times, tag);
            case NodeKind.Link:
                // The target stays null unless the property store carries a VfsNode under the
                // link-target key. A value of another type is turned into null by the as cast, not
                // rejected.
                VfsNode target = null;
                if (properties != null && properties.Contains("Extended property - link node target"))
                {
                    target = properties["Extended property - link node target"] as VfsNode;
                }

                // Like files and folders, links are created with the parent's provider when they
                // have a parent.
                return new LinkNode(name, target, parent, nodeProvider, attributes, times, tag);
            default:
                // Reached for any NodeKind value other than File, Directory or Link, including
                // values that are not defined in the enum.
                throw new ArgumentException("Invalid node type");
        }
    }

    /// <summary>
    /// Attaches a list of event handlers to the associated provider.
    /// </summary>
    /// <param name="provider">Provider receiving new event handlers.</param>
    /// <param name="eventRegistrationSnapshot"></param>
    public static void AttachEventHandlers(this INodeContainer provider, IEnumerable<KeyValuePair<object, Delegate>> eventRegistrationSnapshot)
    {
        // Both arguments are checked before any subscription is applied, so a null argument never
        // leaves a partial attach.
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }

        if (eventRegistrationSnapshot == null)
        {
            throw new ArgumentNullException(nameof(eventRegistrationSnapshot));
        }

        // Subscriptions are applied in the order the snapshot enumerates them. An unknown key
        // throws KeyNotFoundException, and a delegate of the wrong type throws
        // InvalidCastException. Either failure stops the loop and leaves the earlier handlers
        // attached. Passing the same handler twice attaches it twice.
        eventRegistrationSnapshot.ForEach(subscription => AttachEventsDispatchTable[subscription.Key](provider, subscription.Value));
    }

    /// <summary>
    /// Detaches a list of event handlers from the associated provider.
    /// </summary>
    /// <param name="provider">Provider discarding event handlers.</param>
    /// <param name="eventRegistrationSnapshot"></param>
    public static void DetachEventHandlers(this INodeContainer provider, IEnumerable<KeyValuePair<object, Delegate>> eventRegistrationSnapshot)
    {
        // Same argument checks as AttachEventHandlers, so the same snapshot can be passed to both
        // methods to undo an attach.
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }

        if (eventRegistrationSnapshot == null)
        {
            throw new ArgumentNullException(nameof(eventRegistrationSnapshot));
        }

        // Uses the detach table, so each key must exist there and each delegate must have the
        // matching handler type. An exception part-way leaves the earlier handlers detached and
        // the rest still attached.
        eventRegistrationSnapshot.ForEach(subscription => DetachEventsDispatchTable[subscription.Key](provider, subscription.Value));
    }

    /// <summary>
    /// Wraps the provider in a logging decorator that writes trace information using the supplied <see cref="ILogWriter"/>.
    /// </summary>
    /// <param name="provider"></param>
    /// <param name="logWriter"></param>
    /// <returns></returns>
    public static INodeContainer WrapWithLogWriter(this INodeContainer provider, ILogWriter logWriter)
    {
        // Both the provider and the log writer are required, so the decorator never holds a null
        // for either.
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }

        if (logWriter == null)
        {
            throw new ArgumentNullException(nameof(logWriter));
        }

        // Each call adds exactly one logging layer around the given provider.
        return new VfsLogDecorator(provider, logWriter);
    }

    /// <summary>
    /// Same pattern as the other single-layer helpers: reject a null provider, then return one new
    /// wrapper around it.
    /// </summary>
    public static INodeContainer WrapProviderLayer3(this INodeContainer provider)
    {
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }

        // Each call adds one StrictNodeProvider layer, so repeated calls stack layers.
        return new StrictNodeProvider(provider);
    }

    /// <summary>
    /// Same null check and single-layer wrapping as WrapProviderLayer3.
    /// </summary>
    public static INodeContainer WrapProviderLayer4(this INodeContainer provider)
    {
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }

        // Adds one ReadOnlyLinkNode layer around the given provider.
        return new ReadOnlyLinkNode(provider);
    }

    /// <summary>
    /// Overload of WrapProvider that passes a caller-built behavior object into the
    /// ReadOnlyFileSystem layer.
    /// </summary>
    internal static INodeContainer WrapWithFilters(this INodeContainer provider, ReadOnlyFileSystem.ReadOnlyBehavior behavior)
    {
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }

        // The behavior is passed through without a null check here, so whatever it holds reaches
        // the ReadOnlyFileSystem constructor unchanged.
        return new ReadOnlyFileSystem(provider, behavior);
    }

    /// <summary>
    /// Wraps the provider in a filter that refuses creating, deleting, connecting, listening and opening.
    /// </summary>
    internal static INodeContainer WrapWithBlockingFilters(this INodeContainer provider)
    {
        // Checked here as well as in WrapWithFilters, so the behavior object is only built for a
        // valid provider.
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }

        // Every callback returns false for every input. The meaning of that false result is
        // decided by ReadOnlyFileSystem, which reads these callbacks.
        var behavior = new ReadOnlyFileSystem.ReadOnlyBehavior
        {
            DenyCreate = (path, node) => false,
            DenyDelete = path => false,
            DenyCreateFolder = () => false,
            DenyCreateLink = () => false,
            DenySetContent = (path, content) => false
        };

        // Delegates to WrapWithFilters, so the result is exactly one ReadOnlyFileSystem layer
        // carrying this behavior.
        return provider.WrapWithFilters(behavior);
    }

    /// <summary>
    /// Walks the given path and creates every directory that does not exist yet, returning the last one.
    /// </summary>
    internal static Attachment ResolveDirectory(this IVfsProvider vfsProvider, NodePath newDirectoryPath)
    {
        // The receiver is later cast to both INodeQuery and IChangeTracker. A provider that
        // implements neither fails with InvalidCastException at its first use inside the loop, not
        // here.
        if (vfsProvider == null)
        {
            throw new ArgumentNullException(nameof(vfsProvider));
        }

        // Both a null path and a root path are rejected, because the loop needs at least one part
        // to produce a result.
        if (NodePath.IsRootOrNull(newDirectoryPath) || newDirectoryPath.IsRoot)
        {
            throw new ArgumentException(nameof(newDirectoryPath));
        }

        // Normalization runs once before the walk, so every sub path used in the loop comes from
        // the same normalized form.
        NodePath fullPath = newDirectoryPath.NormalizedPath;
        // Holds the result of the previous step. It is null before the first part, so a folder
        // created for the first part gets a null parent.
        Attachment current = null;

        // Both contexts stay open for the whole walk, so every lookup and creation runs inside
        // them. They are disposed in reverse order when the block exits, including when an
        // exception leaves it.
        using (FspOperationContext.Begin())
        using (FspOperationContext.CreateWithoutThrow())
        {
            // PartCount is called again on each pass, and every part from index 0 upward is
            // visited in order.
            for (var i = 0; i < fullPath.PartCount(); i++)
            {
                var subPath = fullPath.GetSubPath(i);
                // An existing node at this sub path is reused, and only missing levels are
                // created.
                var node = ((INodeQuery)vfsProvider).ExtractNode(subPath);

                // A link found on the path is replaced by its resolved target, so later levels are
                // placed under the real directory. The cast requires the link node to be a
                // DirectoryNode, otherwise InvalidCastException is thrown.
                if (node != null && node.IsLink)
                {
                    node = ((DirectoryNode)node).GetResolvedTarget();
                }

                // A found node, or a resolved link target, must be an Attachment or the cast
                // throws. When the lookup gave null, or a link resolved to null, a new folder
                // named after the sub path is created under the previous step's result with an
                // empty property store.
                current = (Attachment)node ?? ((IChangeTracker)vfsProvider).CreateFolderEntry(subPath.Name, current, new PropertyStore());
            }
        }

        // Returns the node for the last part of the path, whether it already existed, was reached
        // through a link, or was just created.
        return current;
    }
}
