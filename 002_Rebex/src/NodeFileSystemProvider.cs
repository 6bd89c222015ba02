using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Rebex.IO;
using Rebex.IO.FileSystem;
using Rebex.IO.FileSystem.Internal;


/// <summary>
/// Exposes the node tree of an IDocument to the file server. Every public operation turns provider
/// failures into FileSystemException2 with a response code, so the server only ever sees its own
/// error type.
/// </summary>
internal class NodeFileSystemProvider : FileSystemProvider {


	#region Constants

	/// <summary>
	///   Error message unless a more detailed message is available.
	/// </summary>
	private const string unknownErrorMessage = "I/O error";

	/// <summary>
	///   Message informing that the source and target paths must not be the same.
	/// </summary>
	private const string sourceAndTargetPathAreSameErrorMessage = "Source path and target path should be different.";

	/// <summary>
	///   Message informing a portion of the path is invalid.
	/// </summary>
	private const string invalidPathComponentErrorMessage = "Part of the path {0} is invalid.";

	public const string OperationNotAllowedMessage = "Operation not allowed.";

	#endregion


	#region Properties

	/// <summary>
	///   Virtual file system provider used to access the Vfs.
	/// </summary>
	public IDocument VfsProvider { get; private set; }

	/// <summary>
	///   When set, written content is stored back to the nodes.
	/// </summary>
	public bool IsReadOnly { get; set; }

	/// <summary>
	///   Node query of the provider, if the provider offers one.
	/// </summary>
	private INodeQuery NodeQuery { get; set; }

	#endregion


	#region Construction

	/// <summary>
	///   Creates a file system on top of the specified provider.
	/// </summary>
	/// <param name="vfsProvider">Provider holding the nodes.</param>
	public NodeFileSystemProvider( IDocument vfsProvider ) {
		if( vfsProvider == null ) throw new ArgumentNullException( nameof( vfsProvider ) );
		VfsProvider = vfsProvider;
		IsReadOnly = false;

		// receive the node query if the provider offers one
		var context = vfsProvider as IScriptContext;
		// NodeQuery is set only when the provider implements IScriptContext; otherwise it stays
		// null.
		if( context != null ) NodeQuery = context.GetResolver();
	}

	#endregion


	#region Methods

	public override IStateReader OpenDirectory( string targetPath, string searchPattern ) {

		// error - target path was not specified
		if( string.IsNullOrEmpty( targetPath ) )
			throw new ArgumentException( "path" );

		// use a wildcard as the default search pattern
		if( string.IsNullOrEmpty( searchPattern ) ) searchPattern = "*";

		DirectoryListing result = null;
		try {

			// receive the directory itself
			INode node;
			// Lookups inside this context are expected to return null for a missing path. Null is
			// mapped to not found below.
			using( FspOperationContext.CreateWithoutThrow() ) {
				node = ((INodeResolver) VfsProvider).SelectNode( (INodePath) targetPath );
			}
			if( node == null ) ThrowNotFound();
			// Mount points are followed to their target. A target that is not a group node is
			// reported as not found.
			var directory = (node.IsMountPoint ? ((IParentNode) node).ResolveTarget() : node) as IGroupNode;
			if( directory == null ) ThrowNotFound();

			// create a collection (might be lazily evaluated) of the directory's contents
			IEnumerable<INode> items = VfsProvider.GetChildren<INode>( (INode) directory, SearchScope.Default2 );

			// filter unless the pattern matches everything
			IEnumerable<INode> contents;
			// A lone "*" skips mask filtering entirely. Any other pattern is matched against each
			// child's FileName.
			if( !IsMatchAll( searchPattern ) ) {
				contents = PathUtil.WhereMatchesMask<INode>( items, item => item.FileName, searchPattern );
			} else {
				contents = items;
			}

			// create the final collection
			result = new DirectoryListing( this, directory, contents );
		}

		// handle exceptions
		catch( FileSystemException2 ) { throw; }
		catch( MissingNodeException ) {
			ThrowNotFound();
		} catch( FileSystemOperationCanceledException e ) {
			ThrowOperationCanceled( e );
		} catch( FileSystemException e ) {
			throw ConvertException( e );
		} catch( Exception e ) {
			ThrowUnknownException( e );
		}
		// Every handler above throws, so result is null here only if no exception occurred and it
		// was never assigned.
		return result;
	}

