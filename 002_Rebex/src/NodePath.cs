/*
 * Wraps an INodePath to give paths separated by "/", and never changes a path after construction.
 * The string constructor validates the input, trims any leading slash and parses it under a
 * placeholder root segment. Segments, indexing, enumeration and Depth then leave that first
 * segment out. Equality, hashing, IsUnder and PathComparer all compare EqualityString, ignoring
 * case under ordinal comparison. Combine, Append, Parent and GetSubPath delegate to INodePath and
 * wrap the result in a new NodePath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.IO.FileSystem;

/// <summary>
/// Path of the node.
/// </summary>
/// <remarks>
///     <para> This is a immutable class. All method which result path value returns new <see cref="NodePath"/> instance.</para>
/// </remarks>
internal sealed class NodePath : IEnumerable<string>, IEquatable<NodePath>
{
    /// <summary>
    /// The placeholder becomes the first segment of every parsed path, and Segments and Depth skip
    /// it.
    /// </summary>
    private const string placeholder = "placeholder"; // .NET cannot deal with fully relative path.
    public const string Separator = "/";

    private static readonly char[] separator;
    /// <summary>
    /// The static constructor builds Empty from "", which maps to INodePath.Empty without parsing.
    /// </summary>
    public static readonly NodePath Empty;
    private static readonly IEqualityComparer<NodePath> equalityComparer;
    private INodePath m_absPath;

    public NodePath(string stringPath)
    {
        if (stringPath == null) throw new ArgumentNullException(nameof(stringPath));

        // An empty string bypasses Parse and its validation and maps straight to INodePath.Empty.
        if (!stringPath.Equals(string.Empty))
            Parse(stringPath);
        else
            AbsolutePath = INodePath.Empty;
    }

    internal NodePath(INodePath absolutePath)
    {
        if (absolutePath == default(INodePath))
            throw new ArgumentNullException(nameof(absolutePath));

        AbsolutePath = absolutePath;
    }

    /// <summary>
    /// Get a directory component.
    /// </summary>
    public string Directory
    {
        // Returns empty when the underlying path is empty, so this only yields a value for other
        // paths.
        get { return AbsolutePath.IsEmpty ? string.Empty : AbsolutePath.Directory; }
    }

    /// <summary>
    /// Gets a file component.
    /// </summary>
    public string FileName
    {
        get { return AbsolutePath.IsEmpty ? string.Empty : AbsolutePath.FileName; }
    }

    public bool IsAbsolute => AbsolutePath.IsAbsolute;

    /// <summary>
    /// Skip(1) drops the placeholder root that Parse inserts.
    /// </summary>
    public IEnumerable<string> Segments => AbsolutePath.Segments.Skip(1);

    public NodePath Parent => new NodePath(AbsolutePath.Parent);

    public string RootName => AbsolutePath.RootName;

    public bool IsRoot => AbsolutePath.IsRoot;

    public string FullPath => AbsolutePath.FullPath;

    public bool IsEmpty => AbsolutePath.IsEmpty;

    /// <summary>
    /// Gets the path component at the specified index.
    /// </summary>
    public string this[int index] => Segments.ElementAt(index);

    public static IEqualityComparer<NodePath> Comparer => equalityComparer;

    /// <summary>
    /// A copy is returned, so callers cannot change the shared static array.
    /// </summary>
    public static char[] GetSeparatorChars() => separator.ToArray();

    /// <summary>
    /// Gets current entry index in path.
    /// </summary>
    public int Depth
    {
        get
        {
            // Subtracting one discounts the leading entry, mirroring Segments.Skip(1); a count of
            // zero gives 0 rather than -1.
            if (AbsolutePath.GetCount() != 0)
                return AbsolutePath.GetCount() - 1;
            else
                return 0;
        }
    }

    private string EqualityString
    {
        get
        {
            // Root compares as empty and an empty path as "/"; every other path gets a leading and
            // a trailing slash, so "a/b" and "/a/b/" compare equal.
            if (IsRoot)
                return string.Empty;
            if (AbsolutePath.IsEmpty)
                return "/";

            return PathUtil.EnsureLeadingSlash(PathUtil.EnsureTrailingSlash(FullPath));
        }
    }

    private INodePath AbsolutePath
    {
        get { return m_absPath; }
        set { m_absPath = value; }
    }

    public IEnumerator<string> GetEnumerator() => Segments.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Equals(NodePath other)
    {
        if (other == null) return false;
        // The comparison ignores case, so "A/b" equals "a/B". GetHashCode hashes the same string
        // with the same comparer, which keeps hashing consistent with equality.
        return EqualityString.Equals(other.EqualityString, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Get <see cref="NodePath"/> truncated up to index specified.
    /// </summary>
    /// <param name="index">Apex path entry index</param>
    public NodePath GetSubPath(int index)
    {
        // The index is shifted by one to allow for the leading entry that Segments hides.
        var newIndex = index + 1;
        return new NodePath(AbsolutePath.GetSubPath(newIndex));
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;

        if (ReferenceEquals(this, obj)) return true;
        return obj.GetType() == GetType() && Equals((NodePath)obj);
    }

    public NodePath Combine(string pathEntry) => new NodePath(AbsolutePath.Combine(pathEntry));

    public NodePath Append(string fileName) => new NodePath(AbsolutePath.Append(fileName));

    public NodePath AppendToDirectory(string directoryName) => AsDirectory().Append(directoryName);

    public NodePath AsDirectory()
    {
        // An empty path is returned as it is instead of being turned into directory form.
        if (AbsolutePath.IsEmpty)
            return this;
        return new NodePath(AbsolutePath.AsDirectory());
    }

    public bool IsUnder(NodePath otherPath)
    {
        if (otherPath == null) throw new ArgumentNullException(nameof(otherPath));

        // If exactly one of the two paths is root, the result is false. Without this check, every
        // path would count as under root, because root's EqualityString is empty and any string
        // starts with "".
        if (!IsRoot && otherPath.IsRoot || IsRoot && !otherPath.IsRoot)
            return false;

        // Because of the trailing slash, "/ab/" does not start with "/a/", so "ab" is not under
        // "a". A path always counts as under itself.
        return EqualityString.StartsWith(otherPath.EqualityString, StringComparison.OrdinalIgnoreCase);
    }

    public static bool operator ==(NodePath left, NodePath right) => Equals(left, right);

    public static bool operator !=(NodePath left, NodePath right) => !Equals(left, right);

    public override string ToString() => AbsolutePath.FullPath;

    public static explicit operator string(NodePath path) => path.AbsolutePath.FullPath;

    /// <summary>
    /// The conversion runs full parsing, so a malformed string throws NodePathException and a null
    /// string throws ArgumentNullException.
    /// </summary>
    public static implicit operator NodePath(string path) => new NodePath(path);

    public static NodePath Create(params string[] args) => (NodePath)PathUtil.CombinePaths(args);

    /// <summary>
    /// The null test goes through operator ==, which returns true when both sides are null.
    /// </summary>
    public static bool IsNullOrRoot(NodePath path) => path == null || path.IsRoot;

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(EqualityString);

    internal INodePath GetNode() => AbsolutePath;

    private void Parse(string stringPath)
    {
        if (!PathUtil.IsValidRelativePath(stringPath))
        {
            // ThrowInvalidPath always throws, so a failed validation ends construction with
            // NodePathException.
            ThrowInvalidPath(stringPath);
            return;
        }

        try
        {
            // Trimming the leading slash makes "/a/b" and "a/b" parse to the same segments under
            // the placeholder root.
            AbsolutePath = INodePath.Create(placeholder, new[] { PathUtil.TrimLeadingSlash(stringPath) });
        }
        catch (NodePathException)
        {
            // The error from building the path is replaced by one whose message carries the
            // caller's input.
            ThrowInvalidPath(stringPath);
        }
    }

    private static void ThrowInvalidPath(string stringPath) => throw new NodePathException($"Invalid Path - {stringPath}.");

    static NodePath()
    {
        separator = INodePath.SeparatorChars;
        Empty = new NodePath(string.Empty);
        equalityComparer = new PathComparer();
    }

    /// <summary>
    /// Applies the same case-insensitive EqualityString rule as Equals. Two null paths count as
    /// equal, and one null path as unequal.
    /// </summary>
    private sealed class PathComparer : IEqualityComparer<NodePath>
    {
        public bool Equals(NodePath firstPath, NodePath secondPath)
        {
            if (ReferenceEquals(firstPath, secondPath)) return true;

            if (firstPath == null) return false;
            if (secondPath == null) return false;

            if (firstPath.GetType() != secondPath.GetType()) return false;
            return string.Equals(firstPath.EqualityString, secondPath.EqualityString, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(NodePath obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.EqualityString);
    }
}
