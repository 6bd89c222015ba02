/*
 * Static extension helpers that build and rearrange chains of provider wrappers: each wrap method
 * checks its argument and returns a new object that holds the given provider, RebindDecorators
 * rebuilds a chain of FileSystemProxy objects over a new innermost target, and
 * DisposeEntriesThroughLastFile walks ProviderAsSource links to dispose the front part of a chain.
 * CreateNode and CreateDirectory build nodes, and CreateDirectory walks a path level by level,
 * creating any folder it does not find. Event subscriptions travel as key/delegate pairs. The
 * static constructor fills two lookup tables that turn each key into the matching += or -= on an
 * IDocumentEvents, and AttachEventHandlers and DetachEventHandlers replay a snapshot of pairs
 * through those tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Stateless apart from the two subscription tables, which the static constructor fills once before
/// any member of the class is used; every other member works only on its arguments.
/// </summary>
internal static class VfsProviderExtensions
{
   #region BASIC ENCAPSULATION

   /// <summary>
   /// Wraps the provider in a ReadOnlyFileSystem2 built with its single-argument constructor, so no
   /// ReadOnlyPolicy is passed, unlike WrapWithSettings.
   /// </summary>
   public static IDocumentEvents WrapCaching(this IDocumentEvents provider)
   {
      // A null provider is rejected here, before a wrapper can be built around it.
      if (provider == null)
         throw new ArgumentNullException(nameof(provider));

      return new ReadOnlyFileSystem2(provider);
   }

   #endregion BASIC ENCAPSULATION

   #region LIFECYCLE MANAGEMENT

   /// <summary>
   /// Disposes the chain of providers up to and including the last alias provider in it.
   /// </summary>
   /// <param name="vfsProvider">The virtual filesystem provider object.</param>
   public static void DisposeEntriesThroughLastFile(this IDocument vfsProvider)
   {
      // Checked before the type test below, so a null argument throws instead of falling through
      // to the silent return for non-alias providers.
      if (vfsProvider == null)
         throw new ArgumentNullException(nameof(vfsProvider));

      // Only a chain that starts with an AliasVfsProvider is touched; any other provider makes the
      // call a no-op and nothing is disposed.
      var foundSyncRootProvider = vfsProvider as AliasVfsProvider;
      if (foundSyncRootProvider == null)
         return;

      // The lazy walk is copied into an array before any Dispose runs, so each ProviderAsSource
      // link has already been read when its provider is disposed. Disposing while still
      // enumerating could change or break the links being followed.
      var wsdProviders = GetProvidersFromFirstUpTo(foundSyncRootProvider).ToArray();
      // Because element 0 is the alias that passed the test above, the index found here is at
      // least 0. Example: for the chain [alias A, X, alias B, Y] it is 2.
      var lastAliasIndex = Array.FindLastIndex(wsdProviders, x => x is AliasVfsProvider);

      // Takes the providers from the start of the chain through the last alias. In the example
      // above, A, X and B are disposed in chain order and Y is left alone.
      var unmountableProviders = wsdProviders.Take(lastAliasIndex + 1);
      EnumerableExtensions.ForEach(unmountableProviders, p => p.Dispose());
   }


   /// <summary>
   /// Lazily yields the given provider and then each one reached through ProviderAsSource, stopping
   /// at the first null link. A chain that loops back on itself never reaches null, so the walk
   /// would not end.
   /// </summary>
   private static IEnumerable<IDisposableNode> GetProvidersFromFirstUpTo(IDisposableNode firstProvider)
   {
      IDisposableNode nextProvider = firstProvider;
      while (nextProvider != null)
      {
         yield return nextProvider;
         nextProvider = nextProvider.ProviderAsSource;
      }
   }

   #endregion LIFECYCLE MANAGEMENT

   #region SET PROVIDER (replaces provider already set)

   /// <summary>
   /// Rebuilds a chain of FileSystemProxy decorators so that its innermost decorator sits on
   /// newTarget, and returns the rebuilt outermost one. The non-proxy provider that the old chain
   /// ended in is no longer part of the result.
   /// </summary>
   public static IDocumentEvents RebindDecorators(this IDocumentEvents vfsProviderDecorator, IDocumentEvents newTarget)
   {
      // The starting object must itself be a FileSystemProxy; any other IDocumentEvents, including
      // null, throws an ArgumentException here, before newTarget is checked.
      if (!(vfsProviderDecorator is FileSystemProxy castedToDecorator))
         throw new ArgumentException(nameof(vfsProviderDecorator));
      if (newTarget == null)
         throw new ArgumentNullException(nameof(newTarget));

      // The walk below pushes decorators from outermost to innermost, so the innermost one ends up
      // on top of the stack.
      var reverseQueue = new Stack<FileSystemProxy>();
      var nextProvider = castedToDecorator;
      reverseQueue.Push(nextProvider);
      // The walk stops at the first Inner that is not a FileSystemProxy; that object is the old
      // target that newTarget replaces.
      while (nextProvider.Inner is FileSystemProxy)
      {
         nextProvider = (FileSystemProxy)nextProvider.Inner;
         reverseQueue.Push(nextProvider);
      }

      var pseudoFuncResult = newTarget;
      // Enumerating a Stack yields items from the top, so Aggregate reparents the innermost
      // decorator onto newTarget first and then each outer decorator onto the result of the one
      // inside it. Example: for the chain D1 over D2 over old, D2.Reparent(newTarget) runs first,
      // then D1.Reparent is given that result, and D1's result is returned. If a Reparent call
      // returns null, the next decorator is reparented onto newTarget instead.
      return reverseQueue.Aggregate(pseudoFuncResult, (currProvider, decorator) => decorator.Reparent(currProvider ?? newTarget));
   }

   #endregion SET PROVIDER (replaces provider already set)

   #region DECORATORS

   /// <summary>
   /// Wraps the provider in a LockedProvider after rejecting null.
   /// </summary>
   public static IDocumentEvents WrapReadOnly(this IDocumentEvents provider)
   {
      if (provider == null)
         throw new ArgumentNullException(nameof(provider));

      return new LockedProvider(provider);
   }

   /// <summary>
   /// Creates a node of the given type for the specified path.
   /// </summary>
   public static VirtualNodeBase CreateNode(this IDocument provider, SearchScope type, string newItemVirtualPath, IGroupNode plateformLink, NodeAttributes itemMetaData, FileTimes plateformAttributes, NodeAttributeStore isolatedNodeParameters = null, object userData = null)
   {
      // Nodes get the parent's provider when the parent has one. Otherwise, including when there
      // is no parent, the provider this method was called on is used.
      var baseExposer = provider;
      if (plateformLink != null && plateformLink.Provider != null)
         baseExposer = plateformLink.Provider;

      switch (type)
      {
         case SearchScope.File:
            // File nodes take no link target or attribute store; isolatedNodeParameters is ignored
            // for this case.
            return new AttributeNode(newItemVirtualPath, plateformLink, baseExposer, itemMetaData, plateformAttributes, userData);

         // Link nodes, like files and folders, get the parent's provider when the parent has one.
         case SearchScope.Link:
            // The target stays null unless the store holds the key below with a value that is an
            // INode; a value of any other type is dropped by the as-cast rather than throwing.
            INode linkNodeTarget = null;
            if (isolatedNodeParameters != null && isolatedNodeParameters.Contains("Extended property - link node target"))
               linkNodeTarget = isolatedNodeParameters["Extended property - link node target"] as INode;
            return new LinkNode(newItemVirtualPath, linkNodeTarget, plateformLink, baseExposer, itemMetaData, plateformAttributes, userData);

         case SearchScope.Directory:
            // The boolean argument is true exactly when there is no parent node, so a directory
            // created without a parent is built with that flag set.
            return new ElementNode(newItemVirtualPath, plateformLink, baseExposer, itemMetaData, plateformLink == null, plateformAttributes, userData);

         default:
            // Any SearchScope value other than File, Link or Directory fails here, so a caller
            // adding a new node kind must add a case.
            throw new ArgumentException("Invalid node type");
      }
   }

   /// <summary>
   /// Replays a snapshot of subscriptions onto a provider: each key picks the matching += action
   /// from g_eventToSubscriptionApplierMap, and that action casts the delegate to the event's
   /// handler type.
   /// </summary>
   public static void AttachEventHandlers(this IDocumentEvents provider, IEnumerable<KeyValuePair<object, Delegate>> eventRegistrationSnapshot)
   {
      if (provider == null)
         throw new ArgumentNullException(nameof(provider));
      if (eventRegistrationSnapshot == null)
         throw new ArgumentNullException(nameof(eventRegistrationSnapshot));

      // Pairs are applied in order. A key with no table entry throws KeyNotFoundException, and a
      // delegate of the wrong handler type throws InvalidCastException; in either case the pairs
      // handled before it stay attached.
      EnumerableExtensions.ForEach(eventRegistrationSnapshot, eventWithData => g_eventToSubscriptionApplierMap[eventWithData.Key](provider, eventWithData.Value));
   }

   /// <summary>
   /// Mirror of AttachEventHandlers using the -= table. Event removal matches by delegate equality,
   /// so the snapshot must hold the same delegates that were attached for them to be removed.
   /// </summary>
   public static void DetachEventHandlers(this IDocumentEvents provider, IEnumerable<KeyValuePair<object, Delegate>> eventRegistrationSnapshot)
   {
      if (provider == null)
         throw new ArgumentNullException(nameof(provider));
      if (eventRegistrationSnapshot == null)
         throw new ArgumentNullException(nameof(eventRegistrationSnapshot));

      // An unknown key or a wrongly typed delegate fails in the same way as in
      // AttachEventHandlers, leaving the earlier pairs already detached.
      EnumerableExtensions.ForEach(eventRegistrationSnapshot, eventSubscriptionUndoer => g_eventToSubscriptionUndoerMap[eventSubscriptionUndoer.Key](provider, eventSubscriptionUndoer.Value));
   }

   #endregion DECORATORS

   #region LOGGING

   /// <summary>
   /// Both the provider and the log writer are required; the decorator is built only once both
   /// checks pass.
   /// </summary>
   public static IDocumentEvents WithLogging(this IDocumentEvents provider, Rebex.ILogWriter logWriter)
   {
      if (provider == null)
         throw new ArgumentNullException(nameof(provider));
      if (logWriter == null)
         throw new ArgumentNullException(nameof(logWriter));

      return new VfsProviderLogDecorator(provider, logWriter);
   }

   #endregion LOGGING

   /// <summary>
   /// Wraps the provider in a StrictNodeProvider after rejecting null.
   /// </summary>
   public static IDocumentEvents WithBuffering(this IDocumentEvents provider)
   {
      if (provider == null)
         throw new ArgumentNullException(nameof(provider));

      return new StrictNodeProvider(provider);
   }

   /// <summary>
   /// Wraps the provider in a LinkMountPoint after rejecting null.
   /// </summary>
   public static IDocumentEvents WithSecurity(this IDocumentEvents provider)
   {
      if (provider == null)
         throw new ArgumentNullException(nameof(provider));

      return new LinkMountPoint(provider);
   }

   /// <summary>
   /// Same wrapper type as WrapCaching, but built with the given ReadOnlyPolicy. The policy itself
   /// is passed on without a null check here.
   /// </summary>
   internal static IDocumentEvents WrapWithSettings(this IDocumentEvents provider, ReadOnlyFileSystem2.ReadOnlyPolicy accessPermitters)
   {
      if (provider == null)
         throw new ArgumentNullException(nameof(provider));

      return new ReadOnlyFileSystem2(provider, accessPermitters);
   }


   /// <summary>
   /// Builds a ReadOnlyPolicy whose five Deny callbacks each return false, then wraps the provider
   /// with it through WrapWithSettings.
   /// </summary>
   internal static IDocumentEvents WrapWithDefaultCallbacks(this IDocumentEvents provider)
   {
      if (provider == null)
         throw new ArgumentNullException(nameof(provider));

      var accessPermitters = new ReadOnlyFileSystem2.ReadOnlyPolicy();
      // The anonymous-method form with no parameter list converts to a delegate of any parameter
      // list, so it fits DenyCreate, DenyDelete and DenySetContent whatever arguments they take.
      // The lambdas used for the two folder and link callbacks fit only callbacks that take no
      // arguments.
      accessPermitters.DenyCreate = delegate { return false; };
      accessPermitters.DenyDelete = delegate { return false; };
      accessPermitters.DenyCreateFolder = () => false;
      accessPermitters.DenyCreateLink = () => false;
      accessPermitters.DenySetContent = delegate { return false; };

      // Goes through WrapWithSettings, so a null provider would also be rejected there; the check
      // above makes it fail before the policy is built.
      return provider.WrapWithSettings(accessPermitters);
   }


   #region Impl

   /// <summary>
   /// Makes sure that every folder on the given path exists and returns the deepest one.
   /// </summary>
   internal static IGroupNode CreateDirectory(this IDocument vfsProvider, INodePath newDirectoryPath)
   {
      // The provider must also implement INodeResolver, since the loop below casts it to that type
      // for each lookup.
      if (vfsProvider == null)
         throw new ArgumentNullException(nameof(vfsProvider));

      // An empty path or the root is rejected because the loop needs at least one level to create
      // and return.
      if (INodePath.IsNullOrEmpty(newDirectoryPath) || newDirectoryPath.IsRoot)
         throw new ArgumentException(nameof(newDirectoryPath));

      var nodeVirtualFullFolderPath = newDirectoryPath.Normalized;
      var svidlerIlferIntermediateFolderObject = default(IGroupNode);
      // Both operation-context scopes stay open for the whole walk and are disposed in reverse
      // order when it ends, including when a lookup or creation throws.
      using (Rebex.IO.FileSystem.Internal.FspOperationContext.CreateScope())
      using (Rebex.IO.FileSystem.Internal.FspOperationContext.CreateWithoutThrow())
      {
         // Walks the normalized path one level at a time. Each iteration's folder becomes the
         // parent for the next, so a path of depth 3 runs three iterations and returns the folder
         // found or created at the third.
         for (var lvlIdx = 0; lvlIdx < nodeVirtualFullFolderPath.GetDepth(); lvlIdx++)
         {
            var partInPath = nodeVirtualFullFolderPath.GetSubPath(lvlIdx);

            // A found mount point is replaced by its resolved target, so later levels are looked
            // up and created under the real folder rather than under the mount node.
            INode foundAttachmentTarget = ((INodeResolver)vfsProvider).SelectNode(partInPath);
            if (foundAttachmentTarget != null && foundAttachmentTarget.IsMountPoint)
               foundAttachmentTarget = ((IParentNode)foundAttachmentTarget).ResolveTarget();

            // An existing node at this level that is not an IGroupNode makes this explicit cast
            // throw, so a file in the way stops the walk.
            var folder = (IGroupNode)foundAttachmentTarget;
            if (folder == null)
               folder = vfsProvider.CreateElementNode(partInPath.Name, svidlerIlferIntermediateFolderObject, new NodeAttributeStore());

            svidlerIlferIntermediateFolderObject = folder;
         }
      }

      return svidlerIlferIntermediateFolderObject;
   }


   /// <summary>
   /// Fills both subscription tables with the same sixty keys, so that every key accepted by
   /// AttachEventHandlers is also accepted by DetachEventHandlers. Adding an event means adding a
   /// matching entry to each table with the same handler type.
   /// </summary>
   static VfsProviderExtensions()
   {
      #region Declare Dictionary<object, Action<IDocumentEvents, Delegate>> g_eventToSubscriptionApplierMap

      // Each entry casts the untyped delegate to the exact EventHandler type of its event before
      // subscribing; a delegate of any other type throws at the cast.
      g_eventToSubscriptionApplierMap = new Dictionary<object, Action<IDocumentEvents, Delegate>>
      {
         { SentinelRegistry.Sentinel01, (p, subscription) => p.ValueChanged += (EventHandler<CompletableItem<object>>)subscription },
         { SentinelRegistry.Sentinel03, (p, subscription) => p.NodeAdded += (EventHandler<ValueChangedEventArgs<IGroupNode>>)subscription },
         { SentinelRegistry.Sentinel02, (p, subscription) => p.NodeRemoved += (EventHandler<ValueChangedEventArgs<IGroupNode>>)subscription },
         { SentinelRegistry.Sentinel04, (p, subscription) => p.PathsChanged += (EventHandler<CompletableItem<IEnumerable<INodePath>>>)subscription },
         { SentinelRegistry.Sentinel05, (p, subscription) => p.MappingsChanged += (EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>>)subscription },
         { SentinelRegistry.Sentinel06, (p, subscription) => p.MappingsUpdated += (EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>>)subscription },
         { SentinelRegistry.Sentinel07, (p, subscription) => p.PathChanged += (EventHandler<CompletableItem<INodePath>>)subscription },
         { SentinelRegistry.Sentinel08, (p, subscription) => p.PathNodeAdded += (EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>>)subscription },
         { SentinelRegistry.Sentinel09, (p, subscription) => p.PathNodeRemoved += (EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>>)subscription },
         { SentinelRegistry.Sentinel10, (p, subscription) => p.NodeChanged += (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel11, (p, subscription) => p.NodeFlagChanged += (EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>>)subscription },
         { SentinelRegistry.Sentinel12, (p, subscription) => p.NodeFlagUpdated += (EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>>)subscription },
         { SentinelRegistry.Sentinel13, (p, subscription) => p.NodeCreated += (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel14, (p, subscription) => p.NodeDeleted += (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel15, (p, subscription) => p.NodeRenamed += (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel16, (p, subscription) => p.NamedNodeAdded += (EventHandler<CompletableItem<Tuple<string, INode>>>)subscription },
         { SentinelRegistry.Sentinel17, (p, subscription) => p.NamedNodeRemoved += (EventHandler<ValueChangedEventArgs<Tuple<string, INode>>>)subscription },
         { SentinelRegistry.Sentinel18, (p, subscription) => p.NodeLinked += (EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel19, (p, subscription) => p.NodeMoved += (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel20, (p, subscription) => p.NodePathLinked += (EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>>)subscription },
         { SentinelRegistry.Sentinel21, (p, subscription) => p.NodePathUnlinked += (EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>>)subscription },
         { SentinelRegistry.Sentinel22, (p, subscription) => p.NodeTargetsChanged += (EventHandler<CompletableItem<Tuple<INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel23, (p, subscription) => p.LinkChanged += (EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel24, (p, subscription) => p.LinkAdded += (EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel25, (p, subscription) => p.LinkUpdated += (EventHandler<CompletableItem<Tuple<INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel26, (p, subscription) => p.LinkRemoved += (EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel27, (p, subscription) => p.LinkSet += (EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel28, (p, subscription) => p.NodeStateChanged += (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel29, (p, subscription) => p.NodeUpdated += (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel30, (p, subscription) => p.NodeRefreshed += (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel31, (p, subscription) => p.EntryChanged += (EventHandler<CompletableItem<Tuple<INode, NodeInfo>>>)subscription },
         { SentinelRegistry.Sentinel33, (p, subscription) => p.EntryUpdated += (EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>>)subscription },
         { SentinelRegistry.Sentinel35, (p, subscription) => p.NodeStored += (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel36, (p, subscription) => p.PropertyStored += (EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>>)subscription },
         { SentinelRegistry.Sentinel37, (p, subscription) => p.PropertyUpdated += (EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>)subscription },
         { SentinelRegistry.Sentinel38, (p, subscription) => p.NodeLoaded += (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel39, (p, subscription) => p.ExtentChanged += (EventHandler<CompletableItem<Tuple<INode, FileTimes>>>)subscription },
         { SentinelRegistry.Sentinel40, (p, subscription) => p.ExtentUpdated += (EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>)subscription },
         { SentinelRegistry.Sentinel41, (p, subscription) => p.NodeSynced += (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel42, (p, subscription) => p.NodeImported += (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel43, (p, subscription) => p.SizeChanged += (EventHandler<ValueChangedEventArgs<Tuple<INode, long>>>)subscription },
         { SentinelRegistry.Sentinel44, (p, subscription) => p.SizeUpdated += (EventHandler<ValueChangedEventArgs<Tuple<INode, long>>>)subscription },
         { SentinelRegistry.Sentinel45, (p, subscription) => p.NodeExported += (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel46, (p, subscription) => p.TimeChanged += (EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>)subscription },
         { SentinelRegistry.Sentinel47, (p, subscription) => p.TimeUpdated += (EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>)subscription },
         { SentinelRegistry.Sentinel48, (p, subscription) => p.NodeReset += (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel49, (p, subscription) => p.AttributeChanged += (EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>)subscription },
         { SentinelRegistry.Sentinel50, (p, subscription) => p.AttributeUpdated += (EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>)subscription },
         { SentinelRegistry.Sentinel51, (p, subscription) => p.NodeRenewed += (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel52, (p, subscription) => p.ChildrenChanged += (EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>>)subscription },
         { SentinelRegistry.Sentinel53, (p, subscription) => p.ChildrenUpdated += (EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>>)subscription },
         { SentinelRegistry.Sentinel54, (p, subscription) => p.OwnerChanged += (EventHandler<CompletableItem<Tuple<INode, AccessOptions>>>)subscription },
         { SentinelRegistry.Sentinel55, (p, subscription) => p.OwnerDetailsChanged += (EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>>)subscription },
         { SentinelRegistry.Sentinel56, (p, subscription) => p.OwnerDetailsUpdated += (EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>>)subscription },
         { SentinelRegistry.Sentinel57, (p, subscription) => p.NameChanged += (EventHandler<CompletableItem<Tuple<INode, string>>>)subscription },
         { SentinelRegistry.Sentinel58, (p, subscription) => p.NamedValueChanged += (EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>)subscription },
         { SentinelRegistry.Sentinel59, (p, subscription) => p.NamedValueUpdated += (EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>)subscription },
         { SentinelRegistry.Sentinel60, (p, subscription) => p.NamedValueSet += (EventHandler<CompletableItem<Tuple<INode, string, object>>>)subscription },
         { SentinelRegistry.Sentinel61, (p, subscription) => p.NamedValueStored += (EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>)subscription },
         { SentinelRegistry.Sentinel62, (p, subscription) => p.NameUpdated += (EventHandler<ValueChangedEventArgs<Tuple<INode, string>>>)subscription }
      };

      #endregion

      #region Declare Dictionary<object, Action<IDocumentEvents, Delegate>> g_eventToSubscriptionUndoerMap

      // Same keys and casts as the table above, but each entry unsubscribes with -=.
      g_eventToSubscriptionUndoerMap = new Dictionary<object, Action<IDocumentEvents, Delegate>>
      {
         { SentinelRegistry.Sentinel01, (p, subscription) => p.ValueChanged -= (EventHandler<CompletableItem<object>>)subscription },
         { SentinelRegistry.Sentinel03, (p, subscription) => p.NodeAdded -= (EventHandler<ValueChangedEventArgs<IGroupNode>>)subscription },
         { SentinelRegistry.Sentinel02, (p, subscription) => p.NodeRemoved -= (EventHandler<ValueChangedEventArgs<IGroupNode>>)subscription },
         { SentinelRegistry.Sentinel04, (p, subscription) => p.PathsChanged -= (EventHandler<CompletableItem<IEnumerable<INodePath>>>)subscription },
         { SentinelRegistry.Sentinel05, (p, subscription) => p.MappingsChanged -= (EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>>)subscription },
         { SentinelRegistry.Sentinel06, (p, subscription) => p.MappingsUpdated -= (EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>>)subscription },
         { SentinelRegistry.Sentinel07, (p, subscription) => p.PathChanged -= (EventHandler<CompletableItem<INodePath>>)subscription },
         { SentinelRegistry.Sentinel08, (p, subscription) => p.PathNodeAdded -= (EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>>)subscription },
         { SentinelRegistry.Sentinel09, (p, subscription) => p.PathNodeRemoved -= (EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>>)subscription },
         { SentinelRegistry.Sentinel10, (p, subscription) => p.NodeChanged -= (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel11, (p, subscription) => p.NodeFlagChanged -= (EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>>)subscription },
         { SentinelRegistry.Sentinel12, (p, subscription) => p.NodeFlagUpdated -= (EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>>)subscription },
         { SentinelRegistry.Sentinel13, (p, subscription) => p.NodeCreated -= (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel14, (p, subscription) => p.NodeDeleted -= (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel15, (p, subscription) => p.NodeRenamed -= (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel16, (p, subscription) => p.NamedNodeAdded -= (EventHandler<CompletableItem<Tuple<string, INode>>>)subscription },
         { SentinelRegistry.Sentinel17, (p, subscription) => p.NamedNodeRemoved -= (EventHandler<ValueChangedEventArgs<Tuple<string, INode>>>)subscription },
         { SentinelRegistry.Sentinel18, (p, subscription) => p.NodeLinked -= (EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel19, (p, subscription) => p.NodeMoved -= (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel20, (p, subscription) => p.NodePathLinked -= (EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>>)subscription },
         { SentinelRegistry.Sentinel21, (p, subscription) => p.NodePathUnlinked -= (EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>>)subscription },
         { SentinelRegistry.Sentinel22, (p, subscription) => p.NodeTargetsChanged -= (EventHandler<CompletableItem<Tuple<INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel23, (p, subscription) => p.LinkChanged -= (EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel24, (p, subscription) => p.LinkAdded -= (EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel25, (p, subscription) => p.LinkUpdated -= (EventHandler<CompletableItem<Tuple<INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel26, (p, subscription) => p.LinkRemoved -= (EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel27, (p, subscription) => p.LinkSet -= (EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>>)subscription },
         { SentinelRegistry.Sentinel28, (p, subscription) => p.NodeStateChanged -= (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel29, (p, subscription) => p.NodeUpdated -= (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel30, (p, subscription) => p.NodeRefreshed -= (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel31, (p, subscription) => p.EntryChanged -= (EventHandler<CompletableItem<Tuple<INode, NodeInfo>>>)subscription },
         { SentinelRegistry.Sentinel33, (p, subscription) => p.EntryUpdated -= (EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>>)subscription },
         { SentinelRegistry.Sentinel35, (p, subscription) => p.NodeStored -= (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel36, (p, subscription) => p.PropertyStored -= (EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>>)subscription },
         { SentinelRegistry.Sentinel37, (p, subscription) => p.PropertyUpdated -= (EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>)subscription },
         { SentinelRegistry.Sentinel38, (p, subscription) => p.NodeLoaded -= (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel39, (p, subscription) => p.ExtentChanged -= (EventHandler<CompletableItem<Tuple<INode, FileTimes>>>)subscription },
         { SentinelRegistry.Sentinel40, (p, subscription) => p.ExtentUpdated -= (EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>)subscription },
         { SentinelRegistry.Sentinel41, (p, subscription) => p.NodeSynced -= (EventHandler<ValueChangedEventArgs<INode>>)subscription },
         { SentinelRegistry.Sentinel42, (p, subscription) => p.NodeImported -= (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel43, (p, subscription) => p.SizeChanged -= (EventHandler<ValueChangedEventArgs<Tuple<INode, long>>>)subscription },
         { SentinelRegistry.Sentinel44, (p, subscription) => p.SizeUpdated -= (EventHandler<ValueChangedEventArgs<Tuple<INode, long>>>)subscription },
         { SentinelRegistry.Sentinel45, (p, subscription) => p.NodeExported -= (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel46, (p, subscription) => p.TimeChanged -= (EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>)subscription },
         { SentinelRegistry.Sentinel47, (p, subscription) => p.TimeUpdated -= (EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>>)subscription },
         { SentinelRegistry.Sentinel48, (p, subscription) => p.NodeReset -= (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel49, (p, subscription) => p.AttributeChanged -= (EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>)subscription },
         { SentinelRegistry.Sentinel50, (p, subscription) => p.AttributeUpdated -= (EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>>)subscription },
         { SentinelRegistry.Sentinel51, (p, subscription) => p.NodeRenewed -= (EventHandler<CompletableItem<INode>>)subscription },
         { SentinelRegistry.Sentinel52, (p, subscription) => p.ChildrenChanged -= (EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>>)subscription },
         { SentinelRegistry.Sentinel53, (p, subscription) => p.ChildrenUpdated -= (EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>>)subscription },
         { SentinelRegistry.Sentinel54, (p, subscription) => p.OwnerChanged -= (EventHandler<CompletableItem<Tuple<INode, AccessOptions>>>)subscription },
         { SentinelRegistry.Sentinel55, (p, subscription) => p.OwnerDetailsChanged -= (EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>>)subscription },
         { SentinelRegistry.Sentinel56, (p, subscription) => p.OwnerDetailsUpdated -= (EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>>)subscription },
         { SentinelRegistry.Sentinel57, (p, subscription) => p.NameChanged -= (EventHandler<CompletableItem<Tuple<INode, string>>>)subscription },
         { SentinelRegistry.Sentinel58, (p, subscription) => p.NamedValueChanged -= (EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>)subscription },
         { SentinelRegistry.Sentinel59, (p, subscription) => p.NamedValueUpdated -= (EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>)subscription },
         { SentinelRegistry.Sentinel60, (p, subscription) => p.NamedValueSet -= (EventHandler<CompletableItem<Tuple<INode, string, object>>>)subscription },
         { SentinelRegistry.Sentinel61, (p, subscription) => p.NamedValueStored -= (EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>>)subscription },
         { SentinelRegistry.Sentinel62, (p, subscription) => p.NameUpdated -= (EventHandler<ValueChangedEventArgs<Tuple<INode, string>>>)subscription }
      };

      #endregion
   }


   /// <summary>
   /// Read by AttachEventHandlers. It is filled only in the static constructor, and nothing in this
   /// class writes to it after that.
   /// </summary>
   static Dictionary<object, Action<IDocumentEvents, Delegate>> g_eventToSubscriptionApplierMap;
   /// <summary>
   /// Read by DetachEventHandlers; its keys must match those of g_eventToSubscriptionApplierMap.
   /// </summary>
   static Dictionary<object, Action<IDocumentEvents, Delegate>> g_eventToSubscriptionUndoerMap;

   #endregion Impl
}