	public override IStreamChannel OpenFile( string path, AccessMode mode, OpenFlags flags ) {

		// make sure that a path was actually specified
		if( String.IsNullOrEmpty( path ) )
			throw new ArgumentException( "path" );

		// validate the open parameters
		CheckOpenArguments( mode, flags );

		FileHandle result = null;
		try {
			OpenTarget target = OpenNode( path, mode, flags );
			result = new FileHandle( this, target.Node, path, OpenContent( target, flags ), flags );
		}

		// handle exceptions
		catch( FileSystemException2 ) { throw; }
		catch( MissingNodeException ) {
			ThrowNotFound();
		} catch( FileSystemIsReadOnlyException e ) {
			ThrowVolumeIsReadOnly( e );
		} catch( FileSystemOperationCanceledException e ) {
			ThrowOperationCanceled( e );
		} catch( FileSystemException e ) {
			throw ConvertException( e );
		} catch( Exception e ) {
			ThrowUnknownException( e );
		}
		return result;
	}

	public override void CreateDirectory( string path ) {
		INodePath nodePath = (INodePath) path;
		IGroupNode parent = VfsProviderExtensions.CreateDirectory( VfsProvider, nodePath );
		IGroupNode directory = VfsProvider.CreateElementNode( nodePath.Name, parent, new NodeAttributeStore() );

		try {
			VfsProvider.Create( (INode) parent, (INode) directory );
		} catch( ArgumentException e ) {
			if( e.Message.StartsWith( "Node already exists.", StringComparison.OrdinalIgnoreCase ) )
				ThrowAlreadyExists();
			throw;
		} catch( FileSystemIsReadOnlyException e ) {
			ThrowVolumeIsReadOnly( e );
		} catch( FileSystemOperationCanceledException e ) {
			ThrowOperationCanceled( e );
		} catch( FileSystemException e ) {
			throw ConvertException( e );
		}
	}

	public override void DeleteFile( string path ) => DeleteNode( path, SearchScope.File );

	public override void DeleteDirectory( string path ) => DeleteNode( path, SearchScope.Directory );

	public override FileEntry2 GetItem( string path ) {

		// error - target path is null
		if( String.IsNullOrEmpty( path ) )
			throw new ArgumentException( "path" );

		INode node = null;
		try {

			// receive target node
			using( FspOperationContext.CreateWithoutThrow() ) {
				node = ((INodeResolver) VfsProvider).SelectNode( (INodePath) path );
			}
			// GetItem returns null for a missing path rather than raising not found.
			if( node == null ) return null;
		}

		// handle exceptions
		catch( FileSystemException2 ) { throw; }
		catch( MissingNodeException ) {
			ThrowNotFound();
		} catch( FileSystemOperationCanceledException e ) {
			ThrowOperationCanceled( e );
		} catch( FileSystemException e ) {
			throw ConvertException( e );
		} catch( Exception e ) {
			ThrowUnknownException( e );
		}
		return ToInfoResult( node );
	}

	public override void SetItemProperties( string path, FileEntry2 info ) {
		if( String.IsNullOrEmpty( path ) )
			throw new ArgumentException( "path" );

		try {
			// This lookup is not wrapped in the non-throwing context, so a missing path arrives as
			// MissingNodeException.
			INode node = ((INodeResolver) VfsProvider).SelectNode( (INodePath) path );
			SetTimestamps( node, info );
			SetLength( node, info );
		} catch( MissingNodeException ) {
			ThrowNotFound();
		} catch( FileSystemIsReadOnlyException e ) {
			ThrowVolumeIsReadOnly( e );
		} catch( FileSystemOperationCanceledException e ) {
			ThrowOperationCanceled( e );
		} catch( FileSystemException e ) {
			throw ConvertException( e );
		} catch( Exception e ) {
			ThrowUnknownException( e );
		}
	}

