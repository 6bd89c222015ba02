using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal static class PathUtil
{
    /// <summary>
    /// Self node's name is ".".
    /// </summary>
    public const string CurrentDirectory = ".";

    /// <summary>
    /// Parent node's name is "..".
    /// </summary>
    public const string ParentDirectory = "..";

    /// <summary>
    /// character ':'.
    /// </summary>
    public const string VolumeSeparator = ":";

    /// <summary>
    /// Invalid path message.
    /// </summary>
    public const string InvalidPathMessage = "Invalid path";

    /// <summary>
    /// Marker returned when a path has no usable name.
    /// </summary>
    public const string EofMarker = "*______EOF______*";

    /// <summary>
    /// "*" pattern.
    /// </summary>
    public const string Wildcard = "*";

    /// <summary>
    /// Characters that are not allowed in a simple name.
    /// </summary>
    public static readonly char[] PathSeparators = new[] { '/', ':', '\\' };

    /// <summary>
    /// Absolute path regex.
    /// </summary>
    public const string AbsoluteUriPattern = @"^[^\/\\:\n\r\*\?]+:\/(?:[^\/\\:\n\r\*\?]\/?)*$";

    /// <summary>
    /// Relative path regex.
    /// </summary>
    public const string RelativePathPattern = @"^\/?(?:[^\/\\:\n\r\*\?]\/?)*$";

    private const string RegexEnd = "$";
    private const string RegexStart = "^";

    /// <summary>
    /// Separator between scheme and path, ":/".
    /// </summary>
    public static readonly string SchemeSeparator = StringFormatter.Format("{0}{1}", new object[] { ':', '/' });

    /// <summary>
    /// These hold the escaped forms of "?" and "*" exactly as Regex.Escape writes them inside an
    /// escaped mask, so that Replace can find them.
    /// </summary>
    private static readonly string escQmark = Regex.Escape("?");
    private static readonly string escWildCard = Regex.Escape("*");

    private static readonly Regex VirtualPathMaskRegexExt = new Regex(
        AbsoluteUriPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase |
        RegexOptions.CultureInvariant);

    private static readonly Regex VirtualInvalidPathMaskRegexExt = new Regex(
        RelativePathPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase |
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Determines whether the specified path is a valid relative path.
    /// </summary>
    /// <param name="path">The path to check.</param>
    /// <returns>
    /// <c>true</c> if the specified path is a valid relative path; otherwise, <c>false</c>.
    /// </returns>
    public static bool IsValidRelativePath(string path) => VirtualInvalidPathMaskRegexExt.IsMatch(path);

    /// <summary>
    /// Determines whether the specified path is a valid absolute path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>
    /// <c>true</c> if the specified path is valid; otherwise, <c>false</c>.
    /// </returns>
    public static bool IsValidAbsolutePath(string path) => VirtualPathMaskRegexExt.IsMatch(path);

    /// <summary>
    /// Enumerates the segments of the path except the last one.
    /// </summary>
    /// <param name="absolutePath">The path.</param>
    /// <returns>Next segment of the path.</returns>
    /// <exception cref="ArgumentNullException">absolutePath</exception>
    public static IEnumerable<string> EnumerateSegments(string absolutePath)
    {
        // The null check sits in an iterator, so it runs on the first MoveNext and not at the
        // call. An empty path throws ArgumentException from EnsureTrailingSlash.
        if(null == absolutePath) throw new ArgumentNullException(nameof(absolutePath));
        absolutePath = EnsureTrailingSlash(absolutePath);
        var nodeNames = absolutePath.Split('/');
        // After the trailing slash is ensured, Split always yields an empty last entry, so
        // stopping at Length - 2 drops both that entry and the last name. For example, "fs:/a/b"
        // becomes "fs:/a/b/" and splits into "fs:", "a", "b" and "". Only "fs:" and "a" are
        // yielded, and the first segment keeps the scheme with its ':'.
        for(var nodeStart = 0; nodeStart < nodeNames.Length - 2; nodeStart++)
        {
            yield return nodeNames[nodeStart];
        }
    }

    /// <summary>
    /// Gets the extension of the node path.
    /// </summary>
    /// <param name="path">The node path.</param>
    /// <returns>Path extension include '.'.</returns>
    public static string GetPathExtension(INodePath path) => GetExtension((string)path);

    /// <summary>
    /// Removes the scheme part ending with ":/" from the path.
    /// </summary>
    /// <param name="absolutePath">The path.</param>
    /// <returns>The path without its scheme.</returns>
    /// <exception cref="ArgumentNullException">absolutePath</exception>
    public static string RemoveScheme(this string absolutePath)
    {
        if (null == absolutePath) throw new ArgumentNullException(nameof(absolutePath));
        if (absolutePath == string.Empty) return absolutePath;

        // The trailing slash is added so that a bare scheme such as "fs:" still contains ":/".
        // Without it, "fs:" would come back unchanged instead of as "".
        var endsWithSlash = EndsWithSlash(absolutePath);
        var withSlash = EnsureTrailingSlash(absolutePath);
        // Only the first ":/" counts, so everything after it is kept as it is.
        var idxScheme = withSlash.IndexOf(SchemeSeparator, StringComparison.OrdinalIgnoreCase);
        if (idxScheme == -1) return absolutePath;

        var rest = withSlash.Substring(idxScheme + SchemeSeparator.Length);
        // This restores the caller's trailing-slash form. For example, "fs:/a/b" gives "a/b" and
        // "fs:/a/" gives "a/".
        return endsWithSlash ? rest : TrimTrailingSlash(rest);
    }

    /// <summary>
    /// Removes trailing ':' characters from the name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>The trimmed name.</returns>
    /// <exception cref="ArgumentNullException">name</exception>
    public static string TrimVolumeSeparator(this string name)
    {
        // An empty name is rejected as well as null. All trailing colons are removed, so "c::"
        // gives "c".
        if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
        return name.TrimEnd(':');
    }

    /// <summary>
    /// Gets the directory part of the path.
    /// </summary>
    /// <param name="absolutePath">The path.</param>
    /// <returns>The directory part, or <see cref="EofMarker"/> if there is none.</returns>
    /// <exception cref="ArgumentNullException">absolutePath</exception>
    public static string GetDirectoryName(this string absolutePath)
    {
        if (null == absolutePath) throw new ArgumentNullException(nameof(absolutePath));
        // A bare root such as "fs:/" is returned unchanged, because it has no parent to cut back
        // to.
        if (EndsWithSchemeMarker(absolutePath)) return absolutePath;

        // A path ending in '/' loses that slash and one more character, so LastIndexOf finds the
        // slash before the last name. For example, "fs:/a/bc/" is cut to "fs:/a/b", the slash at
        // index 5 is found, and the result is "fs:/a". An empty path throws
        // IndexOutOfRangeException here.
        var path = IsDirectory(absolutePath)
            ? absolutePath.Substring(0, absolutePath.Length - 2)
            : absolutePath;
        var idxSlash = path.LastIndexOf('/');
        if (idxSlash == -1) return EofMarker;

        // For a path one level below the root, such as "fs:/a", the result is the scheme part
        // "fs:".
        return ValidateName(path.Substring(0, idxSlash));
    }

    /// <summary>
    /// Gets the last name of the path.
    /// </summary>
    /// <param name="absolutePath">The path.</param>
    /// <returns>The name, or <see cref="EofMarker"/> if there is none.</returns>
    /// <exception cref="ArgumentNullException">absolutePath</exception>
    public static string GetFileName(this string absolutePath)
    {
        if (null == absolutePath) throw new ArgumentNullException(nameof(absolutePath));
        // Only one trailing '/' is removed, so "fs:/a/b/" gives "b". An empty path throws
        // IndexOutOfRangeException.
        var path = absolutePath[absolutePath.Length - 1] == '/'
            ? absolutePath.Substring(0, absolutePath.Length - 1)
            : absolutePath;
        var idxSlash = path.LastIndexOf('/');
        if (idxSlash == -1) return EofMarker;

        return ValidateName(path.Substring(idxSlash + 1));
    }

    /// <summary>
    /// Gets the scheme of the path, the part before ':'.
    /// </summary>
    /// <param name="absolutePath">The path.</param>
    /// <returns>The scheme, or <see cref="EofMarker"/> if there is none.</returns>
    /// <exception cref="ArgumentNullException">absolutePath</exception>
    public static string GetScheme(this string absolutePath)
    {
        if (null == absolutePath) throw new ArgumentNullException(nameof(absolutePath));

        var idxRoot = absolutePath.IndexOf(':');
        if (idxRoot == -1) return EofMarker;

        // The scheme is the text before the first ':'. For example, "fs:/a" gives "fs".
        var name = absolutePath.Substring(0, idxRoot);
        if (StringFormatter.ejp(name)) return EofMarker;
        return name;
    }

    /// <summary>
    /// Combines the non-empty paths with '/'.
    /// </summary>
    /// <param name="paths">The paths.</param>
    /// <returns>The combined path.</returns>
    public static string CombinePaths(params string[] paths)
    {
        var builder = new StringBuilder();
        for (var idx = 0; idx < paths.Length; idx++)
        {
            var path = paths[idx];
            if (string.IsNullOrEmpty(path)) continue;

            builder.Append(path);
            // A '/' goes between parts unless the part already ends with one or is the last array
            // entry. For example, ("a", "b/", "c") gives "a/b/c". A trailing empty part still
            // counts as a last entry that is not yet reached, so ("a", "") gives "a/".
            if (!EndsWithSlash(path) && !IdxLast(paths, idx)) builder.Append('/');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Joins the scheme and the path parts into "scheme:/part/part".
    /// </summary>
    /// <param name="parts">The scheme followed by the path parts.</param>
    /// <returns>The joined path.</returns>
    public static string JoinUrlPaths(params string[] parts)
    {
        var builder = new StringBuilder();
        var schemeAppended = false;
        for (var idx = 0; idx < parts.Length; idx++)
        {
            var part = parts[idx];
            if (!schemeAppended)
            {
                // The first element is always taken as the scheme and followed by ":/", whatever
                // it holds.
                builder.Append(part);
                builder.Append(':');
                builder.Append('/');
                schemeAppended = true;
                continue;
            }

            var segment = part;
            // Only one leading '/' is removed from each later part. For example, ("fs", "/a", "b")
            // gives "fs:/a/b".
            if (StartsWithSlash(segment)) segment = segment.Substring(1);
            builder.Append(segment);
            if (NeedsSeparator(parts, segment, part, idx)) builder.Append('/');
        }

        return builder.ToString();
    }

    private static bool NeedsSeparator(string[] parts, string segment, string part, int idx)
    {
        if (string.IsNullOrEmpty(segment)) return false;
        // This tests the part before its leading slash was removed. A non-empty segment means the
        // part is non-empty, so Last() cannot throw here.
        if (part.Last().Equals('/')) return false;
        return !IdxLast(parts, idx);
    }

    private static bool StartsWithSlash(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        return path[0].Equals('/');
    }

    /// <summary>
    /// Filters items whose name matches the mask.
    /// </summary>
    /// <typeparam name="T">The type of source collection items.</typeparam>
    /// <param name="source">The source collections.</param>
    /// <param name="nameSelector">The source collection item name selector.</param>
    /// <param name="mask">The pattern mask.</param>
    /// <returns>Filtered items.</returns>
    /// <exception cref="ArgumentNullException">
    /// source
    /// or
    /// nameSelector
    /// or
    /// mask
    /// </exception>
    public static IEnumerable<T> WhereMatchesMask<T>(this IEnumerable<T> source,
                                                     Func<T, string> nameSelector,
                                                     string mask)
    {
        if(null == source) throw new ArgumentNullException(nameof(source));
        if(null == nameSelector) throw new ArgumentNullException(nameof(nameSelector));
        if(null == mask) throw new ArgumentNullException(nameof(mask));

        // "*" and the empty mask return the source itself, with no copy and no filtering.
        if( mask == Wildcard ||
            mask.Equals(string.Empty))
        {
            return source;
        }

        // The argument checks above run eagerly because the filtering iterator is a separate
        // method. Moving the yield into this method would defer the checks until enumeration.
        return IterateItemsByFSMask(source, nameSelector, mask);
    }

    /// <summary>
    /// Filters node names that match the mask.
    /// </summary>
    /// <param name="nodeNames">The node's names collection.</param>
    /// <param name="mask">The pattern mask.</param>
    /// <returns>Filtered items.</returns>
    /// <exception cref="ArgumentNullException">
    /// nodeNames
    /// or
    /// mask
    /// </exception>
    public static IEnumerable<string> WhereNodeNameMatches(this IEnumerable<string> nodeNames,
                                                           string mask)
    {
        if(null == nodeNames) throw new ArgumentNullException(nameof(nodeNames));
        if(null == mask) throw new ArgumentNullException(nameof(mask));

        if( mask == Wildcard ||
            mask.Equals(string.Empty))
        {
            return nodeNames;
        }

        // As in WhereMatchesMask, the checks stay outside the deferred iterator so that bad
        // arguments fail at the call.
        return IterateNamesByFSMask(nodeNames, mask);
    }

    /// <summary>
    /// Determines whether the specified name is a simple name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="accessor">Accessor</param>
    /// <returns>
    /// <c>true</c> if the specified name equals the accessor with ':' or has no separators; otherwise, <c>false</c>.
    /// </returns>
    public static bool IsSimpleName(string name, string accessor = null)
    {
        if(string.IsNullOrEmpty(name)) return false;

        if (null != accessor)
        {
            // Equals with specified accessor
            if (name.Equals(accessor + ":", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Check for non-allowed chars
        return name.IndexOfAny(PathSeparators) == -1;
    }

    /// <summary>
    /// Appends '/' to the path if it does not end with it.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>Path ending with '/'.</returns>
    /// <exception cref="System.ArgumentException">path</exception>
    public static string EnsureTrailingSlash(this string path)
    {
        // An empty path throws, so callers cannot get "/" from "".
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("path");

        return EndsWithSlash(path) ? path : path + "/";
    }

    /// <summary>
    /// Prepends '/' to the path if it does not start with it.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>Path starting with '/'.</returns>
    /// <exception cref="System.ArgumentException">path</exception>
    public static string EnsureLeadingSlash(this string path)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("path");
        return path[0] == '/' ? path : "/" + path;
    }

    /// <summary>
    /// Determines whether the specified path ends with '/'.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>
    /// <c>true</c> if the specified path ends with '/'; otherwise, <c>false</c>.
    /// </returns>
    public static bool EndsWithSlash(this string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        return path[path.Length - 1] == '/';
    }

    /// <summary>
    /// Makes the path absolute if relative.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="rootPath">The root.</param>
    /// <returns>Absolute path.</returns>
    /// <exception cref="ArgumentNullException">
    /// path
    /// or
    /// rootPath
    /// </exception>
    public static INodePath CombineWithRoot(this string path,
                                            INodePath rootPath)
    {
        if (null == path) throw new ArgumentNullException(nameof(path));
        if (rootPath == null) throw new ArgumentNullException(nameof(rootPath));
        // "" and "/" both mean the root itself.
        if (path == string.Empty || (path.Length == 1 && path.First() == '/'))
        {
            return (INodePath)rootPath.vcb;
        }

        // Any ':' marks the path as already absolute, and it is returned as given. Otherwise the
        // leading slashes are removed before the path is passed to efk.
        return (INodePath)(ContainsVolumeSeparator(path) ? path : rootPath.efk(TrimLeadingSlash(path)).vcb);
    }

    /// <summary>
    /// Determines whether the path contains ':'.
    /// </summary>
    /// <param name="absolutePath">The str.</param>
    /// <returns>Path has 'root:' prefix.</returns>
    public static bool ContainsVolumeSeparator(this string absolutePath)
    {
        if (string.IsNullOrEmpty(absolutePath)) return false;
        return absolutePath.IndexOf(':') > -1;
    }

    /// <summary>
    /// Trim path start from '/' character.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>A trimmed path.</returns>
    /// <exception cref="ArgumentNullException">
    /// path
    /// </exception>
    public static string TrimLeadingSlash(this string path)
    {
        if (null == path) throw new ArgumentNullException(nameof(path));
        return path.TrimStart('/');
    }

    /// <summary>
    /// Trim path end from '/' character.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>A trimmed path.</returns>
    /// <exception cref="ArgumentNullException">
    /// path
    /// </exception>
    public static string TrimTrailingSlash(this string path)
    {
        if (null == path) throw new ArgumentNullException(nameof(path));
        return path.TrimEnd('/');
    }

    /// <summary>
    /// Serializes the specified path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>Stream with path data.</returns>
    public static Stream ToStream(this INodePath path) => ToMemoryStream((string)path);

    /// <summary>
    /// Serializes the specified path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>Stream with path data.</returns>
    /// <exception cref="ArgumentNullException">path</exception>
    public static Stream ToMemoryStream(this string path)
    {
        if (null == path) throw new ArgumentNullException(nameof(path));
        // Encoding.GetBytes writes no byte-order mark, so ReadAllText gets back exactly the
        // original string.
        return new MemoryStream(Encoding.UTF8.GetBytes(path));
    }

    /// <summary>
    /// Deserializes the specified path.
    /// </summary>
    /// <param name="pathStream">The path.</param>
    /// <returns>Deserialized path.</returns>
    public static string ReadAllText(this Stream pathStream)
    {
        if (null == pathStream) throw new ArgumentNullException(nameof(pathStream));
        var oldPosition = pathStream.Position;

        // The stream must be seekable, because Position and Length throw otherwise. Reading always
        // starts from offset 0, whatever the current position is.
        if (oldPosition != 0) pathStream.Position = 0;
        var buffer = new byte[pathStream.Length];
        pathStream.Read(buffer, 0, (int)pathStream.Length);

        return Encoding.UTF8.GetString(buffer);
    }

    /// <summary>
    /// Replaces '\' chars by '/'.
    /// </summary>
    /// <param name="originalPath">The path.</param>
    /// <returns>String with fixed path.</returns>
    /// <exception cref="ArgumentNullException">originalPath</exception>
    public static string NormalizeSeparators(this string originalPath)
    {
        if (null == originalPath) throw new ArgumentNullException(nameof(originalPath));
        return originalPath.Replace('\\', '/');
    }

    /// <summary>
    /// Gets the extension.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>Path extension include '.'.</returns>
    public static string GetExtension(this string path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;

        // path root returns empty
        path = TrimTrailingSlash(path);

        int dot;
        // There is no extension when the path has no '.' or ends with '.'.
        if ((dot = path.LastIndexOf('.')) == -1 || IsFile(path))
        {
            return string.Empty;
        }

        // The dot must come after the last '/'. For example, "fs:/a.b/c" gives "" and
        // "fs:/a/b.txt/" gives ".txt".
        return path.LastIndexOf('/') <= dot ? path.Substring(dot) : string.Empty;
    }

    /// <summary>
    /// Determines whether the specified path is a valid absolute path ending with ":/".
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>
    /// <c>true</c> if the specified path ends with ":/"; otherwise, <c>false</c>.
    /// </returns>
    public static bool EndsWithSchemeSeparator(this string path)
    {
        // Only a path that is a valid absolute path can pass. For example, "fs:/" gives true.
        if (IsValidAbsolutePath(path)) return path.EndsWith(SchemeSeparator);
        return false;
    }

    /// <summary>
    /// Gets the last name of the path without its extension.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>The name without extension.</returns>
    public static string GetFileNameWithoutExtension(this string path)
    {
        var fileName = GetFileName(path);
        if (string.IsNullOrEmpty(fileName)) return string.Empty;

        var extension = GetExtension(path);
        // The extension is taken from the whole path but cut from the name. For example,
        // "fs:/a/b.txt" gives "b".
        return !string.IsNullOrEmpty(extension) ?
            fileName.Substring(0, fileName.Length - extension.Length) : fileName;
    }

    /// <summary>
    /// Determines whether idx last index of nodes.
    /// </summary>
    /// <param name="nodes">The nodes.</param>
    /// <param name="idx">The idx.</param>
    /// <returns><c>true</c> if idx last; otherwise, <c>false</c></returns>
    private static bool IdxLast(string[] nodes, int idx) => idx == nodes.Length - 1;

    private static IEnumerable<T> IterateItemsByFSMask<T>(IEnumerable<T> source,
                                                          Func<T, string> nameSelector,
                                                          string mask)
    {
        var visitor = CreateRegexForFsMask(mask);
        foreach(var item in source){
            if(visitor.IsMatch(nameSelector(item))) yield return item;
        }
    }

    /// <summary>
    /// Determines whether path ends with '.'.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns><c>true</c>, when last char is '.' else <c>false</c>.</returns>
    private static bool IsFile(string path) => path.Last() == '.';

    /// <summary>
    /// Determines whether path is directory.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns><c>true</c>, when last char is '/' else <c>false</c>.</returns>
    private static bool IsDirectory(string path) => path[path.Length - 1] == '/';

    private static IEnumerable<string> IterateNamesByFSMask(IEnumerable<string> nodeNames,
                                                            string mask)
    {
        var visitor = CreateRegexForFsMask(mask);
        foreach(var name in nodeNames){
            if(visitor.IsMatch(name)) yield return name;
        }
    }

    /// <summary>
    /// Creates regex for file system mask.
    /// </summary>
    /// <param name="mask">The mask.</param>
    /// <returns>Regex instance.</returns>
    private static Regex CreateRegexForFsMask(string mask)
    {
        var escaped = Regex.Escape(mask);
        // Regex.Escape turns "*" into "\*" and "?" into "\?", and those escaped forms are then
        // swapped for ".*" and ".". For example, "a?.txt" becomes "^a.\.txt$". Unlike the path
        // patterns, the match is case-sensitive.
        return new Regex(RegexStart + escaped.Replace(escQmark, ".").Replace(escWildCard, ".*") + RegexEnd);
    }

    private static string ValidateName(string name)
    {
        // A name starting with ':' counts as having no usable name.
        if (StringFormatter.ejp(name) || name[0].Equals(':')) return EofMarker;
        return name;
    }

    private static bool EndsWithSchemeMarker(string path) =>
        path.EndsWith(StringFormatter.Format("{0}{1}", new object[] { ':', '/' }));
}
