using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using Rebex.SftpServer;
using Serilog;

// ReSharper disable LocalizableElement

/// <summary>
///   Well-known file and folder locations of the PRITEMEX modules.
/// </summary>
internal static class ConfigPaths
{
	/// <summary>
	///   Base name of the aliases config
	/// </summary>
	public const string AliasesFolderName = "aliases";

	/// <summary>
	///   Base name of the default aliases config
	/// </summary>
	public const string AliasesDefaultFolderName = "aliases-default";

	/// <summary>
	///   Base name of the YAML config
	/// </summary>
	public const string ConfigFileName = "config.yaml";

	/// <summary>
	///   Base name of the user-writeable default for the YAML config
	/// </summary>
	public const string ConfigDefaultFileName = "config-default.yaml";

	/// <summary>
	///   Name of the license key file
	/// </summary>
	public const string LicenseKeyFileName = "license.key";

	/// <summary>
	///   Gets the location of the license key file
	/// </summary>
	static readonly string licenseKeyPath;

	/// <summary>
	///   Filename of the /browser customization JSON file relative to ConfigFolder
	/// </summary>
	public const string CustomizationFileName = "customization.json";

	/// <summary>
	///   Path to the keys folder within the config folder
	/// </summary>
	public static readonly string KeysFolderPath;

	/// <summary>
	///   Name of the single host key file that older versions kept next to the executable; probed
	///   after the keys folder.
	/// </summary>
	public const string DefaultEcdsaKeyFileName = "key_ecdsa";

	/// <summary>
	///   Path to the keys folder next to the executable
	/// </summary>
	public static readonly string AppKeysFolderPath;

	static readonly ProcessLauncher settingsStore = new ProcessLauncher();

	/// <summary>
	///   Expected filename of a license key for the REA edition
	/// </summary>
	public const string LicenseFreeFileName = "license-free.key";

	/// <summary>
	///   Gets the location of the license-free.key file, which is expected next to the executable
	/// </summary>
	static readonly string licenseFreePath =
		Path.Combine(AppDirectory, LicenseFreeFileName);

	/// <summary>
	///   Probe paths to look for the license key, in order of priority
	/// </summary>
	static readonly string[] licenseKeyPaths;

	/// <summary>
	///   Default name of the config folder (`config`).
	/// </summary>
	public static string ConfigFolderName = "config";

	/// <summary>
	///   Expected filename of a license key for the FL edition
	/// </summary>
	public const string LicenseTrialFileName = "license-trial.key";

	/// <summary>
	///   Name of the user database
	/// </summary>
	public const string UsersDatabaseFileName = "users.ldb";

	/// <summary>
	///   Base name of the YAML config for the browser client
	/// </summary>
	public const string WebConfigFileName = "webconfig.yaml";

	/// <summary>
	///   Base name of the user-writeable default for the browser client YAML config
	/// </summary>
	public const string WebConfigDefaultFileName = "webconfig-default.yaml";

	/// <summary>
	/// Static field initializers run before this body, so licenseFreePath already holds its value
	/// when LicenseFreePath is read for the probe list below.
	/// </summary>
	static ConfigPaths()
	{
		// These paths are captured once, so a later change to AppDirectory or ConfigFolderName
		// does not move them; the computed properties such as ConfigPath follow such changes.
		licenseKeyPath = Path.Combine(ConfigFolder, LicenseKeyFileName);
		KeysFolderPath = Path.Combine(ConfigFolder, "keys");
		AppKeysFolderPath = ResolveInAppDirectory("keys");
		// Probe order gives the priority: the config folder key first, then the trial key, then
		// the free key, both of these next to the executable.
		licenseKeyPaths = new[]
		{
			LicenseKeyPath,
			Path.Combine(AppDirectory, LicenseTrialFileName),
			LicenseFreePath
		};
	}

	/// <summary>
	///   Full name of the alias config location.
	/// </summary>
	public static string AliasesPath => Path.Combine(ConfigFolder, AliasesFolderName);

	/// <summary>
	///   Full name of the read-only DEFAULT aliases location.
	/// </summary>
	public static string AliasesDefaultPath => Path.Combine(ConfigFolder, AliasesDefaultFolderName);

	/// <summary>
	///   Full name of the user-editable config file.
	/// </summary>
	public static string ConfigPath => Path.Combine(ConfigFolder, ConfigFileName);

	/// <summary>
	///   Gets the location of the license key file
	/// </summary>
	public static string LicenseKeyPath => licenseKeyPath;

	/// <summary>
	///   Full name of the /browser customization JSON file.
	/// </summary>
	public static string CustomizationPath => Path.Combine(ConfigFolder, CustomizationFileName);