	public override void MoveItem( string sourcePath, string targetPath ) {

		// error - source path is null
		if( String.IsNullOrEmpty( sourcePath ) )
			throw new ArgumentException( "sourcePath" );

		// error - target path is null
		if( String.IsNullOrEmpty( targetPath ) )
			throw new ArgumentException( "targetPath" );

		INodePath sourceNodePath = (INodePath) sourcePath;
		INodePath targetNodePath = (INodePath) targetPath;

		try {
		// error - invalid path
		if( sourceNodePath == targetNodePath )
			throw new FileSystemException( sourceAndTargetPathAreSameErrorMessage );

		// a new name without a directory path
		string newName = targetNodePath.Name;

		// parent directory
		INodePath targetParentPath = targetNodePath.Parent;
		// Checks run in this order: the target must not exist, its parent must be a group node,
		// and the source must be an existing file. Directories are therefore rejected with the
		// invalid-path message.
		if( ((INodeResolver) VfsProvider).HasPath( targetNodePath ) ) ThrowAlreadyExists();
		var targetParent = ((INodeResolver) VfsProvider).SelectNode( targetParentPath ) as IGroupNode;
		if( targetParent == null ) throw new FileSystemException( StringFormatter.Format( invalidPathComponentErrorMessage, new object[] { targetNodePath.OriginalPath } ) );

		// source item must be an existing file
		INode subject = ((INodeResolver) VfsProvider).SelectNode( sourceNodePath );
		if( subject == null || !subject.IsFile ) throw new FileSystemException( StringFormatter.Format( invalidPathComponentErrorMessage, new object[] { sourceNodePath.OriginalPath } ) );

			// The data is moved by creating a new node under the target parent and copying the
			// source content into it.
			CopyFileTo( newName, targetParent, subject );
		} catch( FileSystemException2 ) {
			throw;
		} catch( MissingNodeException ) {
			ThrowNotFound();
		} catch( FileSystemIsReadOnlyException e ) {
			ThrowVolumeIsReadOnly( e );
		} catch( FileSystemOperationCanceledException e ) {
			ThrowOperationCanceled( e );
		} catch( FileSystemException e ) {
			throw ConvertException( e );
		}
	}

	public override void CopyItem( string sourcePath, string targetPath ) {

		// error - source path is null
		if( String.IsNullOrEmpty( sourcePath ) )
			throw new ArgumentException( "sourcePath" );

		// error - target path is null
		if( String.IsNullOrEmpty( targetPath ) )
			throw new ArgumentException( "targetPath" );

		string oldPath = sourcePath;
		string newPath = targetPath;

		// The source must exist (otherwise not found) and the target must not exist (otherwise
		// already exists), before any path is split.
		if( !((INodeResolver) VfsProvider).HasPath( (INodePath) sourcePath ) ) ThrowNotFound();
		if( ((INodeResolver) VfsProvider).HasPath( (INodePath) newPath ) ) ThrowAlreadyExists();

		// a new name without a directory path
		string newName = PathUtil.GetFileName( newPath );
		string newParent = PathUtil.GetDirectoryName( newPath );
		string oldParent = PathUtil.GetDirectoryName( oldPath );
		try {
			// When the parent path is the same (compared case-insensitively), the node is handled
			// in place under its new name. Otherwise the primary link target is moved to the new
			// parent first.
			if( SamePath( newParent, oldParent ) ) {
				VfsProvider.FindChildByPath( (INodePath) oldPath, newName );
			} else {
				INode node = VfsNodeExtensions.GetPrimaryLinkTarget( ((INodeResolver) VfsProvider).SelectNode( (INodePath) oldPath ) );
				INode movedNode = VfsProvider.MoveNodeToPath( node, (INodePath) newParent );
				// Renaming is skipped when the moved node already has the new name, ignoring case,
				// so a change that only differs in case is not applied.
				if( !movedNode.FileName.Equals( newName, StringComparison.OrdinalIgnoreCase ) )
					VfsProvider.FindChild( movedNode, newName );
			}
		}

		// handle exceptions
		catch( FileSystemIsReadOnlyException e ) {
			ThrowVolumeIsReadOnly( e );
		} catch( FileSystemOperationCanceledException e ) {
			ThrowOperationCanceled( e );
		} catch( FileSystemException e ) {
			throw ConvertException( e );
		}
	}

	/// <summary>
	/// The forward slash is used as the path separator.
	/// </summary>
	public override PathFormat GetPathFormat() => new PathFormat( '/', '/', ':', false, false, new char[0] );

	/// <summary>
	///   Creates a new file and copies all of source node's data to it.
	/// </summary>
	/// <param name="targetName">Target node name.</param>
	/// <param name="targetParent">Target node's parent.</param>
	/// <param name="sourceNode">Source node.</param>
	private void CopyFileTo( string targetName, IGroupNode targetParent, INode sourceNode ) {

		// create a target file
		global::FileHandle targetFile = new AttributeNode( targetName, targetParent, null, null, null, null );
		// The node returned by Create replaces the local instance. Later writes go to that node.
		targetFile = VfsProvider.Create( (INode) targetParent, (INode) targetFile ) as global::FileHandle;

		// copy data from the source to the file
		Stream sourceContent = VfsProvider.GetNodeEntry( sourceNode, AccessOptions.Read ).GetStream();
		try {
			VfsProvider.SetNodeEntry( (INode) targetFile, NodeInfo.FromStream( sourceContent ) );
		} finally {
			// The source stream is disposed even when storing the copy fails.
			sourceContent?.Dispose();
		}
	}

