/*
 * Builds a user's virtual root with the user's physical paths mounted under "/mount". Create
 * constructs the root and calls BuildMounts. If any mapping exists, it initializes the root with
 * the resulting data provider. BuildMounts records each mounted virtual path so that UnmountAll
 * can later remove the same paths from that provider.
 */
using System.Collections.Generic;
using System.Linq;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using Serilog;

public class UserMountRoot : VirtualPathHost
{
    public const string MountPrefix = "/mount";
    /// <summary>
    /// A Stack enumerates the most recent push first, so UnmountAll removes paths in the reverse of
    /// the order they were mounted.
    /// </summary>
    private Stack<VirtualPath> _mountedPaths;
    private SimpleDataProvider _dataProvider;
    private readonly object _syncRoot;
    
    /// <summary>
    /// <see cref="User"/> that corresponds to this session.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly User __user;

    public static UserMountRoot Create(User user)
    {
        #region Session.
        var session = new UserMountRoot(user);
        #endregion

        #region Virtual drives.
        var dataProvider = session.BuildMounts();
        // A null provider means the user has no path mappings, and Initialize is then skipped.
        if (dataProvider != null)
        {
            session.Initialize(dataProvider, MountPrefix);
        }
        #endregion

        return session;
    }

#pragma warning disable SA1310
    private UserMountRoot(User user)
#pragma warning restore SA1310
        : base(user.Username, null)
    {
        __user = user;
        _mountedPaths = new Stack<VirtualPath>();
        _syncRoot = new object();
    }

    public User User
    {
        get
        {
            return __user;
        }
    }
    
    public FileSystemBase2 BuildMounts()
    {
        IList<PathMapping> pathMappings = __user.PathMappings;
        // With no mappings, _dataProvider stays null and the stack stays empty. UnmountAll then
        // loops over nothing and never dereferences the provider.
        if (pathMappings.Count == 0)
        {
            return null;
        }

        var baseVirtualPath = MountPrefix + "/";
        var dataProvider = new SimpleDataProvider();
        // Mappings are sorted with PathMapping.PathComparer, so items are added in a deterministic
        // order.
        foreach (PathMapping pathMapping in pathMappings.OrderBy(em => em.VirtualPath, PathMapping.PathComparer))
        {
            string path = pathMapping.PhysicalPath;
            // TrimStart removes every leading slash. For example, "/data" and "//data" both become
            // "/mount/data".
            string virtualPath = baseVirtualPath + pathMapping.VirtualPath.TrimStart('/');

            Log.Debug("User {Username} mounts {PhysicalPath} as {ServerPath}", __user.Username, path, virtualPath);
            
            var item = new VirtualFileSystemItem(path);
            item.Data.PhysicalPath = path;
            dataProvider.AddItem((VirtualPath)virtualPath, item);
            // The identical path is pushed so that UnmountAll removes exactly what was added.
            _mountedPaths.Push((VirtualPath)virtualPath);
        }

        return _dataProvider = dataProvider;
    }

    public void UnmountAll()
    {
        // The lock serializes concurrent UnmountAll calls on one root.
        lock (_syncRoot)
        {
            foreach (var fileSystem in _mountedPaths)
            {
                Log.Debug("User {Username} unmounts {Path}", __user.Username, fileSystem);
                _dataProvider.RemoveItem(fileSystem);
            }

            // Clearing the stack after the loop means a second call finds nothing to remove.
            _mountedPaths.Clear();
        }
    }
}
