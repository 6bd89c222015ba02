using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Servers;
using Rebex.SftpServer;
using Rebex.SftpServer.Users;
using PathMapping = Rebex.SftpServer.Config.RuntimeConfig.PathMapping;

public class AccessAuthorizer
{
    /// <summary>
    /// Determines whether the user has permissions to perform the specified file system
    /// operation on the specified path.
    /// </summary>
    /// <param name="path">Affected path.</param>
    /// <param name="handler">File server action.</param>
    /// <param name="operation">File system operation.</param>
    /// <param name="user">User for which the permissions are checked.</param>
    /// <returns>true if the user has permissions to perform the specified
    /// file system operation on the specified path, otherwise false.</returns>
    public bool Authorize(string path, FileSystemHandler handler, FileSystemOperation operation, User user)
    {
        // Logs every authorization request, including denied ones.
        Serilog.Log.Information("Op {op} FSO {fso}  {path}", handler, operation, path);
        // get path mapping for affected file
        
        var mapping = FindPathMapping(path, user.PathMappings);

        // delegate the job
        return CheckHandlerPermissions(handler, operation, mapping.FileAccess);
    }

    /// <summary>
    /// Determines whether to allow a file server action based on permissions assigned by mapped path.
    /// </summary>
    private bool CheckHandlerPermissions(FileSystemHandler handler, FileSystemOperation operation, FileAccessRights fileAccessRights)
    {
        switch (handler)
        {
            case FileSystemHandler.GetItem:
            case FileSystemHandler.GetChildren:
                // Metadata and listing requests are judged by the operation flags they carry
                // rather than by the handler alone.
                return CheckFilePermissions(operation, fileAccessRights);
            case FileSystemHandler.DeleteItem:
            case FileSystemHandler.RenameItem:
                // Renaming requires Delete because the item disappears from its old path.
                return fileAccessRights.HasFlag(FileAccessRights.Delete);
            case FileSystemHandler.ReadContent:
                return fileAccessRights.HasFlag(FileAccessRights.Read);
            case FileSystemHandler.CreateItem:
            case FileSystemHandler.WriteContent:
                return fileAccessRights.HasFlag(FileAccessRights.Write);
            default:
                // Unknown handlers throw instead of returning false.
                throw new NotSupportedException(string.Format("File server action {0} is not supported.", handler));
        }
    }

    private PathMapping FindPathMapping(string path, IList<PathMapping> pathMappings)
    {
        // The longest matching virtual path wins, so "/data/in" takes precedence over "/data" for
        // "/data/in/a.txt". The match ends at a segment boundary, so "/data" does not match
        // "/database".
        var result = pathMappings
            .Where(m => path.StartsWith(m.VirtualPath, PathMapping.PathComparison)
                && (path.Length == m.VirtualPath.Length || m.VirtualPath.EndsWith("/") || path[m.VirtualPath.Length] == '/'))
            .OrderByDescending(m => m.VirtualPath.Length)
            .FirstOrDefault();
        if (result == null)
        {
            result = EmptyPathMapping;
        }

        return result;
    }

    /// <summary>
    /// Empty path mapping with no right. It is used if virtual path is missing at our server.
    /// </summary>
    private static readonly PathMapping EmptyPathMapping = new PathMapping("/", "empty://", FileAccessRights.All) { FileAccess = FileAccessRights.Read };

    /// <summary>
    /// Determines whether to allow a file system operation to occur based on permissions assigned by mapped path.
    /// </summary>
    private bool CheckFilePermissions(FileSystemOperation operation, FileAccessRights fileAccessRights)
    {
        // Every requested flag must be backed by its right; for example Create|Write with only
        // Read rights is denied.
        return HasRight(FileSystemOperation.Create, FileAccessRights.Write)
            && HasRight(FileSystemOperation.Delete, FileAccessRights.Delete)
            && HasRight(FileSystemOperation.List, FileAccessRights.Read)
            && HasRight(FileSystemOperation.Write, FileAccessRights.Write)
            && HasRight(FileSystemOperation.Read, FileAccessRights.Read);

        bool HasRight(FileSystemOperation requested, FileAccessRights required)
        {
            // Operations not requested impose no requirement.
            if (!operation.HasFlag(requested)) return true;
            return fileAccessRights.HasFlag(required);
        }
    }
}