	/// <summary>
	/// Every provider FileSystemException becomes a generic Failure that keeps its message.
	/// </summary>
	private static FileSystemException2 ConvertException( FileSystemException e ) =>
		new FileSystemException2( ResponseCode.Failure, e.Message );

	private void ThrowOperationCanceled( FileSystemOperationCanceledException e ) {
		string message = GetMessageForOperationCanceled( e );
		throw new FileSystemException2( ResponseCode.OperationCanceled, message );
	}

	private static string GetMessageForOperationCanceled( FileSystemOperationCanceledException e ) {
		// Only the provider's generic user-cancel message is replaced with
		// OperationNotAllowedMessage. Any other cancel message is passed through unchanged.
		if( !e.Message.Equals( "VfsProvider operation canceled by the user.", StringComparison.OrdinalIgnoreCase ) )
			return e.Message;
		return OperationNotAllowedMessage;
	}

	private static void ThrowVolumeIsReadOnly( Exception inner = null ) {
		// The inner exception is not attached. The server receives only the ReadOnly code.
		throw new FileSystemException2( ResponseCode.ReadOnly );
	}

	/// <summary>
	///   Determines whether the search pattern matches everything.
	/// </summary>
	private bool IsMatchAll( string wildcard ) =>
		Equals( "*".Equals( wildcard, StringComparison.OrdinalIgnoreCase ) );

	/// <summary>
	///   Retrieves the content providing access to a file's data.
	///   Creates a proper stream for the open flags.
	/// </summary>
	private NodeInfo OpenContent( OpenTarget target, OpenFlags flags ) {
		Stream inputStream = null;
		NodeInfo replacedContent = null;
		try {
			NodeInfo content = target.Stream;

			// use the already opened content
			if( content != null ) {
				// Truncating modes have already opened the content, so it is reused here instead
				// of being opened a second time.
				inputStream = target.Stream.GetStream();
			}
			// open the node's content
			else {
				// A freshly opened node accepts only plain Read, Write or ReadWrite. Any other
				// flag combination fails with the generic I/O error.
				if( flags != OpenFlags.Read && flags != OpenFlags.Write && flags != OpenFlags.ReadWrite )
					throw new FileSystemException( unknownErrorMessage );
				var options = new AccessOptions( FileSystemExtensions.ToInternalShareMode( flags ) );
				content = VfsProvider.GetNodeEntry( (INode) target.Node, options );
				inputStream = content.GetStream();
			}

			// With IsReadOnly set, a handle that writes works on a detached copy. ReadWrite copies
			// the existing bytes into memory and Write starts from an empty memory stream; Read
			// keeps the entry and its stream as they are. The wrapped stream is stored back to the
			// node only through WriteFile or FileHandle.Synchronize.
			if( IsReadOnly && flags != OpenFlags.Read ) {

				// copy the content to a memory stream
				if( flags == OpenFlags.ReadWrite ) {
					MemoryStream memoryStream = new MemoryStream();
					inputStream.CopyTo( memoryStream );

					// reset the position of the newly created stream to the beginning
					memoryStream.Position = 0L;
					inputStream = memoryStream;
				}

				// start with an empty stream
				if( flags == OpenFlags.Write ) inputStream = new MemoryStream();

				// The original entry is handed to the finally block, which disposes it once the
				// wrapper has replaced it as the returned content.
				replacedContent = content;
				content = NodeInfo.Wrap( inputStream );
			}
			return content;

		} finally {
			replacedContent?.Dispose();
		}
	}

	/// <summary>
	///   Converts <see cref="INode"/> to <see cref="FileEntry2"/>.
	/// </summary>
	private static FileEntry2 ToInfoResult( INode node ) {
		INode target = node;
		// Item type and attributes come from the resolved target, while name, size and timestamps
		// come from the link node itself.
		if( node.IsMountPoint ) target = ((IParentNode) node).ResolveTarget();
		FileTimes timestamps = node.Timestamps;
		Rebex.IO.ItemType type = target.IsDirectory ? Rebex.IO.ItemType.Directory : Rebex.IO.ItemType.File;

		return new FileEntry2( type, FileSystemExtensions.ToInternalAttributes( target.Attributes.FileAttributes ), node.FileName, node.Size, timestamps.CreateTime, timestamps.LastWriteTime, timestamps.LastAccessTime );
	}

