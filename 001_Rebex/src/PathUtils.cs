using Rebex.Utils.Functional;
using System;
using System.Collections.Generic;
using System.Linq;



/// <summary>
/// NodePath class is an immutable class,
/// that enables to manipulate paths, that represents 
/// a path to any virtual file system node.
/// You can use this class to compare paths and join them.
/// </summary>
internal sealed class NodePath : IEquatable<NodePath>, IEnumerable<string>
{
    
    #region Constants

    private const string InvalidExtensionPathExceptionMessage = "Could not add extension to the root path.";
    public const string InvalidPathPrefix = "Invalid Path - ";

    public static readonly char[] PathSeparators = PathHelpers.PathSeparators;

    private static readonly IEqualityComparer<NodePath> _comparer = new PathComparer();

    public static NodePath Root = new NodePath(string.Empty);

    #endregion

    #region Fileds

    private readonly Func<IEnumerable<string>> _getPathParts;

    private readonly bool _isFolder;

    private readonly string _stringPath;

    private readonly string _normalizedPath;

    private readonly VirtualPath _info;

    /// <summary>
    /// The canonical full path of the current NodePath.
    /// </summary>
    private string _canonicalFullPath;
    #endregion

    #region contructors

    /// <summary>
    /// Creates a new NodePath instance, based on the string path.
    /// </summary>
    /// <param name="stringPath">The path as string</param>
    public NodePath(string stringPath)
    {
        if (stringPath is null)
            throw new ArgumentNullException(nameof(stringPath));

        // The parts are split lazily and memoized, so they are computed once per instance.
        // EnumerateParts reads IsRoot and _canonicalFullPath, which are set later in this
        // constructor. That works only because nothing runs until Parts is first read.
        _getPathParts = new Func<IEnumerable<string>>(EnumerateParts);

        var getPathPartsMemoized = FuncUtils.Memoize(_getPathParts);

        _getPathParts = getPathPartsMemoized;

        //check for empty string path
        if (string.Equals(stringPath, string.Empty))
        {
            IsRoot = true;
            _canonicalFullPath = string.Empty;
            _normalizedPath = string.Empty;
            return;
        }


        var normalized = PathHelpers.EnsureTrailingSlash(stringPath);

        // Any other input must be drive-rooted once the trailing slash is ensured. Otherwise
        // NodePathException is thrown, and its message carries the input.
        if (!PathHelpers.IsDriveRootedPath(normalized))
            throw new Rebex.IO.FileSystem.NodePathException(InvalidPathPrefix + stringPath + '.');

        _stringPath = stringPath;

        // A drive root is the only kind of path marked as a folder.
        _isFolder = PathHelpers.IsDriveRoot(normalized);

        // Equals, GetHashCode and IsUnder all compare this form, ignoring case. FullPath keeps the
        // input as given, except for drive roots.
        _canonicalFullPath = normalized;

        // GetRootedPath reads _stringPath, so _stringPath must already be assigned and must not
        // yet be replaced by the normalized form.
        _normalizedPath = GetRootedPath();

        // NormalizedPath ends with a slash only if the input had one or the path is a drive root.
        if (!PathHelpers.HasTrailingSlash(_stringPath) && !_isFolder)
            _normalizedPath = PathHelpers.TrimTrailingSlash(_normalizedPath);
        else
            _normalizedPath = PathHelpers.EnsureTrailingSlash(_normalizedPath);

        if (_isFolder)
            _stringPath = normalized;

        // Done last, so every other field is already set when this instance is handed to
        // VirtualPath.
        _info = new VirtualPath(this);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Returns the node name of the path, an empty string if path is root or '/' if path is a folder.
    /// </summary>      
    public string Name
    {
        get
        {
            if (IsRoot)
                return string.Empty;

            if (IsFolder)
                return "/";


            // A last segment equal to this marker, in any case, is reported as an empty name.
            string name = PathHelpers.GetLastSegment(_canonicalFullPath);

            if (name.Equals("*______EOF______*", StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            
            return name;
        }
    }

    /// <summary>
    /// Returns the name of the node without extension, an empty string if path is root or '/' if path is a folder.
    /// </summary>
    public string NameWithoutExtension
    {
        get
        {
            if (IsRoot)
                return string.Empty;

            if (IsFolder)
                return "/";


            string name = PathHelpers.GetFileNameWithoutExtension(_canonicalFullPath);

            if (name.Equals("*______EOF______*", StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            
            return name;
        }
    }

    public NodePath ProtocolRoot
    {
        get
        {
            if (IsRoot)
                return Root;

            // Drive name plus ':' and a trailing slash, parsed through the implicit string
            // conversion.
            return (NodePath)PathHelpers.EnsureTrailingSlash(Protocol + ":");
        }
    }

    /// <summary>
    /// Gets a value indicating whether the path has an extension.
    /// </summary>
    public bool HasExtension => !string.IsNullOrEmpty(Extension);

    /// <summary>
    /// Gets a sequence of all path parts of NodePath.
    /// </summary>
    public IEnumerable<string> Parts => _getPathParts();

    public NodePath Parent
    {
        get
        {
            // The parent of a drive root is Root, not the drive itself.
            if (IsRoot || PathHelpers.IsDriveRoot(_canonicalFullPath))
                return Root;

            return (NodePath)PathHelpers.GetParentPath(_canonicalFullPath);
        }
    }

    /// <summary>
    /// Gets the extension of the path, or an empty string if path is root.
    /// </summary>
    public string Extension => !IsRoot ? PathHelpers.GetExtension(_canonicalFullPath) : string.Empty;

    /// <summary>
    /// Gets a value indicating whether path is root.
    /// </summary>
    public bool IsRoot { get; private set; }
    
    /// <summary>
    /// Gets an <see cref="IEqualityComparer{NodePath}"/> that can determine whether two NodePaths are equal.
    /// </summary>
    public static IEqualityComparer<NodePath> Comparer => _comparer;

    /// <summary>
    /// Gets the protocol (drive) of the path.
    /// </summary>
    public string Protocol => !IsRoot ? PathHelpers.GetDriveName(_canonicalFullPath) : string.Empty;

    /// <summary>
    /// Gets a value indicating whether path is a folder.
    /// </summary>
    public bool IsFolder => _isFolder;

    /// <summary>
    /// Gets the normalized path, rooted with '/'.
    /// </summary>
    public string NormalizedPath => _normalizedPath;

    /// <summary>
    /// Gets the string path value.
    /// </summary>
    public string FullPath => _stringPath;

    #endregion

    #region indexer


    [System.Runtime.CompilerServices.IndexerName("PathParts")]
    public string this[int index] => Parts.ElementAt(index);

    #endregion

    #region methods

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();

    public IEnumerator<string> GetEnumerator() => Parts.GetEnumerator();


    /// <summary>
    /// Determines whether the current object is equal to the specified NodePath.
    /// </summary>
    /// <param name="other">The other path, which has to be compare with the current object.</param>
    /// <returns>True if current object and other path are equal, False if paths are not equal orr path parameter is null.</returns>
    public bool Equals(NodePath other)
    {
        // Ordinal compare that ignores case. GetHashCode uses the same comparer, so equal paths
        // hash alike.
        if (other != null)
            return other._canonicalFullPath.Equals(this._canonicalFullPath, StringComparison.OrdinalIgnoreCase);

        return false;
    }

    /// <summary>
    /// Gets the number of parts.
    /// </summary>
    /// <returns>Number of parts.</returns>
    public int PartCount()
    {
        if (!IsRoot)
            return Parts.Count();

        return 0;
    }

    /// <summary>
    /// Gets a sub path up to the part with the specified index.
    /// </summary>
    /// <param name="subPathIndex">The index of the sub path you are looking for. The index must be in the range from
    /// 0 to PartCount - 1.</param>
    /// <returns>A NodePath contained the specified path part.</returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// subPathIndex must be >= 0.</exception>
    public NodePath GetSubPath(int subPathIndex)
    {
        // Root accepts index 0 and returns itself, even though PartCount is 0 for root.
        if (IsRoot && subPathIndex == 0)
            return this;

        int indexRange = PartCount() - 1;
        if ((subPathIndex < 0) || (subPathIndex > indexRange))
            throw new ArgumentOutOfRangeException(nameof(subPathIndex));

        // The last index returns this instance rather than a new path.
        if (subPathIndex == indexRange)
            return this;

        // For example, with three parts and index 1, the first two parts are combined.
        int takeCount = subPathIndex + 1;

        return (NodePath)PathHelpers.CombinePaths(Parts.Take(takeCount).ToArray());
    }

    /// <summary>
    /// Determines whether the specified object is equal to this object.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;

        if (ReferenceEquals(this, obj))
            return true;

        return obj.GetType() == GetType() && Equals((NodePath)obj);
    }

    /// <summary>
    /// Gets the hash code of the current object.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(_canonicalFullPath);

    /// <summary>
    /// Create and returns a new NodePath based on the current one, that is constructed by combining 
    /// the original and the other path part.
    /// </summary>
    /// <returns>The join path.</returns>
    /// <exception cref="ArgumentException">The pathPart is not allowed to be null or empty.</exception>
    public NodePath Combine(string pathPart)
    {
        // Root returns itself before pathPart is checked, so even a null part is accepted on root.
        if (IsRoot)
            return this;

        if (string.IsNullOrEmpty(pathPart))
            throw new ArgumentException(nameof(pathPart));

        return (NodePath)PathHelpers.CombinePaths(new[] { _canonicalFullPath, pathPart });
    }

    /// <summary>
    /// Creates and returns a new NodePath based on the current one, that is constructed by appending
    /// the specified file extension. If NodePath is root, the returned NodePath is this object.
    /// </summary>
    /// <param name="extension">The file name extension with an optional '.' (period) prefix.</param>
    /// <returns>
    /// The new path with the specified extension or, if path is root, this NodePath.
    /// </returns>
    /// <exception cref="Rebex.IO.FileSystem.NodePathException">Extensions can not be added to a folder path.</exception>
    /// <exception cref="ArgumentException">The extension is not allowed to be null or empty.</exception>
    public NodePath WithExtension(string extension)
    {
        // Root returns itself before the extension is validated.
        if (IsRoot)
            return this;

        if (IsFolder)
            throw new Rebex.IO.FileSystem.NodePathException(InvalidExtensionPathExceptionMessage);

        if (string.IsNullOrEmpty(extension))
            throw new ArgumentException(nameof(extension));

        string extensionAdded = extension;

        // For example, "txt" becomes ".txt", while ".txt" is used unchanged.
        if (extensionAdded[0] != '.') extensionAdded = "." + extensionAdded;

        
        // Any existing extension is kept, and the new one is appended after it.
        string resultPath = PathHelpers.TrimTrailingSlash(_canonicalFullPath);

        // A single trailing '.' is dropped, so "a:/f." with "txt" gives "a:/f.txt" rather than
        // "a:/f..txt".
        if (resultPath.Last() == '.')
            resultPath = resultPath.Substring(0, resultPath.Length - 1);

        return (NodePath)(resultPath + extensionAdded);
    }

    /// <summary>
    /// Creates and returns a new NodePath by removing the existing extension and appending the specified one.
    /// </summary>
    /// <param name="extension">
    /// The file name extension with an optional '.' (period) prefix e.g. '.abc' or 'abc'. If no '.'-prefix is given,
    /// '.' will be added automatically.
    /// </param>
    /// <returns>The new path with the new file name extension.</returns>
    public NodePath SiblingWithExtension(string extension)
        => GetDirectory().WithExtension(extension);

    /// <summary>
    /// Creates and returns a new NodePath based on the current one, by removing the existing file name extension.
    /// </summary>
    /// <returns>
    /// The new path with the removed extension.
    /// If NodePath does not have an extension, the returned NodePath is the same object as this instance.
    /// </returns>
    public NodePath GetDirectory()
    {
        // Returns this instance when there is no extension or the path is a drive root. Otherwise
        // it builds the parent path plus the name without its extension.
        if (!HasExtension || PathHelpers.IsDriveRoot(_canonicalFullPath))
            return this;

        return (NodePath)PathHelpers.CombinePaths(new[]
        {
            PathHelpers.EnsureTrailingSlash(PathHelpers.GetParentPath(_canonicalFullPath)) +
            PathHelpers.GetFileNameWithoutExtension(_canonicalFullPath)
        });
    }

    /// <summary>
    /// Gets the path without the drive, rooted with '/', or an empty string if path is root.
    /// </summary>
    public string GetRootedPath()
    {
        if (IsRoot)
            return string.Empty;

        // Built from the input string, not the canonical form.
        return "/" + PathHelpers.StripDriveRoot(_stringPath);
    }

    /// <summary>
    /// Returns a value indicating if the current NodePath starts with the other NodePath.
    /// </summary>
    /// <param name="otherPath">
    /// The other NodePath.
    /// </param>
    /// <returns>
    /// True if the current NodePath starts with the other NodePath, False otherwise.
    /// </returns>
    public bool IsUnder(NodePath otherPath)
    {
        if (otherPath == null)
            throw new ArgumentNullException(nameof(otherPath));

        // Root is under root only, and a non-root path is never under root. A path counts as under
        // itself.
        if (otherPath.IsRoot)
            return this.IsRoot;

        if (IsRoot)
            return false;

        return _canonicalFullPath.StartsWith(otherPath._canonicalFullPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// object.Equals handles nulls on either side, then calls the Equals override.
    /// </summary>
    public static bool operator ==(NodePath left, NodePath right) => object.Equals(left, right);

    public static bool operator !=(NodePath left, NodePath right) => !object.Equals(left, right);

    /// <summary>
    /// Returns the string representation of this <see cref="NodePath"/>.
    /// </summary>
    /// <returns>The fully qualified path.</returns>
    public override string ToString() => FullPath;

    /// <summary>
    /// Throws NullReferenceException when path is null.
    /// </summary>
    public static explicit operator string(NodePath path) => path.FullPath;

    /// <summary>
    /// Runs the full constructor, so it throws for null or non-drive-rooted strings. The static
    /// factories parse their results through it.
    /// </summary>
    public static implicit operator NodePath(string path) => new NodePath(path);

    /// <summary>
    /// Create and returns a new NodePath based on the parts.
    /// </summary>
    /// <param name="pathParts">All part to join.</param>
    /// <returns>New NodePath</returns>
    public static NodePath FromParts(params string[] pathParts) => (NodePath)PathHelpers.CombinePaths(pathParts);

    /// <summary>
    /// Creates and returns a new NodePath based on the specified path and parts.
    /// </summary>
    /// <param name="path">Begining part of the path.</param>
    /// <param name="pathParts">Other parts.</param>
    /// <returns>A new NodePath.</returns>
    public static NodePath CombineWith(NodePath path, params string[] pathParts)
        => (NodePath)PathHelpers.CombinePaths(pathParts.Prepend(path.FullPath).ToArray());


    /// <summary>
    /// Create and returns a new NodePath based on the protocol and other path parts.
    /// </summary>
    /// <param name="protocol">The protocol.</param>
    /// <param name="pathParts">Other parts.</param>
    /// <returns>A new NodePath.</returns>
    public static NodePath Create(string protocol, params string[] pathParts)
        => (NodePath)PathHelpers.JoinPathSegments(pathParts.Prepend(protocol).ToArray());


    /// <summary>
    /// Gets the additional information which can be gathered from the NodePath.
    /// </summary>
    /// <returns>The information of the current object.</returns>
    public VirtualPath GetInfo() => _info;

    /// <summary>
    /// Determines whether the specified path is null or root.
    /// </summary>
    /// <param name="other">The path to evaluate.</param>
    ///<remarks>True if path is null or root, false otherwise.</remarks>
    public static bool IsRootOrNull(NodePath other)
    {
        // Null is treated the same as root.
        if (!ReferenceEquals(other, null))
            return other.IsRoot;

        return true;
    }
    #endregion

    #region Private methods

    /// <summary>
    /// Root yields nothing. With no segments, the whole canonical path is a single part. Otherwise
    /// the last segment is appended after the split segments.
    /// </summary>
    private IEnumerable<string> EnumerateParts()
    {
        if (IsRoot)
            yield break;

        string[] segments = PathHelpers.SplitSegments(_canonicalFullPath).ToArray();

        if (!segments.Any())
        {
            yield return _canonicalFullPath;
            yield break;
        }

        foreach (var part in segments.Concat(new[] { PathHelpers.GetLastSegment(_canonicalFullPath) }))
        {
            yield return part;
        }
    }

    #endregion


    /// <summary>
    /// Same case-insensitive rule as Equals, but two nulls are equal and the types must match
    /// exactly.
    /// </summary>
    private sealed class PathComparer : IEqualityComparer<NodePath>
    {
        #region Methods

        public bool Equals(NodePath firstPath, NodePath secondPath)
        {
            if (firstPath is null)
            {
                if (secondPath is null)
                    return true;

                return false;
            }

            if (secondPath is null)
                return false;

            if (firstPath.GetType() != secondPath.GetType())
                return false;

            return string.Equals(firstPath._canonicalFullPath, secondPath._canonicalFullPath, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(NodePath obj)
        {
            if (obj._canonicalFullPath is null)
                return 0;

            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj._canonicalFullPath);
        }

        #endregion
    }
}

internal class INodeInfo
{
    public INodeInfo(bool flag) => Flag = flag;

    public bool Flag { get; private set; }

    /// <summary>
    /// Returns this same instance when the flag is unchanged, and a new instance only when it
    /// differs.
    /// </summary>
    public INodeInfo WithValue(bool flag)
    {
        if (this.Flag != flag)
            return new INodeInfo(flag);

        return this;
    }
}
