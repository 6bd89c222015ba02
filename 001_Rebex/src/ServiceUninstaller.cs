/*
 * Uninstalls two Windows services from the console, web administration first, then the server. Run
 * calls the admin-elevation helper, then passes each installer and display name to
 * UninstallService, which checks registration, asks for confirmation, stops and uninstalls.
 * Declining or an unregistered service skips only that service, and the success message prints
 * regardless.
 */
using System;

public class ServiceUninstaller
{
    #region Fields

    private readonly ServiceInstaller serverInstaller;

    private readonly ServiceInstaller webAdminInstaller;

    #endregion Fields

    #region Constructors

    public ServiceUninstaller(ServiceInstaller pritemexSvcInstallHandler, ServiceInstaller buruwaSvcInstallHandler)
    {
        // A null installer throws ArgumentNullException here, so Run never works with a missing
        // installer.
        serverInstaller = pritemexSvcInstallHandler ?? throw new ArgumentNullException(nameof(pritemexSvcInstallHandler));
        webAdminInstaller = buruwaSvcInstallHandler ?? throw new ArgumentNullException(nameof(buruwaSvcInstallHandler));
    }

    #endregion Constructors

    #region Methods

    public void Run()
    {
        Console.WriteLine("Contoso Pritemex SFTP Server uninstaller");
        Console.WriteLine();

        // Called before any service check, so the steps below run only after the elevation helper
        // returns.
        AdminElevation.RelaunchAsAdministrator("--wait-for-keypress");

        UninstallService(webAdminInstaller, "Pritemex SFTP Server Web Administration");
        Console.WriteLine();
        UninstallService(serverInstaller, "Pritemex SFTP Server");

        ConsoleHelper.WriteLineColored(ConsoleColor.Green, "Uninstallation completed successfully");
    }

    private void UninstallService(ServiceInstaller installHandler, string displayName)
    {
        var registered = ConsoleHelper.RunValidated<bool>("Checking whether " + displayName + " is registered as Windows Service",
            installHandler.ServiceExists, null);

        if (registered)
        {
            if (!ConsoleHelper.ConfirmPrompt("Uninstall " + displayName, true))
            {
                return;
            }

            // Stopping comes before Uninstall, and both run only after the registration check and
            // a confirmed prompt.
            ConsoleHelper.RunWithStatus("Stopping service", () => installHandler.StopService());

            ConsoleHelper.RunWithStatus("Uninstalling", () => installHandler.Uninstall());
        }
        else
        {
            Console.WriteLine(displayName + " is not registered as Windows Service");
        }
    }

    #endregion Methods
}