	/// <summary>
	///   Navigates to the specified node and receives it. Creates it if
	///   it does not exist, depending on the access mode.
	/// </summary>
	private OpenTarget OpenNode( string path, AccessMode mode, OpenFlags flags ) {
		OpenTarget target = null;

		switch( mode ) {

			// create a new file (if already exists => exception)
			case AccessMode.CreateNew:
				target = OpenCreateNew( path, mode, flags );
				break;

			// create a new file (if already exists => truncate)
			case AccessMode.Create:
				target = OpenCreate( path, mode, flags );
				break;

			// open a file and truncate it (delete all data)
			case AccessMode.Truncate:
				target = OpenTruncate( path, flags );
				break;

			// open an existing file
			case AccessMode.Open:
				target = OpenExisting( path, mode, flags );
				break;

			// open the file or create a new one if it does not exist
			case AccessMode.OpenOrCreate:
				target = OpenOrCreate( path, mode, flags );
				break;

			// unknown access mode
			default:
				ThrowUnknownException( null );
				break;
		}

		// could not create or open a file
		if( target == null )
			ThrowNotFound();

		return target;
	}

	/// <summary>
	///   Opens an existing file or creates a new one if it does not exist.
	/// </summary>
	private OpenTarget OpenOrCreate( string path, AccessMode mode, OpenFlags flags ) {
		// Open is tried first. Creation happens only when the path does not resolve to a node.
		OpenTarget target = OpenExisting( path, mode, flags );
		if( target == null ) {
			target = OpenCreateNew( path, mode, flags ); // new file
		}
		return target;
	}

	/// <summary>
	///   Receives an existing file without opening its content.
	///   If the file does not exist, returns null.
	/// </summary>
	private OpenTarget OpenExisting( string path, AccessMode mode, OpenFlags flags ) {
		INode node;
		using( FspOperationContext.CreateWithoutThrow() ) {
			node = ((INodeResolver) VfsProvider).SelectNode( (INodePath) path );
		}
		if( node == null ) return null;
		if( node.IsMountPoint ) node = ((IParentNode) node).ResolveTarget();

		return new OpenTarget { Node = node as global::FileHandle, Stream = null };
	}

	private OpenTarget OpenTruncate( string path, OpenFlags flags ) => TruncateAndOpen( path, flags );

	/// <summary>
	///   Creates a new file, or truncates it if it already exists.
	/// </summary>
	private OpenTarget OpenCreate( string path, AccessMode mode, OpenFlags flags ) {
		// A missing path is created empty. An existing one goes through the same truncation as
		// AccessMode.Truncate.
		if( !((INodeResolver) VfsProvider).HasPath( (INodePath) path ) ) return CreateAndOpenFile( path );
		return TruncateAndOpen( path, flags );
	}

	/// <summary>
	///   Opens the file and deletes all of its content.
	/// </summary>
	private OpenTarget TruncateAndOpen( string path, OpenFlags flags ) {
		INode node = ((INodeResolver) VfsProvider).SelectNode( (INodePath) path );
		if( node.IsMountPoint ) node = ((IParentNode) node).ResolveTarget();
		var file = node as global::FileHandle;

		// Under Read flags the entry is replaced by empty content before it is reopened. Under
		// other flags, emptiness comes from the SetLength(0) in ResetStream.
		if( flags == OpenFlags.Read ) VfsProvider.SetNodeEntry( (INode) file, NodeInfo.CreateEmpty() );
		NodeInfo content = VfsProvider.GetNodeEntry( node, new AccessOptions( FileSystemExtensions.ToInternalShareMode( flags ) ) );
		Stream stream = content.GetStream();
		ResetStream( stream, 0L );
		// This stores the emptied stream back only when IsReadOnly is set; otherwise WriteFile
		// does nothing.
		WriteFile( node, stream );

		return new OpenTarget { Stream = content, Node = file };
	}

	/// <summary>
	///   Creates a new file.
	/// </summary>
	private OpenTarget OpenCreateNew( string path, AccessMode mode, OpenFlags flags ) {

		// An existing path fails with the generic Unknown error, not AlreadyExists.
		if( ((INodeResolver) VfsProvider).HasPath( (INodePath) path ) )
			ThrowUnknownException( null );

		return CreateAndOpenFile( path );
	}

