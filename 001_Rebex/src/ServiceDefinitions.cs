/*
 * Defines the two Windows services in code and looks up the registered ones. The static
 * constructor builds the SFTP server definition around the host executable and the web
 * administration definition around the worker executable, both started with "run
 * --run-as-service". GetSftpDefinition and GetWebDefinition query the service manager and cache
 * the answer until a reload is asked for. The extension methods turn a definition's credentials
 * into an account name and then into a security identifier.
 */
using System;
using System.Security.Principal;
using DasMulli.Win32.ServiceUtils;


/// <summary>
/// This class defines Pritemex service properties.
/// </summary>
internal static class ServiceDefinitions
{
    /// <summary>
    /// These flags record that a lookup has been done, whether or not it found the service; they do
    /// not mean the service exists.
    /// </summary>
    private static bool _serverInstalled;
    private static bool _managerInstalled;

    private static ServiceDefinition _loadedSftpServer;
    private static ServiceDefinition _loadedWebAdministration;


    private static readonly ServiceDefinition _sftpServer;

    private static readonly ServiceDefinition _webAdmnistration;


    static ServiceDefinitions()
    {
        ProcessLauncher launcher = ConfigPaths.SettingsStore;

        // The executable path is quoted so that a path with spaces stays one token on the service
        // command line. The launcher then formats the library path and the run arguments after it.
        _sftpServer = new ServiceDefinition("PritemexSftpServer",
            "\"" + launcher.HostPath + "\" " + launcher.BuildArguments(launcher.HostLibraryPath, "run --run-as-service"))
        {
            DisplayName = "Pritemex SFTP Server",
            Description = "Pritemex SFTP Server"
        };

        _webAdmnistration = new ServiceDefinition("PritemexWebAdministration",
            "\"" + launcher.WorkerPath + "\" " + launcher.BuildArguments(launcher.WorkerLibraryPath, "run --run-as-service"))
        {
            DisplayName = "Pritemex SFTP Server Web Administration",
            Description = "Pritemex SFTP Server Web Administration"
        };
    }


    public static ServiceDefinition SftpServiceDefinition
    {
        get => _sftpServer;
    }

    public static ServiceDefinition WebServiceDefinition
    {
        get => _webAdmnistration;
    }


    public const string LocalSystemUserName = "SYSTEM";


    public static ServiceDefinition GetSftpDefinition(bool reload = false)
    {
        // The first call, or any call with reload true, queries the service manager. Later calls
        // return the cached result, so changes made to the service since then are not seen until a
        // reload.
        if (reload || !_serverInstalled)
        {
            _loadedSftpServer = ServiceControlBase.GetService("PritemexSftpServer");
            _serverInstalled = true;
        }

        return _loadedSftpServer;
    }

    public static ServiceDefinition GetWebDefinition(bool reload = false)
    {
        if (reload || !_managerInstalled)
        {
            _loadedWebAdministration = ServiceControlBase.GetService("PritemexWebAdministration");
            _managerInstalled = true;
        }

        return _loadedWebAdministration;
    }

    public static string GetAccountName(this ServiceDefinition sd)
    {
        string userName = null;
        if (sd == null)
            throw new ArgumentNullException("sd");

        // Only the LocalSystem credentials map to the fixed name SYSTEM. Any other account yields
        // the user name stored in the credentials.
        var isSystemUser = sd.Credentials == Win32ServiceCredentials.LocalSystem; ;
        if (isSystemUser)
        {
            userName = LocalSystemUserName;
        }
        else
        {
            var credentials = sd.Credentials;
            userName = credentials.UserName;
        }

        return userName;
    }

    public static SecurityIdentifier GetSecurityIdentifier(this ServiceDefinition sd)
    {
        if (sd == null)
            throw new ArgumentNullException("sd");

        // The SID is resolved from the name GetAccountName returns, so a LocalSystem service
        // resolves "SYSTEM".
        return ServiceAccounts.ResolveAccountSid(GetAccountName(sd));
    }
}
