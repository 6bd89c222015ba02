/*
 * Decides whether a user may perform a file operation on a virtual path. It picks the user's most
 * specific path mapping covering the path, or a read-only fallback when none does. It then turns
 * the operation into the rights that mapping must grant. For Open and Access, the requested
 * channel flags are checked flag by flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.SftpServer;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using Serilog;

/// <summary>
/// Provides file access checks based on the user's path mappings
/// </summary>
class FileAccessPolicy
{
    /// <summary>
    /// Every request is logged at Information level before the decision. The result depends only on
    /// the chosen mapping's FileAccess.
    /// </summary>
    public bool IsAccessAllowed(string virtualPath, FileOperation operation, ChannelFlags2 fileSystemObject, User user)
    {
        Log.Information("Op {op} FSO {fso}  {path}", operation, fileSystemObject, virtualPath);

        var path = FindMatchingMapping(virtualPath, user.PathMappings);

        var result = CheckFileSystemObject(operation, fileSystemObject, path.FileAccess);

        return result;
    }

    /// <summary>
    /// Used for paths no mapping covers. The initializer sets FileAccess to Read after
    /// construction, and that value is what the checks read, so uncovered paths are read-only.
    /// </summary>
    private static readonly PathMapping EmptyPathMapping = new PathMapping("/", "empty://", FileAccessRights.All)
                                                        { FileAccess = FileAccessRights.Read };

    /// <summary>
    /// Rename needs Delete like Delete itself, and Create needs Write. Unknown, Search and any
    /// other operation throw NotSupportedException rather than returning false.
    /// </summary>
    private bool CheckFileSystemObject(FileOperation operation, ChannelFlags2 fileSystemObject,  FileAccessRights fileAccessRights)
    {
        return operation switch
        {
            FileOperation.Open        => CheckOpenFlags(fileSystemObject, fileAccessRights),
            FileOperation.Access      => CheckOpenFlags(fileSystemObject, fileAccessRights),
            FileOperation.Delete      => fileAccessRights.HasFlag(FileAccessRights.Delete),
            FileOperation.Rename      => fileAccessRights.HasFlag(FileAccessRights.Delete),
            FileOperation.Read        => fileAccessRights.HasFlag(FileAccessRights.Read),
            FileOperation.Create      => fileAccessRights.HasFlag(FileAccessRights.Write),
            FileOperation.Write       => fileAccessRights.HasFlag(FileAccessRights.Write),

            FileOperation.Unknown     => throw new NotSupportedException($"File server action {operation} is not supported."),
            FileOperation.Search      => throw new NotSupportedException($"File server action {operation} is not supported."),
            _                         => throw new NotSupportedException($"File server action {operation} is not supported."),
        };
    }

    /// <summary>
    /// Each flag present in the request must have its matching right, and absent flags pass.
    /// Example: Create|Write with Read|Write rights gives true, but adding Truncate needs Delete
    /// and gives false. With no flags the result is true.
    /// </summary>
    private bool CheckOpenFlags(ChannelFlags2 fileSystemObject, FileAccessRights fileAccessRights)
    {
        return CheckAction(ChannelFlags2.Create, FileAccessRights.Write)
            && CheckAction(ChannelFlags2.Truncate, FileAccessRights.Delete)
            && CheckAction(ChannelFlags2.List, FileAccessRights.Read)
            && CheckAction(ChannelFlags2.Write, FileAccessRights.Write)
            && CheckAction(ChannelFlags2.Read, FileAccessRights.Read);

        bool CheckAction(ChannelFlags2 requestedFlag, FileAccessRights requestedRights)
        {
            if (!fileSystemObject.HasFlag(requestedFlag))
            {
                return true;
            }

            return fileAccessRights.HasFlag(requestedRights);
        }
    }

    private PathMapping FindMatchingMapping(string virtualPath, IList<PathMapping> systemAccessSettingsPathMappings)
    {
        // Sorting by prefix length makes "/data/in" win over "/data" for "/data/in/x". Matching is
        // by whole path segments, so "/data" does not match "/database".
        var possibleMappings = systemAccessSettingsPathMappings.Where(mapping => IsUnderMapping(virtualPath, mapping.VirtualPath)).OrderByDescending(x => x.VirtualPath.Length);

        // With no covering mapping, the fallback applies. Among mappings of equal length, the
        // stable sort keeps the earlier list entry first.
        return possibleMappings.FirstOrDefault() ?? EmptyPathMapping;
    }

    /// <summary>
    /// Example: mapping "/" covers "/x" because it ends with '/'. Mapping "/a" covers "/a" and
    /// "/a/b" but not "/ab". Prefix comparison uses PathMapping.PathComparison.
    /// </summary>
    private static bool IsUnderMapping(string virtualPath, string mappingPath)
    {
        if (!virtualPath.StartsWith(mappingPath, PathMapping.PathComparison))
        {
            return false;
        }

        // Equal length means the path is the mapping's own path.
        return virtualPath.Length == mappingPath.Length
            || mappingPath.EndsWith("/")
            || virtualPath[mappingPath.Length] == '/';
    }
}