	/// <summary>
	///   Creates a new file after automatically determining its parent folder.
	/// </summary>
	private OpenTarget CreateAndOpenFile( string path ) {

		// determine the file's name and parent directory
		string fileName = PathUtil.GetFileName( path );
		string directoryPath = PathUtil.GetDirectoryName( path );

		// The parent directory must already exist; mount points are followed. The new node is
		// built by the parent's own provider but added through VfsProvider.
		INode node = ((INodeResolver) VfsProvider).SelectNode( (INodePath) directoryPath );
		INode parent = node.IsMountPoint ? ((IParentNode) node).ResolveTarget() : node;

		// create the file
		global::FileHandle newFile = parent.Provider.CreateAttributeNode( fileName, parent as IGroupNode, new NodeAttributeStore() );
		newFile = (global::FileHandle) VfsProvider.Create( (INodePath) directoryPath, (INode) newFile );

		return new OpenTarget { Node = newFile, Stream = null };
	}

	private static bool SamePath( string path0, string path1 ) => path0.Equals( path1, StringComparison.OrdinalIgnoreCase );

	/// <summary>
	///   Sets the stream's length unless it already has it.
	/// </summary>
	private Stream ResetStream( Stream inStream, long length ) {
		// SetLength is called only when the length differs. A stream that already has the
		// requested length is left untouched.
		if( inStream.Length != length ) inStream.SetLength( length );
		return inStream;
	}

	/// <summary>
	///   Writes contents of a stream to a node.
	/// </summary>
	private void WriteFile( INode node, Stream content ) {
		if( IsReadOnly ) VfsProvider.SetNodeEntry( node, NodeInfo.FromContent( content ) );
	}

	/// <summary>
	///   Changes the length of a file.
	/// </summary>
	private void SetLength( INode node, FileEntry2 info ) {
		if( !HasLength( info ) ) return;

		using( NodeInfo content = VfsProvider.GetNodeEntry( node, AccessOptions.ReadWrite ) ) {
			Stream stream = content.GetStream();
			ResetStream( stream, info.Length );
			WriteFile( node, stream );
		}
	}

	/// <summary>
	///   Modifies the timestamps of a node.
	/// </summary>
	private void SetTimestamps( INode node, FileEntry2 info ) {
		if( !HasTimestamps( info ) ) return;

		// Times that are not flagged keep the node's current values. For example, if only
		// LastWriteTime is flagged, the creation and access times are written back unchanged.
		DateTime lastAccessTime = (info.Options & SecurityOptions.LastAccessTime) == SecurityOptions.LastAccessTime ? info.LastAccessTime : node.Timestamps.LastAccessTime;
		DateTime lastWriteTime = (info.Options & SecurityOptions.LastWriteTime) == SecurityOptions.LastWriteTime ? info.LastWriteTime : node.Timestamps.LastWriteTime;
		DateTime creationTime = (info.Options & SecurityOptions.CreationTime) == SecurityOptions.CreationTime ? info.CreationTime : node.Timestamps.CreateTime;

		FileTimes value = new FileTimes( creationTime, lastAccessTime, lastWriteTime );
		VfsProvider.SetAttribute( node, value );
	}

	/// <summary>
	/// The method returns true if at least one of the three time flags is set.
	/// </summary>
	private static bool HasTimestamps( FileEntry2 info ) => (info.Options & (SecurityOptions.CreationTime | SecurityOptions.LastWriteTime | SecurityOptions.LastAccessTime)) != 0;
	private bool HasLength( FileEntry2 info ) => (info.Options & SecurityOptions.Length) != 0;

	#region Exception specification

	/// <summary>
	///   Throws an unknown I/O error wrapping the inner exception.
	/// </summary>
	private static void ThrowUnknownException( Exception inner ) {
		throw new FileSystemException2( ResponseCode.Unknown, 0, unknownErrorMessage, inner );
	}

