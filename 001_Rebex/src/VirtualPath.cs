using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rebex.IO.FileSystem;

///<summary>
///Represents a path to a file or folder
///</summary>
///<remarks>
///<para>Path is a CaSe InseNsItive and immutable object.</para>
///<para>As an empty path, use the <see cref="Empty"/> field.</para>
///</remarks>
public sealed class VirtualPath : IEnumerable<string>, IEquatable<VirtualPath>
{
    /// <summary>
    /// Every relative path is parsed under this fixed root name, so two paths built from strings
    /// always share a root and compare only by their segments.
    /// </summary>
    private const string DefaultRootName = "placeholder";
    public const string Separator = "/";

    private static readonly char[] separatorChars;

    ///<summary>
    ///Represents an empty path.
    ///</summary>
    public static readonly VirtualPath Empty;

    private static readonly IEqualityComparer<VirtualPath> equalityComparer;

    private NodePath node;

    static VirtualPath()
    {
        // Copied once from NodePath so the separator set stays the same as the one the parser
        // uses; GetSeparators hands out copies, so callers cannot change it.
        separatorChars = NodePath.PathSeparators;
        // Must come after separatorChars is assigned, because building a path may depend on the
        // separator set.
        Empty = new VirtualPath(string.Empty);
        equalityComparer = new PathComparer2();
    }

    ///<summary>
    ///Constructs path using the path provided.
    ///</summary>
    ///<exception cref="ArgumentNullException"><paramref name="stringPath"/> is null.</exception>
    public VirtualPath(string stringPath)
    {
        if (stringPath == null) throw new ArgumentNullException(nameof(stringPath));
        // An empty string skips Parse and takes NodePath.Root as its node, so Empty never goes
        // through the relative-path check that could throw.
        if (stringPath.Equals(string.Empty)) { CurrentNode = NodePath.Root; return; }
        Parse(stringPath);
    }

    ///<summary>
    ///Constructs a path using the absolute path provided.
    ///</summary>
    ///<param name="absolutePath"></param>
    ///<exception cref="ArgumentNullException"><paramref name="absolutePath"/> is null.</exception>
    internal VirtualPath(NodePath absolutePath)
    {
        if (absolutePath == null) throw new ArgumentNullException(nameof(absolutePath));
        CurrentNode = absolutePath;
    }

    ///<summary>
    ///Gets the path's root element.
    ///</summary>
    public string Root => CurrentNode.IsRoot ? string.Empty : CurrentNode.ProtocolRoot.FullPath;

    ///<summary>
    ///Gets the path's root data element.
    ///</summary>
    public string RootName => CurrentNode.IsRoot ? string.Empty : CurrentNode.Protocol;

    /// <summary>
    /// Gets whether the path denotes a folder.
    /// </summary>
    public bool IsFolder => CurrentNode.IsFolder;

    /// <summary>
    /// Gets the elements of the path without the first one.
    /// </summary>
    public IEnumerable<string> Components => CurrentNode.Parts.Skip(1);

    /// <summary>
    /// Gets the parent path of this path.
    /// </summary>
    public VirtualPath Parent => new VirtualPath(CurrentNode.Parent);

    /// <summary>
    /// Gets the last element of the path.
    /// </summary>
    public string Name => CurrentNode.Name;

    /// <summary>
    /// Equality, hashing and StartsWith all treat a root path as the empty normalized string, so
    /// every root compares equal to every other root.
    /// </summary>
    public bool IsRoot => CurrentNode.IsFolder;

    /// <summary>
    /// Gets a string representation of this path.
    /// </summary>
    public string FullPath => CurrentNode.NormalizedPath;

    /// <summary>
    /// AsRelative and NormalizedPath branch on this flag, so a rooted path keeps its own node and
    /// normalizes to "/" whatever its segments are.
    /// </summary>
    public bool IsRooted => CurrentNode.IsRoot;

    /// <summary>
    /// Gets an element of the path which has the given index.
    /// </summary>
    public string this[int index] => Components.ElementAt(index);

    /// <summary>
    /// Gets the comparer which determines whether two paths are equal, ignoring case.
    /// </summary>
    public static IEqualityComparer<VirtualPath> EqualityComparer => equalityComparer;

    /// <summary>
    ///     Returns array with all characters treated as path separator or segment separator.
    /// </summary>
    /// <returns>Array of all path separator characters.</returns>
    public static char[] GetSeparators() => separatorChars.ToArray();

