/*
 * Holds the application's names, titles, slugs, command-line switch and file names in one place.
 * It also builds the release information that licenses are checked against. That release
 * information comes from the build date and the assembly file version.
 */
using Rebex.SftpServer.Licensing;
using System;
using System.Reflection;

internal static class AppConstants
{
    public const string DocsFolder = "docs";

    public const string ServerInternalName = "PritemexSftpServer";
    public const string ServerDisplayName = "Pritemex SFTP Server";
    public const string ServerTitle = "Pritemex SFTP Server";

    public const string WebAdminInternalName = "PritemexWebAdministration";
    public const string WebAdminDisplayName = "Pritemex SFTP Server Web Administration";
    public const string WebAdminTitle = "Pritemex SFTP Server Web Administration";

    public const string RunAsServiceArg = "--run-as-service";

    public const string ProductSlug = "pritemex";
    public const string WebAdminSlug = "buruwa";

    public const string EulaFileName = "eula.txt";

    public const string ServerFullName = "Rebex Pritemex SFTP Server";
    public const string WebAdminFullName = "Rebex Pritemex SFTP Server Web Administration";

    /// <summary>
    /// Parsed once with the invariant culture so the current locale cannot change the result.
    /// </summary>
    public static DateTime BuildDate = DateTime.ParseExact("2020-10-12", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Each access creates a new value from BuildDate and AssemblyVersion. LicenseManager passes it
    /// to every license Check.
    /// </summary>
    public static ReleaseInfo CurrentRelease => new ReleaseInfo(BuildDate, AssemblyVersion);

    /// <summary>
    /// Throws if the assembly has no file version attribute or its text is not a valid version.
    /// </summary>
    public static Version AssemblyVersion => Version.Parse(typeof(AppConstants).Assembly.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>().Version);

    public const string RenameAction = "renaming";
}
