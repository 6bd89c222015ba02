/*
 * Adapts a FileSystemProviderBase2 into a FileOperationsBase by building a private forwarding
 * object in the constructor and handing out its context from CreateContext. That object's read
 * operations call straight back into this class's directory/file dispatch. Its merge, delete,
 * rename, content, attribute and timestamp hooks map to abstract Move and Wrap methods that
 * derived classes implement. Each Wrap method again splits on IsLink, casting to DirectoryNode
 * when it is false and to FileNode otherwise.
 */
using System;
using System.Collections.Generic;

internal abstract class ForwardingProviderBase : FileSystemProviderBase2
{
	/// <summary>
	/// Created once per instance and holding a back reference to this object, so every forwarded
	/// call ends in this class's overrides.
	/// </summary>
	private readonly ForwardingProvider _operations;

	protected abstract DirectoryNode MoveDirectory( DirectoryNode source, DirectoryNode target );

	protected abstract FileNode MoveFile( DirectoryNode target, FileNode file );

	protected abstract DirectoryNode WrapDirectory( DirectoryNode directory );

	protected abstract FileNode WrapFile( FileNode file );

	protected abstract DirectoryNode GetNamedDirectory( DirectoryNode directory, string name );

	protected abstract FileNode GetNamedFile( FileNode file, string name );

	protected abstract FileNode WrapFileStream( FileNode file, NodeInfo content );

	protected abstract DirectoryNode WrapDirectoryProperties( DirectoryNode directory, NodeAttributes attributes );

	protected abstract FileNode WrapFileProperties( FileNode file, NodeAttributes attributes );

	protected abstract DirectoryNode WrapDirectoryAttributes( DirectoryNode directory, FileTimes times );

	protected abstract FileNode WrapFileAttributes( FileNode file, FileTimes times );

	protected ForwardingProviderBase( ProfileSet settings )
		: base( settings )
	{
		// The same settings go to the base class and to the forwarding object; the parameterless
		// constructor passes null to both.
		_operations = new ForwardingProvider( this, settings );
	}

	protected ForwardingProviderBase()
		: this( null )
	{
	}

	protected virtual VfsNode WrapNode( VfsNode node )
	{
		if( !node.IsLink ) return WrapDirectory( ( DirectoryNode )node );
		return WrapFile( ( FileNode )node );
	}

	protected virtual VfsNode GetNamedNode( VfsNode node, string name )
	{
		if( !node.IsLink ) return GetNamedDirectory( ( DirectoryNode )node, name );
		return GetNamedFile( ( FileNode )node, name );
	}

	protected virtual VfsNode WrapStream( VfsNode node, NodeInfo content )
	{
		if( !node.IsLink ) return WrapDirectoryStream( ( DirectoryNode )node, content );
		return WrapFileStream( ( FileNode )node, content );
	}

	/// <summary>
	/// By default the directory is returned unchanged and the content is ignored; only files get a
	/// content-specific wrapper from derived classes.
	/// </summary>
	protected virtual VfsNode WrapDirectoryStream( DirectoryNode directory, NodeInfo content )
	{
		return directory;
	}

	protected virtual VfsNode WrapProperties( VfsNode node, NodeAttributes attributes )
	{
		if( !node.IsLink ) return WrapDirectoryProperties( ( DirectoryNode )node, attributes );
		return WrapFileProperties( ( FileNode )node, attributes );
	}

	protected virtual VfsNode WrapAttributes( VfsNode node, FileTimes times )
	{
		if( !node.IsLink ) return WrapDirectoryAttributes( ( DirectoryNode )node, times );
		return WrapFileAttributes( ( FileNode )node, times );
	}

	/// <summary>
	/// The context comes from the forwarding object rather than from this class's base.
	/// </summary>
	internal override ReadOnlyFileSystem CreateContext()
	{
		return _operations.CreateContext();
	}

	/// <summary>
	/// As a nested class it can call the owner's protected overrides, so each Core method here is a
	/// direct pass-through.
	/// </summary>
	private class ForwardingProvider : FileOperationsBase
	{
		private readonly ForwardingProviderBase _owner;

		public ForwardingProvider( ForwardingProviderBase owner, ProfileSet settings )
			: base( settings )
		{
			_owner = owner;
			// A null owner fails here, with the parameter name altProvider in the exception.
			if( owner == null ) throw new ArgumentNullException( "altProvider" );
		}

		protected override FileTimes GetDateTimeInfoCore( VfsNode node )
		{
			return _owner.GetDateTimeInfoCore( node );
		}

		protected override VfsNode CreateEntryCore( string name, DirectoryNode parent )
		{
			return _owner.CreateEntryCore( name, parent );
		}

		protected override IEnumerable<VfsNode> GetChildrenCore( DirectoryNode directory, SearchScope scope )
		{
			return _owner.GetChildrenCore( directory, scope );
		}

		protected override bool ExistsCore( NodePath path, SearchScope scope )
		{
			return _owner.ExistsCore( path, scope );
		}

		protected override long GetLengthCore( VfsNode node )
		{
			return _owner.GetLengthCore( node );
		}

		protected override NodeInfo GetContentCore( VfsNode node, AccessOptions options )
		{
			return _owner.GetContentCore( node, options );
		}

		/// <summary>
		/// Directory merges become MoveDirectory calls with source and target in the same order;
		/// file merges pass the target first, then the file.
		/// </summary>
		protected override DirectoryNode MergeNodes( DirectoryNode source, DirectoryNode target )
		{
			return _owner.MoveDirectory( source, target );
		}

		protected override FileNode MergeEntry( DirectoryNode target, FileNode file )
		{
			return _owner.MoveFile( target, file );
		}

		/// <summary>
		/// The owner has no dedicated delete hook: the node goes through WrapNode, so WrapDirectory
		/// or WrapFile produces the result.
		/// </summary>
		protected override VfsNode ApplyDelete( VfsNode node )
		{
			return _owner.WrapNode( node );
		}

		/// <summary>
		/// Renames go through GetNamedNode, which picks GetNamedDirectory or GetNamedFile.
		/// </summary>
		protected override VfsNode ApplyRename( VfsNode node, string name )
		{
			return _owner.GetNamedNode( node, name );
		}

		/// <summary>
		/// Saved content reaches WrapStream; for directories the default WrapDirectoryStream
		/// returns the node unchanged.
		/// </summary>
		protected override VfsNode ApplySaveContent( VfsNode node, NodeInfo content )
		{
			return _owner.WrapStream( node, content );
		}

		protected override VfsNode ApplySetAttributes( VfsNode node, NodeAttributes attributes )
		{
			return _owner.WrapProperties( node, attributes );
		}

		protected override VfsNode ApplySetDateTimeInfo( VfsNode node, FileTimes times )
		{
			return _owner.WrapAttributes( node, times );
		}
	}
}