    /// <summary>
    /// The actual path element count (index to the last element).
    /// </summary>
    public int Depth => CurrentNode.PartCount() == 0 ? 0 : CurrentNode.PartCount() - 1;

    /// <summary>
    /// Equals, GetHashCode, StartsWith and PathComparer2 all rest on this key, so changing its form
    /// changes equality for every path.
    /// </summary>
    private string NormalizedPath
    {
        get
        {
            if (IsRoot) return string.Empty;
            // Both slashes are forced so that "a/b" and "/a/b/" give the same key, "/a/b/", and
            // StartsWith matches whole segments: "/a/bc/" does not start with "/a/b/".
            return CurrentNode.IsRoot ? "/" : PathHelpers.EnsureLeadingSlash(PathHelpers.EnsureTrailingSlash(FullPath));
        }
    }

    private NodePath CurrentNode
    {
        get { return node; }
        set { node = value; }
    }

    ///<summary>
    ///Returns an enumerator that iterates through the path.
    ///</summary>
    ///<returns>
    ///Enumerator for enumeration.
    ///</returns>
    public IEnumerator<string> GetEnumerator() => Components.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    ///     Indicates whether this path is equal to the other path, ignoring case.
    /// </summary>
    /// <param name="other">A path to compare with this path.</param>
    /// <returns>
    ///     true if the other parameter represents the same path as this path; otherwise, false.
    /// </returns>
    public bool Equals(VirtualPath other)
    {
        // The comparison ignores case, so "Dir/File" and "dir/file" are equal; GetHashCode uses
        // the same ignore-case rule so both stay consistent.
        return other != null && NormalizedPath.Equals(other.NormalizedPath, StringComparison.OrdinalIgnoreCase);
    }

    ///<summary>
    ///Gets a path for the element of the given order.
    ///</summary>
    ///<param name="index">0-based order of the element in the path.</param>
    public VirtualPath GetPrefix(int index)
    {
        // The index is shifted by one because element 0 of the node is the root, which Components
        // skips, so GetPrefix(0) covers the first visible element.
        var localIndex = index + 1;
        return new VirtualPath(CurrentNode.GetSubPath(localIndex));
    }

