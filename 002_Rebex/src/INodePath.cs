using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rebex.IO.FileSystem;
using Rebex.Utils.Functional;

/// <summary>
/// Provide convenient methods of combining, manipulating, and checking Virtual File System Paths.
/// </summary>
internal sealed class INodePath : IEquatable<INodePath>, IEnumerable<string> {
  private const string Nevar_būt_rezultātā_pievienojums_rootam = "Could not add extension to the root path.";
  public const string InvalidPathPrefix = "Invalid Path - ";
  public static readonly char[] PathSeparators = PathUtil.PathSeparators;

  // a comparer that tells us if two paths are identical, ignoring case
  private static readonly IEqualityComparer<INodePath> PathsIdenticalIgnoringCase =
    new PathEqualityComparer();

  public static INodePath EmptyPath = new INodePath(string.Empty);

  private readonly Func<IEnumerable<string>> _ecAllSubPaths;
  private readonly bool _ecIsRooted;
  private readonly string _ecNodePath;
  private readonly string _ecNormalizedPath;
  private readonly NodePath _virtualPathAccessor;
  private bool _pbIsEmpty;

  /// <summary>
  ///   Will instantiate a Virtual Path from a path string.
  /// </summary>
  /// <param name="stringPath">
  ///   The path string; it must be a valid absolute path.
  /// </param>
  /// <exception cref="NodePathException">
  ///   Thrown if the stringPath is not a valid path.
  /// </exception>
  public INodePath(string stringPath) {
    // Keep result memoized so that we don't need to break, turn into array, join, and then convert to path every time a method which needs the result is called.
    _ecAllSubPaths = FuncUtils.Memoize<IEnumerable<string>>(EnumerateSubPaths);

    // check for null string
    if (stringPath == null) throw new ArgumentNullException(nameof(stringPath));

    // An empty string gives the empty path. OriginalPath and GetPathInfo() stay null for it, and
    // StandardPath and NormalizedPath are empty.
    if (stringPath.Equals(string.Empty)) {
      IsEmpty = true;
      StandardPath = string.Empty;
      _ecNormalizedPath = string.Empty;
      return;
    }

    // standardize the string path
    var standardPath = PathUtil.EnsureTrailingSlash(stringPath);

    // Validity is checked on the slash-terminated form, but the message shows the caller's string.
    if (!PathUtil.IsValidAbsolutePath(standardPath)) throw new NodePathException(StringFormatter.Format("{0}{1}.", new object[] { InvalidPathPrefix, stringPath }));

    // save the original string path (parameter)
    _ecNodePath = stringPath;

    _ecIsRooted = PathUtil.EndsWithSchemeSeparator(standardPath);
    StandardPath = standardPath;
    // ComputeNormalizedPath reads _ecNodePath, so that field must be assigned first.
    _ecNormalizedPath = ComputeNormalizedPath();
    // The normalized form ends in a slash only if the input did or the path is rooted.
    _ecNormalizedPath = !PathUtil.EndsWithSlash(_ecNodePath) && !_ecIsRooted
      ? PathUtil.TrimTrailingSlash(_ecNormalizedPath)
      : PathUtil.EnsureTrailingSlash(_ecNormalizedPath);

    if (_ecIsRooted) {
      // For rooted paths, OriginalPath becomes the standardized form, not the caller's string.
      _ecNodePath = standardPath;
    }

    // set the virtual path accessor
    _virtualPathAccessor = new NodePath(this);
  }

  public string Name {
    get {
      if (IsEmpty) return string.Empty;
      if (IsRooted) return "/";

      var commonBase = PathUtil.GetFileName(StandardPath);

      return commonBase.Equals("*______EOF______*", StringComparison.OrdinalIgnoreCase) ? string.Empty : commonBase;
    }
  }

  public string FileName {
    get {
      if (IsEmpty) return string.Empty;
      if (IsRooted) return "/";

      var result = PathUtil.GetFileNameWithoutExtension(StandardPath);
      return result.Equals("*______EOF______*", StringComparison.OrdinalIgnoreCase) ? string.Empty : result;
    }
  }

  public INodePath Root {
    get {
      if (IsEmpty) return EmptyPath;

      // Goes through the implicit string conversion, so an invalid protocol throws
      // NodePathException.
      return (INodePath)PathUtil.EnsureTrailingSlash(Protocol + ":");
    }
  }

  public bool HasExtension => !string.IsNullOrEmpty(Extension);

  public IEnumerable<string> Segments => _ecAllSubPaths();

  public INodePath Parent {
    get {
      // Both the empty path and a rooted path have the empty path as parent.
      if (IsEmpty || PathUtil.EndsWithSchemeSeparator(StandardPath)) return EmptyPath;

      return (INodePath)PathUtil.GetDirectoryName(StandardPath);
    }
  }

  public string Extension {
    get {
      if (!IsEmpty) return PathUtil.GetExtension(StandardPath);

      return string.Empty;
    }
  }

  public static IEqualityComparer<INodePath> Comparer => PathsIdenticalIgnoringCase;

  public bool IsEmpty {
    get => _pbIsEmpty;
    private set => _pbIsEmpty = value;
  }