	/// <summary>
	///   Deletes a file or a directory.
	/// </summary>
	private void DeleteNode( string path, SearchScope kind ) {

		// error - path not specified
		if( String.IsNullOrEmpty( path ) )
			throw new ArgumentException( path );

		try {
			INode node = ((INodeResolver) VfsProvider).SelectNode( (INodePath) path );
			// The kind is checked against the link target, and a mismatch is reported as not
			// found. A directory is removed only when it has no children, otherwise the error is
			// DirectoryNotEmpty.
			EnsureKind( node, kind );
			EnsureDirectoryEmpty( node );
			VfsProvider.RemoveNode( node );
		} catch( FileSystemException2 ) {
			throw;
		} catch( MissingNodeException ) {
			ThrowNotFound();
		} catch( FileSystemIsReadOnlyException e ) {
			ThrowVolumeIsReadOnly( e );
		} catch( FileSystemOperationCanceledException e ) {
			ThrowOperationCanceled( e );
		} catch( FileSystemException e ) {
			throw ConvertException( e );
		} catch( Exception e ) {
			ThrowUnknownException( e );
		}
	}

	/// <summary>
	///   Fails if the node is a directory that still has children.
	/// </summary>
	private void EnsureDirectoryEmpty( INode node ) {
		if( !node.IsDirectory ) return;
		if( node.GetChildren().Any() )
			throw new FileSystemException2( ResponseCode.DirectoryNotEmpty );
	}

	/// <summary>
	///   Fails if the node (or its link target) is not of the expected kind.
	/// </summary>
	private void EnsureKind( INode node, SearchScope kind ) {
		INode target = node;
		if( node.IsMountPoint ) target = ((IParentNode) node).ResolveTarget();
		if( target.Kind != kind ) ThrowNotFound();
	}

	private static void ThrowNotFound() => throw CreateException( ResponseCode.NotFound );

	private void ThrowAlreadyExists() => throw new FileSystemException2( ResponseCode.AlreadyExists );

	#endregion

	#endregion


	private abstract class OpenNodeBase : IFlowControl {

		private bool disposed;

		protected OpenNodeBase( NodeFileSystemProvider owner, INode node ) {
			Owner = owner;
			Node = node;
			disposed = false;
		}

		protected NodeFileSystemProvider Owner { get; private set; }

		protected INode Node { get; private set; }

		protected abstract void ReleaseResources( bool disposing );

		/// <summary>
		/// The flag is set only after ReleaseResources returns. Repeated calls are ignored, but if
		/// a release throws, a later call tries again.
		/// </summary>
		void IFlowControl.ReleaseResources( bool disposing ) {
			if( disposed ) return;
			ReleaseResources( disposing );
			disposed = true;
		}

		void IFlowControl.ApplyInfo( FileEntry2 info ) {
			ThrowIfDisposed();
			ApplyInfo( info );
		}

		protected void ThrowIfDisposed() {
			if( disposed ) throw new ObjectDisposedException( GetType().Name );
		}

		protected virtual void ApplyInfo( FileEntry2 info ) {
			try {
				Owner.SetTimestamps( Node, info );
			} catch( Exception e ) {
				ThrowUnknownException( e );
			}
		}
	}


	private class DirectoryListing : OpenNodeBase, IStateReader, IFlowControl {

		private readonly IEnumerator<FileEntry2> internalEnumerator;

		public DirectoryListing( NodeFileSystemProvider owner, IGroupNode directory, IEnumerable<INode> children ) : base( owner, directory ) {
			if( directory == null ) throw new ArgumentNullException( "directory" );
			if( children == null ) throw new ArgumentNullException( "children" );

			FileTimes timestamps = directory.Timestamps;

			// Both "." and ".." carry the listed directory's own timestamps and a size of 0, and
			// they always come first in the listing.
			var currentInfo = new FileEntry2( Rebex.IO.ItemType.Directory, null, ".", 0L, timestamps.CreateTime, timestamps.LastWriteTime, timestamps.LastAccessTime );
			var parentInfo = new FileEntry2( Rebex.IO.ItemType.Directory, null, "..", 0L, timestamps.CreateTime, timestamps.LastWriteTime, timestamps.LastAccessTime );
			// Children are converted lazily, so errors from the child collection or ToInfoResult
			// appear during GetNextItem, outside the exception mapping in OpenDirectory.
			var childrenEnumerable = children.Select( ToInfoResult ).Prepend( parentInfo ).Prepend( currentInfo );
			internalEnumerator = childrenEnumerable.GetEnumerator();
		}

		FileEntry2 IStateReader.GetNextItem() {
			ThrowIfDisposed();
			if( !internalEnumerator.MoveNext() ) return null;
			return internalEnumerator.Current;
		}

		protected override void ReleaseResources( bool disposing ) => internalEnumerator.Dispose();

	}


	private class FileHandle : OpenNodeBase, IStreamChannel, IFlowControl {

