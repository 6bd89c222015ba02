using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using DasMulli.Win32.ServiceUtils;
using Rebex.SftpServer.Cli;
using ServiceStatus = Rebex.SftpServer.Service.ServiceStatus;

/// <summary>
/// Provides methods for installing / uninstalling the web application as a service on Microsoft Windows.
/// </summary>
internal class ServiceInstaller
{
    #region Fields

    private readonly ServiceDefinition _serviceDefinition;

    #endregion

    #region Constructors

    public ServiceInstaller(ServiceDefinition sd)
        => _serviceDefinition = sd ?? throw new ArgumentNullException(nameof(sd));

    #endregion

    #region Properties

    public ServiceDefinition Definition => _serviceDefinition;

    #endregion


    /// <summary>
    /// Install the current application as a Windows Service using the parameters in the <see cref="SvcInstallCliOptionsBase"/> instance.
    /// </summary>
    public void Install(SvcInstallCliOptionsBase o)
    {
        // Every operation that changes the service relaunches elevated first, passing
        // "--wait-for-keypress" to the relaunched process.
        AdminHelper.RelaunchElevated("--wait-for-keypress");

        // An empty or whitespace-only user falls back to the default service account before
        // credentials are resolved.
        if (string.IsNullOrWhiteSpace(o.ServiceUser))
            o.ServiceUser = SvcInstallCliOptionsBase.DefaultSvcUser;

        // The password delegate runs only if GetServiceCredentials asks for it; a password given
        // in the options is used as is, otherwise the user is prompted, and a null prompt result
        // aborts the install with InvalidOperationException.
        var credentials = ServiceAccounts.GetServiceCredentials(o.ServiceUser, () => o.ServicePassword ?? PasswordPrompter.AskPassword($"Enter password for user {o.ServiceUser}: ", "Retype password: ", "Passwords do not match!") ?? throw ExceptionFactory.Exception(new InvalidOperationException()));

        // Only Manual and Automatic map onto the boolean AutoStart below; any other mode is
        // rejected before the definition is changed.
        if (o.StartMode != ServiceStartMode.Manual && o.StartMode != ServiceStartMode.Automatic)
            throw ExceptionFactory.Exception(new ArgumentException("Startup mode can be set only to automatic or manual. Other startup modes are not supported."));

        Definition.Credentials = credentials;
        Definition.AutoStart = o.StartMode == ServiceStartMode.Automatic;

        // Runs after Credentials and AutoStart are set, so the service is created or updated with
        // both values.
        ServiceControl.CreateOrUpdateService2(Definition);

        Serilog.Log.Information("Created or updated service {Service}", Definition.ServiceName);
    }

    /// <summary>
    /// Attempt to start the service specified by the name.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if service could not be started.</exception>
    public void Start()
    {
        AdminHelper.RelaunchElevated("--wait-for-keypress");

        // Starting and checking happen in one call; any status other than Started counts as a
        // failure.
        if (ServiceControl.QueryRunningStatus(Definition.ServiceName) != ServiceStatus.Started)
            throw ExceptionFactory.Exception(new InvalidOperationException("Unable to start service"));
    }

    /// <summary>
    /// Attempt to stop the service specified by the name.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if service could not be stopped.</exception>
    public void Stop()
    {
        AdminHelper.RelaunchElevated("--wait-for-keypress");

        // Stopping and checking happen in one call; any status other than Stopped counts as a
        // failure.
        if (ServiceControl.QueryStoppedStatus(Definition.ServiceName) != ServiceStatus.Stopped)
            throw ExceptionFactory.Exception(new InvalidOperationException("Unable to stop service"));
    }

    /// <summary>
    /// Uninstall the Windows Service identified by the service definition.
    /// </summary>
    /// <exception cref="Win32Exception">Access is denied. / Other internal error.</exception>
    public void Uninstall()
    {
        AdminHelper.RelaunchElevated("--wait-for-keypress");

        ServiceControl.DeleteService2(Definition.ServiceName);
    }

    /// <summary>
    /// Determines whether a service exists.
    /// </summary>
    public bool Exists()
    {
        // Matches the name case-insensitively against all installed services; this does not
        // relaunch elevated.
        return ServiceController.GetServices().Any(ctl => string.Equals(ctl.ServiceName, Definition.ServiceName, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Prints instructions for resolving that service cannot be started.
    /// </summary>
    public static void ShowTroubleshooting(string exeFilename)
    {
        ConsoleHelper.WriteLineColored(ConsoleColor.Red, "Unable to start the service. Please check / try the following: ");
        ConsoleHelper.WriteColored(ConsoleColor.White, "- Try starting the server from the command line (");
        ConsoleHelper.WriteColored(ConsoleColor.Cyan, exeFilename);
        ConsoleHelper.WriteLineColored(ConsoleColor.White, ") to see if there are any errors in the configuration file.");
        ConsoleHelper.WriteLineColored(ConsoleColor.White, "- Ensure the service user has read access to the installation folder and read/write access to 'config' subfolder");
        ConsoleHelper.WriteLineColored(ConsoleColor.White, "- Ensure the service user can logon as a service");
    }
}
