using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Rebex.SftpServer;

using Serilog;

/// <summary>
/// Contains global paths and file names.
/// </summary>
internal static class AppPaths
{
    /// <summary>
    /// Name of the aliases file.
    /// </summary>
    public const string AliasesName = "aliases";

    /// <summary>
    /// Name of the default aliases file.
    /// </summary>
    public const string AliasesDefaultName = "aliases-default";

    /// <summary>
    /// Name of the configuration file.
    /// </summary>
    public const string ConfigFileName = "config.yaml";

    /// <summary>
    /// Name of the default configuration file.
    /// </summary>
    public const string DefaultConfigFileName = "config-default.yaml";

    /// <summary>
    /// Name of the licence file.
    /// </summary>
    public const string LicenseKeyFileName = "license.key";

    /// <summary>
    /// Backing value for <see cref="LicenseKeyPath"/>
    /// </summary>
    private static readonly string _licenseKeyPath;

    /// <summary>
    /// Name of the customization file.
    /// </summary>
    public const string CustomizationFileName = "customization.json";

    /// <summary>
    /// Path to the key directory.
    /// </summary>
    public static readonly string KeysDirectory;

    /// <summary>
    /// Path to the key directory resolved against the data directory.
    /// </summary>
    public static readonly string KeysDirectoryFallback;

    /// <summary>
    /// Backing value for <see cref="LicenseService"/>.
    /// </summary>
    private static readonly PritemexLauncher _licenseService = new PritemexLauncher();

    /// <summary>
    /// Name of the FREE license file.
    /// </summary>
    public const string FreeLicenseFileName = "license-free.key";

    /// <summary>
    /// Backing value for <see cref="FreeLicensePath"/>.
    /// </summary>
    private static readonly string _freeLicensePath;

    /// <summary>
    /// Backing value for <see cref="LicensePaths"/>.
    /// </summary>
    private static readonly string[] _licensePaths;

    /// <summary>
    /// Name of the configuration folder.
    /// </summary>
    public static string ConfigFolderName = "config";

    /// <summary>
    /// Name of the trial license file.
    /// </summary>
    public const string TrialLicenseFileName = "license-trial.key";

    /// <summary>
    /// Name of the user file.
    /// </summary>
    public const string UsersDatabaseFileName = "users.ldb";

    /// <summary>
    /// Name of the Web-API configuration file.
    /// </summary>
    public const string WebConfigFileName = "webconfig.yaml";

    /// <summary>
    /// Name of the default Web-API configuration file.
    /// </summary>
    public const string DefaultWebConfigFileName = "webconfig-default.yaml";

    /// <summary>
    /// Backing value for <see cref="DataDirectory"/>.
    /// </summary>
    private static string _dataDirectory;

    /// <summary>
    /// Path to the aliases file.
    /// </summary>
    public static string AliasesPath => Path.Combine(ConfigDirectory, AliasesName);

    /// <summary>
    /// The default config file located in the configuration directory of this application.
    /// </summary>
    public static string DefaultConfigPath => Path.Combine(ConfigDirectory, DefaultConfigFileName);

    /// <summary>
    /// Path to the configuration file addressed by this application instance.
    /// </summary>
    public static string ConfigPath => Path.Combine(ConfigDirectory, ConfigFileName);

    /// <summary>
    /// Path to the license file.
    /// </summary>
    public static string LicenseKeyPath => _licenseKeyPath;

    /// <summary>
    /// Path to the customization file.
    /// </summary>
    public static string CustomizationPath => Path.Combine(ConfigDirectory, CustomizationFileName);

    /// <summary>
    /// The shared <see cref="PritemexLauncher"/> instance.
    /// </summary>
    public static PritemexLauncher LicenseService => _licenseService;

    /// <summary>
    /// Path to the FREE license file.
    /// </summary>
    public static string FreeLicensePath => _freeLicensePath;

    /// <summary>
    /// Enumerates all license file paths.
    /// </summary>
    public static string[] LicensePaths => _licensePaths;

    /// <summary>
    /// Path to the configuration directory.
    /// </summary>
    public static string ConfigDirectory => ResolveInDataDirectory(ConfigFolderName);

    /// <summary>
    /// Path to the Userfile.
    /// </summary>
    public static string UsersDatabasePath => Path.Combine(ConfigDirectory, UsersDatabaseFileName);

    /// <summary>
    /// Path to the WebAPI config file.
    /// </summary>
    public static string WebConfigPath => Path.Combine(ConfigDirectory, WebConfigFileName);

    /// <summary>
    /// Path to the running application.
    /// </summary>
    public static string DataDirectory
    {
        // DataDirectory defaults lazily to the folder of the executing assembly. Assigning null
        // makes the next read fall back to that default again. The static constructor reads this
        // property through ConfigDirectory, so the data directory in effect at first use of
        // AppPaths is fixed into the paths it stores.
        get => _dataDirectory ??= Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        set => _dataDirectory = value;
    }