		private readonly OpenFlags openFlags;

		private bool dirty;

		public FileHandle( NodeFileSystemProvider owner, global::FileHandle fileNode, string originalFilePath, NodeInfo content, OpenFlags flags ) : base( owner, fileNode ) {

			// error - the file node was not supplied
			if( fileNode == null ) throw new ArgumentNullException( "fileNode" );

			// error - the original file path was not supplied
			if( originalFilePath == null ) throw new ArgumentNullException( "originalFilePath" );

			// error - the file content was not supplied
			if( content == null ) throw new ArgumentNullException( "content" );

			OriginalPath = originalFilePath;
			Content = content;
			dirty = false;
			openFlags = flags;
		}

		public string OriginalPath { get; private set; }

		public NodeInfo Content { get; private set; }

		long IStreamChannel.Seek2( SeekMode origin, long offset ) {
			try {
				SeekOrigin seekOrigin = FileSystemExtensions.ToSeekOrigin( origin );
				return Content.GetStream().Seek( offset, seekOrigin );
			} catch( FileSystemException e ) {
				throw ConvertException( e );
			} catch( Exception e ) {
				// Non-provider failures get an operation-specific code: SeekFailed, ReadFailed or
				// WriteFailed.
				throw FileSystemProvider.CreateException( ResponseCode.SeekFailed, e );
			}
		}

		int IStreamChannel.Read2( byte[] buffer, int offset, int count ) {
			ArgumentValidator.CheckBuffer( buffer, offset, count );
			ProviderStream.CheckCanRead( openFlags );
			try {
				return Content.GetStream().Read( buffer, offset, count );
			} catch( FileSystemException e ) {
				throw ConvertException( e );
			} catch( Exception e ) {
				throw FileSystemProvider.CreateException( ResponseCode.ReadFailed, e );
			}
		}

		void IStreamChannel.Write3( byte[] buffer, int offset, int count ) {
			ArgumentValidator.CheckBuffer( buffer, offset, count );
			ProviderStream.CheckCanWrite( openFlags );
			try {
				// The handle is marked dirty before writing, so a write that fails partway is
				// still synchronised on release.
				MarkDirty();
				Content.GetStream().Write( buffer, offset, count );
			} catch( FileSystemIsReadOnlyException e ) {
				ThrowVolumeIsReadOnly( e );
			} catch( FileSystemException e ) {
				throw ConvertException( e );
			} catch( Exception e ) {
				throw FileSystemProvider.CreateException( ResponseCode.WriteFailed, e );
			}
		}

		/// <summary>
		/// Flush always throws NotSupportedException.
		/// </summary>
		void IStreamChannel.Flush() => throw new NotSupportedException();

		protected override void ApplyInfo( FileEntry2 info ) {
			base.ApplyInfo( info );

			try {
				// A length change is synchronised at once rather than waiting for release, and
				// this also clears the dirty flag.
				if( Owner.HasLength( info ) ) {
					Content.GetStream().SetLength( info.Length );
					Synchronize();
				}
			} catch( FileSystemException e ) {
				throw ConvertException( e );
			} catch( Exception e ) {
				ThrowUnknownException( e );
			}
		}

		/// <summary>
		/// The order is Release, then write-back, then Dispose. Dirty content is synchronised
		/// before the content object goes away. Release gets the inverse of the disposing argument.
		/// </summary>
		protected override void ReleaseResources( bool disposing ) {
			try {
				Content.Release( !disposing );
				if( dirty ) Synchronize();
				Content.Dispose();
			} catch( FileSystemException e ) {
				throw ConvertException( e );
			} catch( Exception e ) {
				ThrowUnknownException( e );
			}
		}

		private void Synchronize() {
			NodeFileSystemProvider owner = Owner;
			// Write-back starts from position 0 so the whole stream is stored, not just the part
			// after the last read or write. The dirty flag is cleared even when nothing is written
			// back.
			if( owner.IsReadOnly ) {
				Content.GetStream().Position = 0L;
				owner.VfsProvider.SetNodeEntry( Node, Content );
			}
			MarkClean();
		}

		private void MarkDirty() => dirty = true;

		private void MarkClean() => dirty = false;
	}


	/// <summary>
	/// This holds the file node and, for truncating modes only, content that is already open.
	/// Stream stays null when the content still has to be opened.
	/// </summary>
	private class OpenTarget {

		public global::FileHandle Node { get; set; }

		public NodeInfo Stream { get; set; }
	}
}
