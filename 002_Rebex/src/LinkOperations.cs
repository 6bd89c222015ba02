/*
 * Builds file-system providers and mounts or unmounts one provider's directory inside another file
 * system. The factory methods pick a platform-specific session client and open a provider
 * read-write or read-only, generating a temporary root name when none is given. CreateLink
 * validates the link, creates a directory node tagged with the target root while the mount flag is
 * set, and registers resolvers in both providers. Unmount clones the mount point, prunes empty
 * parents and removes those resolvers. The EntryFilter overloads first obtain a ReadOnlyFileSystem
 * through Create3, and one static lock guards the mounting steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rebex.IO.FileSystem;

/// <summary>
/// Provides methods for creating file systems and for creating and unmounting links in them.
/// </summary>
internal static class LinkOperations
{
	#region Constants

	/// <summary>
	/// Only LinkIsExistingErrorFormat and TargetNotMountableErrorFormat receive a {0} argument; the
	/// other messages are used as they are or formatted with an empty argument array.
	/// </summary>
	private const string LinkIsExistingErrorFormat = "Link {0}" + "- Cannot create a file when that file already exists.";
	private const string UnsupportedFileSystemForLinksErrorFormat = "Error - file system does not support mounting and unmounting.";
	private const string TargetAlreadyMountedErrorFormat = "Could not mount deleted directory.";
	private const string TargetNotMountableErrorFormat = "Invalid link path. Could not resolve path: {0}.";
	private const string CouldNotUnmountErrorFormat = "Could not unmount directory.";
	private const string CouldNotUnmountNodeDeletedErrorFormat = "Could not unmount already deleted link.";

	#endregion

	#region Fields

	/// <summary>
	/// The same key instance is passed to NameGenerator on every call to GetTemporaryRootName.
	/// </summary>
	private static readonly TempRootKey TempRoot = new TempRootKey();
	/// <summary>
	/// Static, so link creation and unmounting are serialized across every file system, not per
	/// instance.
	/// </summary>
	private static readonly object PathLocker = new object();
	private static readonly ITextFormatter2 NameGenerator = new ProtocolNameGenerator();

	#endregion

	#region Methods - CreateFileSystem

	/// <summary>
	/// The file system is built eagerly on this call, and the Lazy only hands back that already
	/// created instance.
	/// </summary>
	public static FileOperationsBase CreateDefaultProvider()
	{
		ReadOnlyFileSystem fileSystem = ReadOnlyFileSystem.CreateDefault();
		return new LazyFileSystem( new Lazy<ReadOnlyFileSystem>( () => fileSystem ) );
	}

	/// <summary>
	/// Uses the same eager pattern, built from CreateDefaultFactory instead.
	/// </summary>
	public static FileOperationsBase CreateSecondaryProvider()
	{
		ReadOnlyFileSystem fileSystem = ReadOnlyFileSystem.CreateDefaultFactory();
		return new LazyFileSystem( new Lazy<ReadOnlyFileSystem>( () => fileSystem ) );
	}

	public static FileOperationsBase CreateFileSystem( string rootDirectory )
	{
		return CreateFileSystemWithMode( rootDirectory, LogState.ReadWrite );
	}

	/// <summary>
	/// A fresh temporary root name is generated on each call; CreateFileSystemAt takes the name
	/// from the caller instead.
	/// </summary>
	public static FileOperationsBase CreateFileSystemWithMode( string rootDirectory, LogState mode )
	{
		return CreateFileSystemCore( GetTemporaryRootName(), rootDirectory, mode );
	}

	public static FileOperationsBase CreateFileSystemAt( string name, string rootDirectory )
	{
		return CreateFileSystemCore( name, rootDirectory, LogState.ReadWrite );
	}

	/// <summary>
	/// Non-Unix platforms get a LocalFileSystemProvider client and Unix platforms get a
	/// KeyAuthenticator; the name, mode and root directory are passed on unchanged to OpenFileCore.
	/// </summary>
	public static FileOperationsBase CreateFileSystemCore( string name, string rootDirectory, LogState mode )
	{
		ISessionClient client;
		if( !ArgumentValidator.IsUnixPlatform )
		{
			client = new LocalFileSystemProvider();
		}
		else
		{
			client = new KeyAuthenticator();
		}

		return FileSystemExtensions.OpenFileCore( client, mode, name, rootDirectory );
	}

	public static FileSystemProviderBase OpenFileSystem( string rootDirectory )
	{
		return OpenFileSystemCore( GetTemporaryRootName(), rootDirectory );
	}

	public static FileSystemProviderBase OpenFileSystemCore( string name, string rootDirectory )
	{
		// The provider is opened in ReadOnly mode. The ReadOnlyFileSystem returned by Create3 is
		// not kept, and the provider itself is returned.
		FileOperationsBase provider = CreateFileSystemCore( name, rootDirectory, LogState.ReadOnly );
		( ( IObjectFactory2 )provider ).Create3<ReadOnlyFileSystem>();
		return provider;
	}

	#endregion

	#region Methods - Link

	/// <summary>
	/// Mounts the <paramref name="target"/> directory at the <paramref name="link"/> path of the <paramref name="fileSystem"/>.
	/// </summary>
	public static DirectoryNode CreateLink( this ReadOnlyFileSystem fileSystem, NodePath link, DirectoryNode target, bool checkMountResolving = false )
	{
		if( fileSystem == null ) throw new ArgumentNullException( "fileSystem" );
		if( null == link ) throw new ArgumentNullException( "link" );
		if( null == target ) throw new ArgumentNullException( "target" );
		if( link.IsRoot ) throw new ArgumentException( "link" );

		IDocumentEvents vfsProvider = fileSystem.VfsProvider;
		ChildCollection children = vfsProvider.Document;
		// The link path is rebuilt in the provider's own form: its DetachedName2 plus the link's
		// full path passed through TrimLeadingSlash.
		INodePath linkPath = INodePath.Create( vfsProvider.DetachedName2, new string[] { PathUtil.TrimLeadingSlash( link.FullPath ) } );

		// The checks run in this order: mounting support, link not already present, target still
		// existing, then the parent test. The parent test applies only when the parent exists and
		// fails when that parent entry's IsFile is false.
		if( !children.SupportsMounting ) throw new FileSystemException( UnsupportedFileSystemForLinksErrorFormat );
		if( fileSystem.Exists( link ) ) throw new FileSystemException( StringFormatter.Format( LinkIsExistingErrorFormat, new object[] { link } ) );
		if( !target.CheckExists() ) throw new FileSystemException( StringFormatter.Format( TargetAlreadyMountedErrorFormat, new object[0] ) );
		if( fileSystem.Exists( link.Parent ) )
			if( IsParentInvalid( fileSystem, link ) ) throw new FileSystemException( StringFormatter.Format( TargetNotMountableErrorFormat, new object[] { link.Parent } ) );

		// The target's owning provider is the one that gets mounted; with checkMountResolving it
		// is first wrapped by WithSecurity, and the EntryFilter overloads always request this.
		IDocumentEvents targetProvider = target.GetDirectory().GetOwnerKind() as IDocumentEvents;
		if( checkMountResolving ) targetProvider = VfsProviderExtensions.WithSecurity( targetProvider );

		// The alias maps the target provider's root path to the link path, and the protocol
		// directory pairs that alias with the target provider; this pair is the resolver
		// registered below.
		PathAliasPair aliasPair = new PathAliasPair( targetProvider.GetRoot().FullPath, linkPath );
		ProtocolDirectory protocolDirectory = new ProtocolDirectory( targetProvider, aliasPair );
		// A directory is created at the link path in the link's provider, and a text node built
		// from link.Directory is prepared under it, carrying the target root in its attribute
		// store.
		IGroupNode parentNode = VfsProviderExtensions.CreateDirectory( vfsProvider, linkPath );

		NodeAttributeStore attributes = new NodeAttributeStore();
		attributes.Set( "Extended property - link node target", targetProvider.GetRoot() );
		IParentNode linkNode = parentNode.Provider.CreateTextNode( link.Directory, parentNode, attributes );

		DirectoryNode linkSrc;

		// Node creation, resolver registration in both providers and reading the cached
		// DirectoryNode all happen under the shared lock, so an Unmount cannot interleave with
		// them.
		lock( PathLocker )
		{
			// The mount flag is set on the node and its ancestors only while the node is created, and
			// cleared even if creation throws.
			RunMounting( linkNode, () => linkNode = linkNode.Create() as IParentNode );
			// RegisterResolver does nothing when the provider's DetachedName2 matches the protocol
			// directory's, so no provider is given a resolver for its own name.
			RegisterResolver( vfsProvider, protocolDirectory );
			RegisterResolver( linkNode.Provider, protocolDirectory );
			linkSrc = VfsNodeExtensions.GetProviderCache<DirectoryNode>( linkNode );
		}

		return linkSrc;
	}

	public static DirectoryNode CreateLinkFromProvider( this EntryFilter fileSystem, NodePath link, DirectoryNode target )
	{
		if( fileSystem == null ) throw new ArgumentNullException( "fileSystem" );

		// Links built from a provider always enable the WithSecurity wrapping.
		return CreateLink( ( ( IObjectFactory2 )fileSystem ).Create3<ReadOnlyFileSystem>(), link, target, true );
	}

	public static DirectoryNode CreateLinkToFileSystem( this ReadOnlyFileSystem fileSystem, NodePath link, ReadOnlyFileSystem target, bool checkMountResolving = false )
	{
		if( null == target ) throw new ArgumentNullException( "target" );

		// The link points at the target file system's root directory; a null fileSystem is left
		// for CreateLink to reject.
		return CreateLink( fileSystem, link, target.GetRootDirectory(), checkMountResolving );
	}

	public static DirectoryNode CreateLinkBetweenProviders( this EntryFilter fileSystem, NodePath link, EntryFilter target )
	{
		if( fileSystem == null ) throw new ArgumentNullException( "fileSystem" );

		ReadOnlyFileSystem source = ( ( IObjectFactory2 )fileSystem ).Create3<ReadOnlyFileSystem>();
		ReadOnlyFileSystem targetFileSystem = ( ( IObjectFactory2 )target ).Create3<ReadOnlyFileSystem>();
		// Both sides become ReadOnlyFileSystem instances, and the security wrapping is always on.
		return CreateLinkToFileSystem( source, link, targetFileSystem, true );
	}

	public static DirectoryNode CreateLinkToNode( this EntryFilter fileSystem, NodePath link, EntryFilter targetProvider, NodePath targetDirectory )
	{
		if( fileSystem == null ) throw new ArgumentNullException( "fileSystem" );
		if( targetProvider == null ) throw new ArgumentNullException( "targetProvider" );
		// A null or root target directory is rejected. A path that does not resolve to a
		// DirectoryNode, such as a file, raises MissingNodeException.
		if( NodePath.IsNullOrRoot( targetDirectory ) ) throw new ArgumentException( "targetDirectory" );

		DirectoryNode target = ( ( IObjectFactory2 )targetProvider ).Create3<ReadOnlyFileSystem>().GetEntry( targetDirectory ) as DirectoryNode;
		if( target == null ) throw new MissingNodeException( targetDirectory.FullPath );

		return CreateLinkFromProvider( fileSystem, link, target );
	}

	#endregion

	#region Methods - Unmount

	/// <summary>
	/// Unmounts the <paramref name="mountedDirectory"/> link from the <paramref name="fileSystem"/>.
	/// </summary>
	public static void Unmount( this ReadOnlyFileSystem fileSystem, DirectoryNode mountedDirectory )
	{
		if( fileSystem == null )
		{
			throw new ArgumentNullException( "fileSystem" );
		}

		if( mountedDirectory == null )
		{
			throw new ArgumentNullException( "mountedDirectory" );
		}

		IDocumentEvents vfsProvider = fileSystem.VfsProvider;

		if( !vfsProvider.Document.SupportsMounting ) throw new FileSystemException( UnsupportedFileSystemForLinksErrorFormat );
		if( mountedDirectory.IsMissing ) throw new FileSystemException( CouldNotUnmountNodeDeletedErrorFormat );

		// Only a backend node marked as a mount point can be unmounted; a plain directory fails
		// with CouldNotUnmountErrorFormat.
		INode mountPoint = mountedDirectory.GetBackend();
		if( !mountPoint.IsMountPoint ) throw new FileSystemException( CouldNotUnmountErrorFormat );

		lock( PathLocker )
		{
			// Both providers are read before the mount point is cloned and its parents are pruned,
			// and they are used afterwards to remove resolvers.
			IDocument linkTargetProvider = VfsNodeExtensions.GetPrimaryLinkTarget( mountedDirectory.Backend ).Provider;
			IDocument contentProvider = mountedDirectory.Content.Provider;

			// Clone on the mount point and the empty-parent pruning both run while the mount flag
			// is set on the mount point and its ancestors.
			RunMounting( mountPoint, () =>
			{
				mountPoint.Clone();
				RemoveEmptyParents( fileSystem, mountedDirectory );
			} );

			// Resolvers for the content provider's protocol are removed from the link target's
			// provider and from this file system's provider.
			RemoveResolvers( new IDocument[] { linkTargetProvider, vfsProvider }, contentProvider );
		}
	}

	public static void UnmountProvider( this EntryFilter fileSystem, DirectoryNode mountedDirectory )
	{
		if( fileSystem == null ) throw new ArgumentNullException( "fileSystem" );

		Unmount( ( ( IObjectFactory2 )fileSystem ).Create3<ReadOnlyFileSystem>(), mountedDirectory );
	}

	public static void RemoveLink( this ReadOnlyFileSystem fileSystem, NodePath link )
	{
		if( link == null ) throw new ArgumentNullException( "link" );
		if( link.IsRoot ) throw new ArgumentException( "link" );

		VfsNode node = fileSystem.GetEntry( link );

		// Only an entry whose IsFile is true passes. If that entry is not a DirectoryNode, the
		// as-cast yields null and Unmount throws ArgumentNullException for mountedDirectory.
		if( !node.IsFile )
		{
			throw new FileSystemException( StringFormatter.Format( TargetNotMountableErrorFormat, new object[] { link } ) );
		}

		Unmount( fileSystem, node as DirectoryNode );
	}

	public static void RemoveLinkFromProvider( this EntryFilter fileSystem, NodePath link )
	{
		if( fileSystem == null ) throw new ArgumentNullException( "fileSystem" );

		RemoveLink( ( ( IObjectFactory2 )fileSystem ).Create3<ReadOnlyFileSystem>(), link );
	}

	#endregion

	#region Helpers

	private static void RemoveResolvers( IEnumerable<IDocument> providers, IDocument contentProvider )
	{
		// Each provider drops the protocol and reports the provider it had resolved for it. Only
		// one reported provider has its entries disposed, even when both providers reported one.
		string protocol = contentProvider.DetachedName2;
		ConcurrentBag<IDocument> removed = new ConcurrentBag<IDocument>();
		foreach( IDocument provider in providers )
		{
			RemoveResolver( protocol, provider, removed );
		}

		IDocument first = removed.FirstOrDefault();
		if( first != null ) VfsProviderExtensions.DisposeEntriesThroughLastFile( first );
	}

	private static void RemoveResolver( string protocol, IDocument provider, ConcurrentBag<IDocument> removed )
	{
		// A provider is never stripped of its own protocol.
		if( protocol.Equals( provider.DetachedName2, StringComparison.OrdinalIgnoreCase ) )
			return;

		IScriptContext context = AsScriptContext( provider );
		if( context == null )
		{
			return;
		}

		// The resolved provider is looked up before the protocol is removed from the resolver, so
		// it can still be found and reported.
		IDocument resolved = context.GetResolver().FindProvider( protocol, null );
		if( resolved != null )
		{
			removed.Add( resolved );
		}

		context.TransformResolver( resolver => resolver.WithoutProtocol( protocol ) );
	}

	/// <summary>
	/// Walks up from the mounted directory's parent while each node is not loaded, is not a mount
	/// point and has no child besides the one just climbed from. It remembers the highest such node
	/// and calls Clone on it. Example: for a link at /a/b/l where b holds only l, a also holds c,
	/// and neither a nor b is loaded, the walk marks b, stops at a and clones b. If the walk stops
	/// on a mount point, nothing is cloned.
	/// </summary>
	private static void RemoveEmptyParents( ReadOnlyFileSystem fileSystem, DirectoryNode mountedDirectory )
	{
		INode emptyParent = null;
		INode excluded = mountedDirectory.GetBackend();
		INode current = fileSystem.GetEntry( mountedDirectory.Parent.Path ).GetBackend();

		while( !current.IsLoaded && !current.IsMountPoint && !current.GetChildren().Any( child => !child.Equals( excluded ) ) )
		{
			emptyParent = current;
			excluded = current;
			current = fileSystem.GetEntry( ( NodePath )current.Parent.FullPath.Value ).GetBackend();
		}

		if( current.IsMountPoint ) emptyParent = null;

		if( emptyParent != null ) emptyParent.Clone();
	}

	/// <summary>
	/// The action's exception, if any, still propagates; the finally block only resets the flag.
	/// </summary>
	private static void RunMounting( INode node, Action action )
	{
		try
		{
			SetMountFlag( node, true );
			action.Invoke();
		}
		finally
		{
			SetMountFlag( node, false );
		}
	}

	private static void SetMountFlag( INode node, bool mounting )
	{
		// The flag is stored on the node and every ancestor that is an INodeBuilder; others are skipped.
		EnumerableExtensions.ForEach( VfsNodeExtensions.EnumerateSelfAndAncestors( node, null ), sibling =>
		{
			INodeBuilder builder = sibling as INodeBuilder;
			if( builder != null ) builder.LinkTarget.SetValue<bool>( sibling, "___Rebex.MountContext", mounting );
		} );
	}

	private static string GetTemporaryRootName()
	{
		return NameGenerator.GenerateName<TempRootKey>( TempRoot );
	}

	/// <summary>
	/// Providers that are not an IScriptContext are left unchanged; each other provider gets a
	/// ProviderResolver holding only this resolver applied to its context.
	/// </summary>
	private static void RegisterResolver( IDocument provider, IDocument resolver )
	{
		if( resolver.DetachedName2.Equals( provider.DetachedName2, StringComparison.OrdinalIgnoreCase ) )
			return;

		IScriptContext context = AsScriptContext( provider );
		if( context != null ) context.ApplyResolver( new ProviderResolver( ( IEnumerable<IDocument> )new IDocument[] { resolver } ) );
	}

	private static IScriptContext AsScriptContext( IDocument provider )
	{
		return provider as IScriptContext;
	}

	/// <summary>
	/// Returns true when the parent entry's IsFile is false; CreateLink calls it only after
	/// confirming that the parent exists.
	/// </summary>
	private static bool IsParentInvalid( ReadOnlyFileSystem fileSystem, NodePath link )
	{
		return !fileSystem.GetEntry( link.Parent ).IsFile;
	}

	#endregion

	/// <summary>
	/// Has no members; the type and its single static instance serve only as the key for temporary
	/// root names.
	/// </summary>
	private class TempRootKey
	{
	}
}