    /// <summary>
    ///     Indicates whether this path is equal to the other object, ignoring case.
    /// </summary>
    /// <param name="obj">The <see cref="System.Object" /> to compare with this path.</param>
    /// <returns>
    ///     true if the obj parameter is a <see cref="VirtualPath" /> and represents the same path; otherwise, false.
    /// </returns>
    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj.GetType() == GetType() && Equals((VirtualPath)obj);
    }

    ///<summary>
    ///Appends a path to this path.
    ///</summary>
    ///<param name="otherPath">The other path to append.</param>
    ///<returns>A new <see cref="VirtualPath">path</see>.</returns>
    public VirtualPath Append(string otherPath) => new VirtualPath(CurrentNode.Combine(otherPath));

    ///<summary>
    ///Appends a path in a string format to this path.
    ///</summary>
    ///<param name="pathString">The other path in string to append.</param>
    ///<returns>A new <see cref="VirtualPath">path</see> created from current path and path argument.</returns>
    public VirtualPath AppendRelative(string pathString) => new VirtualPath(CurrentNode.Combine(pathString));

    /// <summary>
    ///     Appends a path segment to the relative form of this path.
    /// </summary>
    /// <param name="segment">The segment to append</param>
    /// <returns>A new <see cref="VirtualPath" /> instance.</returns>
    public VirtualPath AppendToRelative(string segment) => AsRelative().AppendRelative(segment);

    /// <summary>
    /// Creates a new <see cref="VirtualPath"/> object without the root data element.
    /// </summary>
    public VirtualPath AsRelative()
    {
        // A rooted path is returned as the same instance; any other path is rebuilt from the node
        // without its root element.
        return IsRooted ? this : new VirtualPath(CurrentNode.GetDirectory());
    }

    /// <summary>
    /// Tries to find given path at the beginning of this path.
    /// </summary>
    /// <param name="otherPath">The other path</param>
    /// <returns>True, if the path starts with the other path, else False.</returns>
    public bool StartsWith(VirtualPath otherPath)
    {
        if (otherPath == null) throw new ArgumentNullException(nameof(otherPath));
        // A root only starts with another root; a non-root path never starts with a root, since
        // IsRoot is false in that branch.
        if (IsRoot && !otherPath.IsRoot) return false;
        if (!IsRoot && otherPath.IsRoot) return IsRoot;
        // An ordinal ignore-case prefix match on normalized keys, so "/A/B/C/" starts with
        // "/a/b/".
        return NormalizedPath.StartsWith(otherPath.NormalizedPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    ///     Determines whether two <see cref="VirtualPath" /> instances are equal, ignoring case.
    /// </summary>
    /// <param name="left">The left path.</param>
    /// <param name="right">The right path.</param>
    /// <returns>true if the paths are equal; otherwise, false.</returns>
    public static bool operator ==(VirtualPath left, VirtualPath right) => Equals(left, right);

    /// <summary>
    ///     Determines whether two <see cref="VirtualPath" /> instances are not equal, ignoring case.
    /// </summary>
    /// <param name="left">The left path.</param>
    /// <param name="right">The right path.</param>
    /// <returns>true if the paths are not equal; otherwise, false.</returns>
    public static bool operator !=(VirtualPath left, VirtualPath right) => !Equals(left, right);

    /// <summary>
    /// Gets a string that represents this path.
    /// </summary>
    /// <returns>
    /// A string that represents this instance.
    /// </returns>
    public override string ToString() => FullPath;
    /// <summary>
    /// Explicit cast from path to string.
    /// </summary>
    /// <param name="path">
    /// The path to cast.
    /// </param>
    /// <returns>
    /// Path string.
    /// </returns>
    public static explicit operator string(VirtualPath path) => path.FullPath;

    /// <summary>
    /// Implicit cast from string to path.
    /// </summary>
    /// <param name="path">A string to cast to path.</param>
    public static implicit operator VirtualPath(string path) => new VirtualPath(path);

    /// <summary>
    /// Combines the path segments into a single path.
    /// </summary>
    /// <param name="segments">Array of path segments.</param>
    /// <returns>The combined path.</returns>
    public static VirtualPath Combine(params string[] segments) => (VirtualPath)PathHelpers.CombinePaths(segments);

    /// <summary>
    ///     Determines whether path is null or root.
    /// </summary>
    /// <param name="path">Path to be checked</param>
    /// <returns>Whether the <see cref="VirtualPath" /> is null or root.</returns>
    public static bool IsNullOrRoot(VirtualPath path) => path == null || path.IsRoot;

    /// <summary>
    /// Serves as a hash function for a particular type. Performs well on insensitive string.
    /// </summary>
    /// <returns>
    /// A hash code for the current instance.
    /// </returns>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(NormalizedPath);

    /// <summary>
    /// Internal method. Gets <see cref="NodePath"/> class instance describing this path.
    /// </summary>
    internal NodePath GetNode() => CurrentNode;

    private void Parse(string path)
    {
        // Only relative forms are accepted here; any other string throws a NodePathException
        // before a node is built.
        if (!PathHelpers.IsRelativePath(path)) 
        { 
            ThrowInvalidPath(path); 
            return; 
        }
        // The leading slash is trimmed so the string becomes a single relative segment under
        // DefaultRootName; a parse failure is rethrown with the path in the message.
        try { CurrentNode = NodePath.Create(DefaultRootName, new string[] { PathHelpers.TrimLeadingSlash(path) }); }
        catch (NodePathException) { ThrowInvalidPath(path); }
    }

    private static void ThrowInvalidPath(string path) => throw new NodePathException(StringFormatter.Format("{0}{1}.", new object[] { "Invalid Path - ", path }));

    /// <summary>
    /// Same ignore-case rule as Equals, but it also rejects paths whose runtime types differ and
    /// takes null on either side without throwing.
    /// </summary>
    private sealed class PathComparer2 : IEqualityComparer<VirtualPath>
    {
        public bool Equals(VirtualPath firstPath, VirtualPath secondPath)
        {
            if (ReferenceEquals(firstPath, secondPath)) return true;
            if (ReferenceEquals(firstPath, null)) return false;
            if (ReferenceEquals(secondPath, null)) return false;
            if (firstPath.GetType() != secondPath.GetType()) return false;
            return string.Equals(firstPath.NormalizedPath, secondPath.NormalizedPath, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(VirtualPath obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.NormalizedPath);
    }
}