	public static ProcessLauncher SettingsStore => settingsStore;

	/// <summary>
	///   Gets the full expected name of a license key for the REA edition
	/// </summary>
	public static string LicenseFreePath => licenseFreePath;

	/// <summary>
	///   Gets candidate locations where we could find an active license key, in order of priority.
	/// </summary>
	public static string[] LicenseKeyPaths => licenseKeyPaths;

	/// <summary>
	///   Gets the absolute path of the PRITEMEX config folder: <see cref="ConfigFolderName" />
	///   resolved against <see cref="AppDirectory" />.
	/// </summary>
	public static string ConfigFolder => ResolveInAppDirectory(ConfigFolderName);

	/// <summary>
	///   Full name of the user database.
	/// </summary>
	public static string UsersDatabasePath => Path.Combine(ConfigFolder, UsersDatabaseFileName);

	/// <summary>
	///   Gets the full name of the config file for the browser client
	/// </summary>
	public static string WebConfigPath => Path.Combine(ConfigFolder, WebConfigFileName);

	/// <summary>
	///   Gets or sets the folder to look for the config folder in - defaults to the executable's folder.
	/// </summary>
	public static string AppDirectory
	{
		get
		{
			// The executable's folder is looked up lazily and cached; assigning null through the
			// setter makes the next read look it up again.
			if (appDirectory == null)
				appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			return appDirectory;
		}
		set => appDirectory = value;
	}

	/// <summary>
	///   Hosting folder. Defaults to EXE folder.
	/// </summary>
	static string appDirectory;

	#region Path resolution logic

	/// <summary>
	///   Resolves the specified path against <see cref="AppDirectory" />.
	/// </summary>
	public static string ResolveInAppDirectory(string path)
	{
		var resolved = ResolvePath(AppDirectory, path);
		return resolved;
	}

	/// <summary>
	///   Resolves the specified path against the current directory.
	/// </summary>
	public static string ResolveInCurrentDirectory(string path)
	{
		var resolved = ResolvePath(Directory.GetCurrentDirectory(), path);
		return resolved;
	}

	/// <summary>
	///   Resolves a config location; relative path (which can be empty)
	///   are relative to the specified directory. Absolute paths are returned unchanged.
	///   The returned path is normalized.
	/// </summary>
	public static string ResolvePath(string baseDirectory, string location)
	{
		// A null location yields null rather than an exception, so callers must handle a null
		// result.
		if (location == null) return null;
		// Rooted paths are returned as given, without normalization.
		if (Path.IsPathRooted(location)) return location;
		var path = Path.Combine(baseDirectory, location);
		try
		{
			// GetFullPath collapses "." and ".." segments, so "config/../keys" under a base of
			// "/app" gives "/app/keys".
			return Path.GetFullPath(path);
		}
		catch (SecurityException)
		{
			// If normalization is refused, the combined but unnormalized path is still usable.
			return path;
		}
	}

	#endregion

	#region CLI

	/// <summary>
	///   Warns when the folder doesn't exist or the service user doesn't have read/write/delete access rights to it.
	/// </summary>
	public static void WarnIfFolderAccessInsufficient(string folder, FileAccessRights requiredRights)
	{
		// A missing folder is reported on its own; rights cannot be checked on a folder that does
		// not exist.
		if (!Directory.Exists(folder))
		{
			Log.Warning("Specified folder does not exist (yet). User won't be able to access the folder.");
			return;
		}
		var rights = AclNativeMethods.GetServiceFileAccessRights(folder, requiredRights);
		// A null result from the rights query becomes no flags, so every right is reported as
		// missing.
		var accessLevel = rights.GetValueOrDefault();
		var missingRights = new List<string>();
		// Only the rights the mapping needs are checked (the query reports no others).
		if (requiredRights.HasFlag(FileAccessRights.Read) && !accessLevel.HasFlag(FileAccessRights.Read))
			missingRights.Add("read");
		if (requiredRights.HasFlag(FileAccessRights.Write) && !accessLevel.HasFlag(FileAccessRights.Write))
			missingRights.Add("write");
		if (requiredRights.HasFlag(FileAccessRights.Delete) && !accessLevel.HasFlag(FileAccessRights.Delete))
			missingRights.Add("delete");
		// One warning lists all missing rights, for example "read, delete" when only write is
		// granted.
		if (missingRights.Count > 0)
			Log.Warning("Service user {User:l} does not have " + string.Join(", ", missingRights) + " access to the specified folder.", ServiceDefinitions.GetAccountName(ServiceDefinitions.GetSftpDefinition(false)));
	}

	#endregion
}
