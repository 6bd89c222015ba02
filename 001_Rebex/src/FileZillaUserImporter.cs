/*
 * Imports user accounts from a FileZilla Server XML configuration into an IUserStore.
 * ResolveConfigPath turns an optional directory or file path into the path of an existing config
 * file. The constructor loads that file once into an XDocument. ImportUsers then parses users from
 * it, drops disabled users and users whose names the store already has, and lists the rest with
 * their path mappings. It adds them only after the console prompt is confirmed.
 */
using System;
using System.Linq;
using Rebex.SftpServer.Config;
using RuntimeConfig = Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using Serilog;
#pragma warning disable

public class FileZillaUserImporter
{
    private const string DefaultFileName = "FileZilla Server.xml"; // Default filename

    private const string DefaultDirectory = @"c:\Program Files (x86)\FileZilla Server";
    private readonly XDocument document;

    private readonly string configPath;

    private readonly IUserStore userStore;

    public FileZillaUserImporter(string configPath, IUserStore users)
    {
        if (configPath is null)
            throw new ArgumentNullException("configPath");
        // DTD content is ignored and no XmlResolver is set, so loading the file does not fetch
        // external resources it references.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using (var reader = XmlReader.Create(configPath, settings))
            document = XDocument.Load(reader);
        this.configPath = configPath;
        if (users is null)
        {
            throw new ArgumentNullException("users");
        }

        userStore = users;
    }

    /// <exception cref="ArgumentException"></exception>
    public static string ResolveConfigPath(string path)
    {
        // An empty or whitespace path falls back to the default install directory, and any
        // directory path then gets the default file name appended. So "" resolves to c:\Program
        // Files (x86)\FileZilla Server\FileZilla Server.xml, while a path to an existing file
        // passes through unchanged.
        if (string.IsNullOrWhiteSpace(path))
            path = DefaultDirectory;
        if (Directory.Exists(path))
        {
            path = Path.Combine(path, DefaultFileName);
        }

        if (File.Exists(path) == false)
            throw ExceptionTracker.LogErrorMessage(new ArgumentException($"FileZilla configuration file cannot be found at {path}"));

        return path;
    }

    public void ImportUsers()
    {
        Log.Information("Importing users from \"{File:l}\"", configPath);
        var configured = ConfiguredUser.ParseUsers(document);
        if (configured.Length == 0)
        {
            Log.Warning("No users found");
            return;
        }

        // Both lists are ordered by name so the log output is alphabetical; disabled users are
        // only reported, never imported.
        var enabled = configured.Where((n) => n.Enabled).OrderBy((n) => n.Name).ToArray();
        if (enabled.Length == 0)
        {
            Log.Warning("There are no users eligible for import - all users were marked as disabled.");
        }

        var disabled = configured.Where((n) => !n.Enabled).OrderBy((n) => n.Name).ToArray();
        if (disabled.Length != 0)
        {
            Log.Warning("{Users} user(s) are marked as disabled and are not eligible for import:", disabled.Length);
            foreach (var user in disabled)
            {
                Log.Information("  {Username:l}", user.Name);
            }
        }

        // This return comes only after the disabled users are listed, so the log shows why nothing
        // was imported.
        if (enabled.Length == 0)
            return;
        var existing = enabled.Where(n => UserExists(n)).ToArray();
        if (existing.Length != 0)
        {
            Log.Warning("Found {Users} user(s) which already exist in Pritemex database and won't be added: ", existing.Length);
            foreach (var user in existing)
            {
                Log.Information("  {Username:l}", user.Name);
            }
        }

        // Except removes the users already in the store; both arrays hold the same ConfiguredUser
        // instances, so default equality matches them.
        enabled = enabled.Except(existing).ToArray();
        if (enabled.Length == 0)
        {
            Log.Warning("No users left for import.");
            return;
        }

        var users = enabled.Select((n) => n.ToUser()).ToArray();
        Log.Information("The following {Count} user(s) will be imported: ", users.Length);
        foreach (var user in users)
        {
            Log.Information("  {Username:l}:", user.Username);
            foreach (var mapping in user.PathMappings)
            {
                Log.Information("    {RootDir:l} => {Phys:l} [{Access:l}]", mapping.VirtualPath, mapping.PhysicalPath, RuntimeConfig.PathMapping.SerializeFileAccessRights(mapping.FileAccess));
            }
        }

        Log.Warning("Note that permission settings are just approximations as the FileZilla permission model does not match Pritemex Server model.");
        // Nothing is written to the store unless the prompt is confirmed, so the listing above is
        // what the user agrees to.
        if (ConsoleHelper.ConfirmPrompt("Do you wish to proceed?", null) == false)
            return;
        foreach (var user in users)
        {
            userStore.AddUser(user);
        }

        Log.Information("{Count} user(s) were successfully imported.", users.Length);
    }

    private bool UserExists(ConfiguredUser user)
    {
        return userStore.UserExists(user.Name);
    }
}