    /// <summary>
    /// Returns an absolute path version of <paramref name="path"/> relative to <see cref="DataDirectory"/>.
    /// </summary>
    /// <param name="path">Any path; can be absolute or relative in any manner.</param>
    /// <returns>An absolute path version of <paramref name="path" /> relative to <see cref="DataDirectory"/>.</returns>
    public static string ResolveInDataDirectory(string path)
    {
        // A rooted path is returned unchanged and null stays null. Anything else is taken relative
        // to DataDirectory.
        return ResolvePath(DataDirectory, path);
    }

    /// <summary>
    /// Returns an absolute path version of <paramref name="path"/> using <paramref name="reference"/> as base for any relative path.
    /// </summary>
    /// <param name="reference">The reference path used when <paramref name="path"/> is relative; must be an absolute path.</param>
    /// <param name="path">Any path; can be absolute or relative in any manner.</param>
    /// <returns>An absolute path version of <paramref name="path"/> using <paramref name="reference"/> as base for any relative path.</returns>
    public static string ResolvePath(string reference, string path)
    {
        // null always returns null
        if (path == null)
            return null;

        // absolute path -> nothing to do here
        if (Path.IsPathRooted(path))
            return path;

        // combine path
        string result = Path.Combine(reference, path);

        // return if no further processing possible
        try
        {
            // GetFullPath also collapses "." and ".." segments. For example, reference "C:\app"
            // with path "..\data" gives "C:\data" rather than "C:\app\..\data".
            return Path.GetFullPath(result);
        }
        catch (System.Security.SecurityException)
        {
            // return combined path
            return result;
        }
    }

    /// <summary>
    /// Checks a path for service user accessibility.
    /// </summary>
    /// <param name="path">The folder to check.</param>
    /// <param name="accessFlags">The access rights to check.</param>
    public static void ValidateFolderAccess(string path, FileAccessRights accessFlags)
    {
        // check for directory existence
        if (!Directory.Exists(path))
        {
            // A missing folder is only logged, not created, so the access check below cannot run
            // yet.
            Log.Warning("Specified folder does not exist (yet). User won't be able to access the folder.");
            // The caller gets no result either way; this method only writes warnings.
            return;
        }

        // get service user access rights
        var userAccess = WindowsAuthz.GetServiceAccessRights(path, accessFlags).GetValueOrDefault();

        // The names collected here are joined into the warning text, e.g. "read, write".
        var lackingAccesses = new List<string>();

        if (accessFlags.HasFlag(FileAccessRights.Read) && !userAccess.HasFlag(FileAccessRights.Read)) lackingAccesses.Add("read");
        if (accessFlags.HasFlag(FileAccessRights.Write) && !userAccess.HasFlag(FileAccessRights.Write)) lackingAccesses.Add("write");
        if (accessFlags.HasFlag(FileAccessRights.Delete) && !userAccess.HasFlag(FileAccessRights.Delete)) lackingAccesses.Add("delete");

        // return if there is nothing to report
        if (lackingAccesses.Count <= 0)
            return;

        // report user rights -> warn
        Log.Warning("Service user {User:l} does not have " +
                           string.Join(", ", lackingAccesses) +
                           " access to the specified folder.", ServiceDefinitions.GetRunAsAccount(ServiceDefinitions.GetSftpServiceDefinition(false)));
    }

    /// <summary>
    /// Converts the given path into a rooted path.
    /// </summary>
    /// <param name="path">The path to convert.</param>
    /// <returns>An absolute path constructed using the given relative path and the <see cref="Directory.GetCurrentDirectory()"/>.</returns>
    public static string ResolveInCurrentDirectory(string path)
    {
        // This depends on the process working directory, which may differ from DataDirectory when
        // the process runs as a service.
        return ResolvePath(Directory.GetCurrentDirectory(), path);
    }

    /// <summary>
    /// These values are computed once, on first use of AppPaths. Later changes to DataDirectory or
    /// ConfigFolderName move ConfigPath, WebConfigPath and the other computed properties. They do
    /// not move the license paths or the keys directories.
    /// </summary>
    static AppPaths()
    {
        _licenseKeyPath = Path.Combine(ConfigDirectory, LicenseKeyFileName);
        // KeysDirectory sits under the config folder. The fallback below resolves "keys" directly
        // against the data directory.
        KeysDirectory = Path.Combine(ConfigDirectory, "keys");
        KeysDirectoryFallback = ResolveInDataDirectory("keys");
        // The free licence file lives in the data directory, not in the config folder.
        _freeLicensePath = Path.Combine(DataDirectory, FreeLicenseFileName);

        // The order here is the order of LicensePaths: the config licence first, then the trial
        // licence, then the free licence.
        _licensePaths = new []
        {
            LicenseKeyPath,
            Path.Combine(DataDirectory, TrialLicenseFileName),
            FreeLicensePath
        };
    }
}
