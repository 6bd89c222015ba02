/*
 * Describes the two Windows services, the SFTP server and its web administration, and looks up the
 * definition actually installed. The static constructor builds each command line once from the
 * launcher paths. The Get methods query the installed service by name and keep the result in
 * static fields until a refresh is asked for. Extension methods turn a definition's credentials
 * into an account name and a security identifier.
 */
using DasMulli.Win32.ServiceUtils;
using System;
using System.Security.Principal;

internal static class ServiceDefinitions
{
	private static bool _windowsServiceDefinitionExported;
	private static bool _webServiceDefinitionExported;
	private static ServiceDefinition _sftpServerDef;
	private static ServiceDefinition _webServerDef;

	private static readonly ServiceDefinition SftpServer;
	private static readonly ServiceDefinition WebAdmin;
	public const string LocalSystemAccount = "SYSTEM";

	static ServiceDefinitions()
	{
		var launcher = AppPaths.LicenseService;
		// The executable path is quoted so a path with spaces stays one token of the service
		// command line; BuildArguments adds the run-as-service verb.
		SftpServer = new ServiceDefinition("PritemexSftpServer", "\"" + launcher.PritemexExe + "\" " + launcher.BuildArguments(launcher.PritemexDll, "run --run-as-service"))
		{
			DisplayName = "Pritemex SFTP Server",
			Description = "Pritemex SFTP Server",
		};
		WebAdmin = new ServiceDefinition("PritemexWebAdministration", "\"" + launcher.PritemexWaExe + "\" " + launcher.BuildArguments(launcher.PritemexWaDll, "run --run-as-service"))
		{
			DisplayName = "Pritemex SFTP Server Web Administration",
			Description = "Pritemex SFTP Server Web Administration",
		};
	}

	public static ServiceDefinition SftpServerDefinition => SftpServer;
	public static ServiceDefinition WebAdminDefinition => WebAdmin;

	/// <summary>
	/// Gets the installed definition of the Pritemex SFTP Server service, reading it anew when requested
	/// </summary>
	public static ServiceDefinition GetSftpServiceDefinition(bool refreshFromRegistry = false)
	{
		// The flag, not a null check, marks the cache as filled, so the first query's result is
		// kept until refreshFromRegistry is true.
		if(refreshFromRegistry || !_windowsServiceDefinitionExported)
		{
			_sftpServerDef = ServiceControlNative.QueryServiceDefinition("PritemexSftpServer");
			_windowsServiceDefinitionExported = true;
		}
		return _sftpServerDef;
	}
	/// <summary>
	/// Gets the installed definition of the Pritemex SFTP Server service, cached separately
	/// </summary>
	public static ServiceDefinition GetSftpServiceDefinitionFallback(bool refreshFromRegistry = false)
	{
		// Uses its own flag and field, so refreshing one getter leaves the other's cached value
		// unchanged.
		if(refreshFromRegistry || !_webServiceDefinitionExported)
		{
			_webServerDef = ServiceControlNative.QueryServiceDefinition("PritemexSftpServer");
			_webServiceDefinitionExported = true;
		}
		return _webServerDef;
	}
	public static string GetRunAsAccount(this ServiceDefinition sd)
	{
		if (sd == null) throw new ArgumentNullException(nameof(sd));
		// LocalSystem credentials map to the SYSTEM constant; any other credentials yield their
		// UserName.
		return sd.Credentials == Win32ServiceCredentials.LocalSystem
			? LocalSystemAccount : sd.Credentials.UserName;
	}
	public static SecurityIdentifier GetSecurityIdentifier(this ServiceDefinition sd)
	{
		if (sd == null) throw new ArgumentNullException(nameof(sd));
		// Goes through GetRunAsAccount, so a LocalSystem service is resolved by the name SYSTEM.
		return ServiceAccounts.ResolveSecurityIdentifier(sd.GetRunAsAccount());
	}
}
