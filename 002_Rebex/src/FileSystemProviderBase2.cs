/*
 * Routes generic node operations to directory or file handlers, chosen by each node's IsLink flag:
 * a node whose IsLink is false is cast to DirectoryNode, and any other node to FileNode. Derived
 * classes supply the per-kind lookups, enumeration, timestamps, file sizes and file opening.
 * Directory size, directory content and attributes get fixed defaults here. Existence checks and
 * child listings read a SearchScope bit mask through the two flag helpers.
 */
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Provider base which dispatches node operations to separate directory and file handlers.
/// </summary>
internal abstract class FileSystemProviderBase2 : FileSystemProviderBase
{
    #region Abstract members

    protected abstract FileTimes GetDirectoryAttributes( DirectoryNode directory );

    protected abstract FileTimes GetFileAttributes( FileNode file );

    protected abstract DirectoryNode GetChildDirectory( string name, DirectoryNode parent );

    protected abstract IEnumerable<DirectoryNode> EnumerateDirectories( DirectoryNode parent );

    protected abstract IEnumerable<FileNode> EnumerateFiles( DirectoryNode parent );

    protected abstract bool IsDirectory( NodePath path );

    protected abstract bool IsFile( NodePath path );

    protected abstract long GetFileSize( FileNode file );

    protected abstract NodeInfo OpenFile( FileNode file, AccessOptions options );

    protected abstract VfsNode GetChildFile( string name, DirectoryNode parent );

    #endregion

    #region Constructors

    protected FileSystemProviderBase2()
    {
    }

    protected FileSystemProviderBase2( ProfileSet settings )
        : base( settings )
    {
    }

    #endregion

    #region Methods

    /// <summary>
    /// Both branches return the node's own Attributes property, so no derived class is consulted
    /// for attributes.
    /// </summary>
    protected override NodeAttributes ReadAttributes( VfsNode node )
    {
        if( !node.IsLink ) return GetDirectoryInfo( ( DirectoryNode )node );
        return GetFileInfo( ( FileNode )node );
    }

    protected NodeAttributes GetDirectoryInfo( DirectoryNode directory )
    {
        return directory.Attributes;
    }

    protected NodeAttributes GetFileInfo( FileNode file )
    {
        return file.Attributes;
    }

    protected override FileTimes GetDateTimeInfoCore( VfsNode node )
    {
        if( !node.IsLink ) return GetDirectoryAttributes( ( DirectoryNode )node );
        return GetFileAttributes( ( FileNode )node );
    }

    /// <summary>
    /// The file test runs first, so a path for which both IsFile and IsDirectory are true yields a
    /// file node; null means neither test matched.
    /// </summary>
    protected override VfsNode CreateEntryCore( string name, DirectoryNode parent )
    {
        NodePath path = parent.Path.Combine( name );

        if( IsFile( path ) ) return GetChildFile( name, parent );
        if( IsDirectory( path ) ) return GetChildDirectory( name, parent );
        return null;
    }

    /// <summary>
    /// The derived enumerations are called here, but Union defers iteration until the caller
    /// enumerates and drops duplicates by default equality. Files come before directories, and a
    /// scope with neither flag yields an empty sequence.
    /// </summary>
    protected override IEnumerable<VfsNode> GetChildrenCore( DirectoryNode directory, SearchScope scope )
    {
        IEnumerable<VfsNode> children = Enumerable.Empty<VfsNode>();

        if( HasFilesFlag( scope ) ) children = children.Union( EnumerateFiles( directory ).Cast<VfsNode>() );
        if( HasDirectoriesFlag( scope ) ) children = children.Union( EnumerateDirectories( directory ).Cast<VfsNode>() );

        return children;
    }

    /// <summary>
    /// When the directory test matches, the method returns at once, so IsFile is not called for a
    /// path already found as a directory.
    /// </summary>
    protected override bool ExistsCore( NodePath path, SearchScope scope )
    {
        bool exists = false;

        // Each flag calls its matching check here: the directories flag tests IsDirectory and the
        // files flag tests IsFile.
        if( HasDirectoriesFlag( scope ) ) exists = IsDirectory( path );
        if( exists ) return exists;

        if( HasFilesFlag( scope ) ) exists = IsFile( path );
        return exists;
    }

    /// <summary>
    /// True only when every bit of SearchScope.Files is present, so a scope holding both flags
    /// passes both helpers.
    /// </summary>
    protected static bool HasFilesFlag( SearchScope scope )
    {
        return ( scope & SearchScope.Files ) == SearchScope.Files;
    }

    protected static bool HasDirectoriesFlag( SearchScope scope )
    {
        return ( scope & SearchScope.Directories ) == SearchScope.Directories;
    }

    protected override long GetLengthCore( VfsNode node )
    {
        if( !node.IsLink ) return GetDirectorySize( ( DirectoryNode )node );
        return GetFileSize( ( FileNode )node );
    }

    /// <summary>
    /// Directories report a length of zero unless a derived class overrides this.
    /// </summary>
    protected virtual long GetDirectorySize( DirectoryNode directory )
    {
        return 0L;
    }

    protected override NodeInfo GetContentCore( VfsNode node, AccessOptions options )
    {
        if( !node.IsLink ) return OpenDirectory( ( DirectoryNode )node, options );
        return OpenFile( ( FileNode )node, options );
    }

    /// <summary>
    /// The options are ignored, and a directory always yields an empty NodeInfo.
    /// </summary>
    protected NodeInfo OpenDirectory( DirectoryNode directory, AccessOptions options )
    {
        return NodeInfo.CreateEmpty();
    }

    #endregion
}
