/*
 * Adds, changes, removes and lists each user's mappings from virtual paths to physical paths,
 * working through the injected UserManager. Each change looks up the user with GetUser, which
 * throws KeyNotFoundException for an unknown name. It then edits that user's PathMappings list in
 * place and hands the user to UserManager.Update. Mappings are matched by exact, case-sensitive
 * comparison of the virtual path string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.SftpServer;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using Serilog;

public class PathMappingManager
{
    private readonly UserManager _userManager;

    public PathMappingManager(UserManager userManager)
    {
        if (userManager == null) throw new ArgumentNullException(nameof(userManager));
        _userManager = userManager;
    }

    public void RemovePathMapping(string assocUsername, string virtualPath)
    {
        var user = GetUser(assocUsername);

        // SingleOrDefault throws if two mappings share this virtual path. A missing mapping only
        // logs a warning and leaves the user unchanged.
        var @default = user.PathMappings.SingleOrDefault(x => (x.VirtualPath == virtualPath));
        if (@default == null)
        {
            Log.Warning("Path mapping for virtual path {VirtPath} was not found", virtualPath);
        }
        else
        {
            if (!(user.PathMappings.Remove(@default)))
                throw new InvalidOperationException();

            // Update runs only after the mapping was actually removed from the list.
            _userManager.Update(user);
            Log.Information("Path mapping for virtual path {VirtPath} was removed", virtualPath);
        }
    }

    public void ShowPathMappings(string assocUsername)
    {
        IReadOnlyCollection<User> users;

        // A null name lists every user, and otherwise only the named user, who must exist.
        if (assocUsername != null)
        {
            users = new[] { GetUser(assocUsername) };
        }
        else
        {
            users = _userManager.AllUsers();
        }

        PrintPathMappings(users);
    }

    public void PrintPathMappings(IReadOnlyCollection<User> users)
    {
        // Widths are taken across all users so the columns line up. For usernames "bob" and
        // "alice" the width is 5, so "bob:" is followed by two padding spaces plus the separator.
        int maxUsernameLength = users.Count == 0 ? 0 : users.Max(u => u.Username.Length);
        // The cast to int? makes Max return null instead of throwing when no user has mappings,
        // which then becomes 0.
        int maxVirtualPathLength = users.Count == 0 ? 0 : users.SelectMany(u => u.PathMappings).Max(p => (int?)p.VirtualPath.Length) ?? 0;

        foreach (var user in users)
        {
            foreach (var pathMapping in user.PathMappings)
            {
                // The template is built at run time: doubled braces produce literal Serilog
                // placeholders, and ",-N" left-aligns the virtual path to the computed width.
                Log.Information($"{{Username:l}}:{string.Empty.PadLeft(maxUsernameLength - user.Username.Length)} " +
                                $"{{VirtualPath,-{maxVirtualPathLength}:l}} => {{PhysPath:l}}", user.Username, pathMapping.VirtualPath, pathMapping.PhysicalPath);
            }
        }
    }

    public void SetPathMapping(string assocUsername, string virtualPath, string physPath, FileAccessRights? newAccess, bool updateExisting)
    {
        physPath = ConfigPaths.ResolveInCurrentDirectory(physPath);

        var user = GetUser(assocUsername);

        var @default = user.PathMappings.SingleOrDefault(x => (x.VirtualPath == virtualPath));
        // A virtual path not mapped yet creates a new mapping, which needs a physical path. Access
        // defaults to All when none is given.
        if (@default == null)
        {
            if (physPath == null) throw ExceptionTracker.LogErrorFormat(new ArgumentNullException("physicalPath"), "Physical path is required when adding new path");

            @default = new PathMapping(virtualPath, physPath, FileAccessRights.All)
            {
                FileAccess = newAccess ?? FileAccessRights.All // we want to default it to all when adding a new mapping, FileAccess=0 has no meaning anyway
            };

            ConfigPaths.WarnIfFolderAccessInsufficient(physPath, @default.FileAccess);

            user.PathMappings.Add(@default);

            _userManager.Update(user);

            Log.Information("Path {Virt:l} => {Phys:l} set for user {User:l}.", virtualPath, physPath, user.Username);
        }
        else if (physPath != null)
        {
            if (!updateExisting) throw ExceptionTracker.LogErrorFormat(new InvalidOperationException(), "Unable to add path mapping for user {Username:l}: path mapping already exists ({virtualPath:l} => {physicalPath:l})", assocUsername, @default.VirtualPath, @default.PhysicalPath);

            @default.FileAccess = newAccess ?? FileAccessRights.All;

            @default.PhysicalPath = physPath;
            ConfigPaths.WarnIfFolderAccessInsufficient(physPath, @default.FileAccess);

            _userManager.Update(user);

            Log.Information("Path {Virt:l} => {Phys:l} updated for user {User:l}.", virtualPath, physPath, user.Username);
        }
        else if (newAccess == null)
        {
            Log.Warning("No changes done to user path mapping.");
        }
        else
        {
            // This branch changes only the access rights and keeps the current physical path.
            @default.FileAccess = newAccess.Value;

            ConfigPaths.WarnIfFolderAccessInsufficient(@default.PhysicalPath, @default.FileAccess);

            _userManager.Update(user);

            Log.Information("Updated access to path {Virt:l} => {Phys:l} for user {User:l}", @default.VirtualPath, @default.PhysicalPath, user.Username);
        }
    }

    /// <exception cref="KeyNotFoundException"/>
    private User GetUser(string assocUsername)
    {
        if (!_userManager.TryGet(assocUsername, out var user))
            throw ExceptionTracker.LogErrorFormat(new KeyNotFoundException($"User {assocUsername} was not found."), "User {User} was not found", assocUsername);
        return user;
    }
}