  private string StandardPath { get; set; }

  public string Protocol {
    get {
      if (!IsEmpty) return PathUtil.GetScheme(StandardPath);

      return string.Empty;
    }
  }

  public bool IsRooted => _ecIsRooted;
  public string NormalizedPath => _ecNormalizedPath;
  public string OriginalPath => _ecNodePath;

  // just use the underlying path list to index!
  public string this[int index] => Segments.ElementAt(index);

  // required for `IEnumerable` interfaces.
  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

  // required for `IEnumerable` interfaces.
  public IEnumerator<string> GetEnumerator() => Segments.GetEnumerator();

  /// <summary>
  /// Compares the standardized form ignoring case, so paths that differ only in case or in the
  /// original trailing slash are equal.
  /// </summary>
  public bool Equals(INodePath other) {
    if (other == null) return false;
    return other.StandardPath.Equals(StandardPath, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  ///   Will return the number of parts which this path represents.
  /// </summary>
  public int SegmentCount() {
    // an empty path has no parts
    if (!IsEmpty) return Segments.Count();

    return 0;
  }

  /// <summary>
  /// The index is inclusive: 1 keeps the first two segments. The allowed range is 0 to
  /// SegmentCount() - 1, and on the empty path only 0 is allowed.
  /// </summary>
  public INodePath TakeSegments(int subPathIndex) {
    if (IsEmpty && subPathIndex == 0) return this;

    var pathCount = SegmentCount() - 1;

    if (subPathIndex > pathCount || subPathIndex < 0) throw new ArgumentOutOfRangeException(nameof(subPathIndex));

    if (subPathIndex == pathCount) return this;

    var taleLength = subPathIndex + 1;

    return (INodePath)PathUtil
      .CombinePaths(Segments.Take(taleLength).ToArray());
  }

  /// <summary>
  ///   Determines if the path object is identical to another object.
  /// </summary>
  public override bool Equals(object obj) {
    if (ReferenceEquals(null, obj)) return false;
    if (ReferenceEquals(this, obj)) return true;
    if (obj.GetType() != GetType()) return false;
    return obj is INodePath && Equals((INodePath)obj);
  }

  // we need to override this because we define Equals.
  public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(StandardPath);

  /// <summary>
  ///   Provide an object's path appended to the current file Node's virtual system path.
  ///   This will have the effect of adding another level to the file Node's virtual system path.
  /// </summary>
  /// <param name="pathPart">
  ///   This object's Path will be appended to the current file Node's virtual system path.
  ///   This will have the effect of adding another level to the file Node's virtual system path.
  /// </param>
  /// <returns>
  ///   This file Node's virtual system path with an additional level of the virtual path added.
  /// </returns>
  public INodePath Combine(string pathPart) {
    // short circuit path guard
    if (IsEmpty) return this;
    // An empty path returns itself without checking pathPart.
    if (string.IsNullOrEmpty(pathPart)) throw new ArgumentException(nameof(pathPart));

    return (INodePath)PathUtil.CombinePaths(new[] { StandardPath, pathPart });
  }

  /// <summary>
  ///   Change the file Node's virtual system path base file Node (base file name) to have a given extension.
  ///   Note: this method cannot be called on the top file Node (root) of the file system.
  /// </summary>
  /// <param name="extension">
  ///   The extension for the current virtual system path's file base file Node (base file name).
  /// </param>
  /// <returns>
  ///   This file Node's virtual system path with the file base file Node's file extension changed.
  /// </returns>
  public INodePath WithExtension(string extension) {
    // short circuit path guard
    if (!IsEmpty) {
      // Rooted paths throw here. The empty path falls through and is returned unchanged.
      if (_ecIsRooted) throw new NodePathException(Nevar_būt_rezultātā_pievienojums_rootam);

      if (string.IsNullOrEmpty(extension)) throw new ArgumentException(nameof(extension));

      // sanitize extension
      var ext = extension;
      // "txt" becomes ".txt".
      if (ext[0] != '.') ext = "." + ext;

      // Trims the slash so the extension attaches to the name.
      var result = PathUtil.TrimTrailingSlash(StandardPath);

      // Avoids a double dot: "a." with ".txt" gives "a.txt".
      if (result.Last() == '.') result = result.Substring(0, result.Length - 1);

      // This appends rather than replaces: "a.txt" with "md" gives "a.txt.md". Use ChangeExtension
      // to replace.
      return (INodePath)(result + ext);
    }

    return this;
  }

  public INodePath ChangeExtension(string extension) {
    return WithoutExtension().WithExtension(extension);
  }

  /// <summary>
  ///   Remove the extension (if it exists) from the file Node's virtual system path.
  /// </summary>
  /// <returns>
  ///   This file Node's virtual system path without any extension (if it had any).
  /// </returns>
  public INodePath WithoutExtension() {
    // Rooted paths and paths with no extension are returned unchanged.
    if (HasExtension && !PathUtil.EndsWithSchemeSeparator(StandardPath))
      return (INodePath)PathUtil.CombinePaths(new[] {
        PathUtil.EnsureTrailingSlash(PathUtil.GetDirectoryName(StandardPath)) +
        PathUtil.GetFileNameWithoutExtension(StandardPath)
      });

    return this;
  }

  /// <summary>
  ///   Determine if this file Node's virtual system path starts with another virtual system path.
  /// </summary>
  /// <param name="otherPath">
  ///   Another vitual file system path object.
  /// </param>
  /// <returns>
  ///   True if this file Node's virtual system path starts with the otherPath (if the otherPath is a
  ///   prefix of this file Node's virtual system path).
  /// </returns>
  public bool StartsWith(INodePath otherPath) {
    if (otherPath == null) throw new ArgumentNullException(nameof(otherPath));

    //exit shortcut
    if (otherPath.IsEmpty) return IsEmpty;

    if (IsEmpty) return false;

    // This is a plain string-prefix test on the standardized forms, ignoring case, not a
    // segment-by-segment match.
    return StandardPath.StartsWith(otherPath.StandardPath, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// object.Equals handles nulls and identity before calling the override.
  /// </summary>
  public static bool operator ==(INodePath left, INodePath right) => Equals(left, right);
  public static bool operator !=(INodePath left, INodePath right) => !Equals(left, right);

  /// <summary>
  ///   Provides the virtual file system path within the virtual path object.
  /// </summary>
  public override string ToString() => OriginalPath;

  /// <summary>
  /// Returns OriginalPath, which is null for the empty path.
  /// </summary>
  public static explicit operator string(INodePath path) => path.OriginalPath;

  /// <summary>
  /// Parses the string, so it throws ArgumentNullException for null and NodePathException for an
  /// invalid path. The casts in this class depend on it.
  /// </summary>
  public static implicit operator INodePath(string path) => new INodePath(path);

  /// <summary>
  ///   Creates a new virtual path object from an array of all sub-paths.
  /// </summary>
  /// <param name="pathParts">
  ///   All of the `/` delimited path parts in order. Example: `{ "C:", "Folder", "SubFolder", "SomeFile.txt" }`.
  /// </param>
  /// <returns>
  ///   A new path Object.
  /// </returns>
  public static INodePath FromSegments(params string[] pathParts) {
    return (INodePath)PathUtil.CombinePaths(pathParts);
  }

  /// <summary>
  ///   Creates a new virtual path object by appending an array of path parts after a root object.
  /// </summary>
  /// <param name="pathParts">
  ///   The `/` delimited path parts which you want to append to the root object.Example: `{ "Folder", "SubFolder", "SomeFile.txt" }`.
  /// </param>
  /// <returns>
  ///   A new path Object.
  /// </returns>
  public static INodePath CombineWith(INodePath rootObject, params string[] pathParts) {
    // The root's original form goes in front of the parts.
    return (INodePath)PathUtil.CombinePaths(pathParts.Prepend(rootObject.OriginalPath).ToArray());
  }

  public static INodePath Create(string protocol, params string[] pathParts) {
    return
      (INodePath)PathUtil.JoinUrlPaths(pathParts.Prepend(protocol)
        .ToArray());
  }

  /// <summary>
  ///   Provides the instance which will perform operations on the virtual path.
  /// </summary>
  public NodePath GetPathInfo() => _virtualPathAccessor;

  // this method determines if a given path is null or empty
  public static bool IsNullOrEmpty(INodePath path) {
    // null counts as empty.
    if (path != null)
      return path.IsEmpty;

    return true;
  }

  private IEnumerable<string> EnumerateSubPaths() {
    // exit early if there is no subparts
    if (IsEmpty) yield break;

    var subParts = PathUtil.EnumerateSegments(StandardPath).ToArray();

    // If PathUtil yields no segments, the whole standardized path becomes the single segment.
    if (!subParts.Any()) {
      yield return StandardPath;
      yield break;
    }

    // The file name is always appended after the enumerated segments.
    foreach (var ownSubPart in subParts.Concat(new[] { PathUtil.GetFileName(StandardPath) })) yield return ownSubPart;
  }

  /// <summary>
  ///   Create a string which represents the file Node's virtual system path without the root.
  /// </summary>
  public string ComputeNormalizedPath() {
    if (IsEmpty) return string.Empty;

    // The original path with its scheme removed, prefixed with "/".
    return "/" + PathUtil.RemoveScheme(_ecNodePath);
  }

  /// <summary>
  ///   A helper class for comparing two paths ignoring case.
  /// </summary>
  private sealed class PathEqualityComparer : IEqualityComparer<INodePath> {
    public bool Equals(INodePath firstPath, INodePath secondPath) {
      if (ReferenceEquals(firstPath, secondPath)) return true;
      if (ReferenceEquals(firstPath, null)) return false;
      if (ReferenceEquals(secondPath, null)) return false;
      // Paths of different runtime types are never equal, whatever their text.
      if (firstPath.GetType() != secondPath.GetType()) return false;

      return string.Equals(firstPath.StandardPath, secondPath.StandardPath, StringComparison.OrdinalIgnoreCase);
    }

    public int GetHashCode(INodePath obj) =>
      obj.StandardPath == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.StandardPath);
  }
}
