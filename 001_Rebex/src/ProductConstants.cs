/*
 * Holds fixed name strings, a command-line switch and file names, plus the build identity that
 * licenses are checked against. BuildInfo pairs BuildDate with the assembly file version, and
 * LicenseLoader passes it to each license check. Changing either value therefore changes which
 * licenses pass.
 */
using System;
using System.Globalization;
using System.Reflection;

internal static class ProductConstants
{
    public const string DocsFolder = "docs";
    public const string ServiceName = "PritemexSftpServer";
    public const string ServiceDisplayName = "Pritemex SFTP Server";
    public const string ServiceDescription = "Pritemex SFTP Server";
    public const string WebAdminServiceName = "PritemexWebAdministration";
    public const string WebAdminDisplayName = "Pritemex SFTP Server Web Administration";
    public const string WebAdminDescription = "Pritemex SFTP Server Web Administration";
    public const string RunAsServiceArgument = "--run-as-service";
    public const string ProductShortName = "pritemex";
    public const string WebAdminShortName = "buruwa";
    public const string EulaFileName = "eula.txt";
    public const string ProductFullName = "Contoso Pritemex SFTP Server";
    public const string WebAdminFullName = "Contoso Pritemex SFTP Server Web Administration";
    public const string RenameOperationName = "renaming";

    /// <summary>
    /// A new LicenseContext is built on every access.
    /// </summary>
    public static LicenseContext BuildInfo => new LicenseContext(BuildDate, AssemblyFileVersion);

    /// <summary>
    /// Reads this assembly's AssemblyFileVersionAttribute on each access. Version.Parse throws if
    /// its text is not a dotted numeric version.
    /// </summary>
    public static Version AssemblyFileVersion =>
        Version.Parse(typeof(ProductConstants).GetTypeInfo().Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version);

    public static DateTime BuildDate = DateTime.ParseExact("2020-10-12", "yyyy-MM-dd", CultureInfo.InvariantCulture);
}
