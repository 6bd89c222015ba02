/*
 * Drives installation and control of one Windows service described by the ServiceDefinition given
 * at construction. Each public operation first calls AdminElevation.RelaunchAsAdministrator with a
 * wait-for-keypress argument, then delegates to ServiceControl. Install fills the definition's
 * credentials and auto-start flag from the command-line options before creating or updating the
 * service, so the shared definition is changed in place. Start and stop turn any final status
 * other than the expected one into an InvalidOperationException.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using DasMulli.Win32.ServiceUtils;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Service;
using Serilog;

public class ServiceInstaller
{
    private readonly ServiceDefinition serviceDefinition;

    public ServiceInstaller(ServiceDefinition serviceDefinition)
    {
        if (serviceDefinition == null) throw new ArgumentNullException("sd");
        this.serviceDefinition = serviceDefinition;
    }

    public ServiceDefinition ServiceDefinition { get { return serviceDefinition; } }

    public void Install(SvcInstallCliOptionsBase installArgs)
    {
        AdminElevation.RelaunchAsAdministrator("--wait-for-keypress");

        if (string.IsNullOrWhiteSpace(installArgs.ServiceUser))
        {
            installArgs.ServiceUser = SvcInstallCliOptionsBase.DefaultSvcUser;
        }

        // The password is passed as a callback, so GetPassword runs only when
        // GetServiceCredentials invokes it.
        var credentials = ServiceAccounts.GetServiceCredentials(installArgs.ServiceUser, ()
            => this.GetPassword(installArgs));

        // Only Automatic and Manual are accepted; below, Automatic maps to AutoStart true and
        // Manual to false.
        if (installArgs.StartMode != ServiceStartMode.Automatic
            && installArgs.StartMode != ServiceStartMode.Manual)
        {
            throw
                ExceptionTracker.LogErrorMessage(
                    new ArgumentException(
                        "Startup mode can be set only to automatic or manual. Other startup modes are not supported."));
        }

        // Writes into the same instance the ServiceDefinition property exposes, so callers see the
        // credentials and start flag after Install.
        serviceDefinition.Credentials = credentials;
        serviceDefinition.AutoStart = installArgs.StartMode ==
                                      ServiceStartMode.Automatic;

        ServiceControl.CreateOrUpdate(this.serviceDefinition);

        Log.Information("Created or updated service {Service}", serviceDefinition.ServiceName);
    }

    public void StartService()
    {
        AdminElevation.RelaunchAsAdministrator("--wait-for-keypress");

        // Any result other than Started after the start attempt, for example Stopped, raises the
        // error.
        if (ServiceControl.QueryStartedStatus(serviceDefinition.ServiceName) != ServiceStatus.Started)
            throw ExceptionTracker.Register(new InvalidOperationException("Unable to start service"));
    }

    public void StopService()
    {
        AdminElevation.RelaunchAsAdministrator("--wait-for-keypress");

        if (ServiceControl.QueryStoppedStatus(serviceDefinition.ServiceName) != ServiceStatus.Stopped)
            throw ExceptionTracker.Register(new InvalidOperationException("Unable to stop service"));
    }

    public void Uninstall()
    {
        AdminElevation.RelaunchAsAdministrator("--wait-for-keypress");

        // A service that does not exist is not an error here: DeleteService2 logs a warning and
        // returns.
        ServiceControl.DeleteService2(serviceDefinition.ServiceName);
    }

    public bool ServiceExists()
    {
        // Scans every installed service and matches names ignoring case, so a definition named
        // MySvc finds an installed MYSVC.
        return ServiceController.GetServices().Any(IsSameService);
    }

    private string GetPassword(SvcInstallCliOptionsBase installArgs)
    {
        var servicePassword = installArgs.ServicePassword;

        // A password given on the command line is used as is, even if empty; only a null one
        // triggers the interactive prompt.
        if (servicePassword == null)
        {
            servicePassword = ConsoleHelpers.PromptNewPassword(
                $"Enter password for user {installArgs.ServiceUser}: ",
                "Retype password: ", "Passwords do not match!");
        }

        // If the prompt also yields null, installation stops here because there is no password.
        if (servicePassword == null)
        {
            throw ExceptionTracker.Register(new InvalidOperationException());
        }

        return servicePassword;
    }

    public static void ReportStartFailure(string command)
    {
        ConsoleHelper.WriteLineColored(ConsoleColor.Red,
            "Unable to start the service. Please check / try the following: ");
        // WriteColored keeps the cursor on the same line, so the command appears in cyan inside
        // the white sentence.
        ConsoleHelper.WriteColored(ConsoleColor.White,
            "- Try starting the server from the command line (");
        ConsoleHelper.WriteColored(ConsoleColor.Cyan, command);
        ConsoleHelper.WriteLineColored(ConsoleColor.White,
            ") to see if there are any errors in the configuration file.");
        ConsoleHelper.WriteLineColored(ConsoleColor.White,
            "- Ensure the service user has read access to the installation folder and read/write access to 'config' subfolder");
        ConsoleHelper.WriteLineColored(ConsoleColor.White,
            "- Ensure the service user can logon as a service");
    }

    private bool IsSameService(ServiceController controller)
    {
        return string.Equals(controller.ServiceName, serviceDefinition.ServiceName,
            StringComparison.InvariantCultureIgnoreCase);
    }
}
