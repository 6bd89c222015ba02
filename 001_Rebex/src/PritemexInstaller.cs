/*
 * Runs an interactive console setup for an SFTP server and its web administration, each
 * installable as a Windows service. Install requires administrator rights, copies default
 * configuration files that are missing, then asks separately about each service, and finally
 * offers to create a user. Both services take the same InstallService path, which runs these steps
 * in order: stop an existing copy, register the event source, pick and check the service account,
 * install, then optionally start. Each step runs through ConsoleHelper wrappers that show status,
 * so console prompts and results stay in step order.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.Service;
using Rebex.SftpServer.Users;

public class PritemexInstaller
{
	/// <summary>
	/// Two installers share one class because InstallService treats them the same; only the
	/// ServiceInstaller passed in differs.
	/// </summary>
	private readonly ServiceInstaller _pritemexSvcInstallHandler;
	private readonly ServiceInstaller _buruwaSvcInstallHandler;
	private readonly CliCommandRunner _handler;
	private readonly IUserStore _userManager;

	public PritemexInstaller(ServiceInstaller pritemexSvcInstallHandler, ServiceInstaller buruwaSvcInstallHandler, CliCommandRunner handler, IUserStore userManager)
	{
		_pritemexSvcInstallHandler = pritemexSvcInstallHandler ?? throw new ArgumentNullException(nameof(pritemexSvcInstallHandler));
		_buruwaSvcInstallHandler = buruwaSvcInstallHandler ?? throw new ArgumentNullException(nameof(buruwaSvcInstallHandler));
		_handler = handler ?? throw new ArgumentNullException(nameof(handler));
		_userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
	}

	public void Install()
	{
		// Runs before any file is copied or service queried, so the rest of the setup starts only
		// after this elevation check.
		AdminElevation.RequireAdministrator();
		// Configuration files are created before the service prompts, so a service installed and
		// started here finds them in place.
		CreateInitialFiles();
		if (ConsoleHelper.ConfirmPrompt("Install Rebex Pritemex SFTP Server as Windows Service", true))
			InstallService(_pritemexSvcInstallHandler);
		else Console.WriteLine("You can run the application manually by typing 'pritemex run' in the command line.");
		Console.WriteLine();
		if (ConsoleHelper.ConfirmPrompt("Install Rebex Pritemex SFTP Server Web Administration as Windows Service", true))
		{
			InstallService(_buruwaSvcInstallHandler);
			Console.WriteLine("Note that the Web Administration can be accessed at http://localhost:8880 by default.");
		}
		else Console.WriteLine("You can run the application manually by typing 'buruwa run' in the command line.");
		Console.WriteLine();
		if (ConsoleHelper.ConfirmPrompt("Add user with password authentication", true)) UserAdd();
		Console.WriteLine();

		ConsoleHelper.WriteLineColored(ConsoleColor.Green, "Installation completed successfully");
	}

	/// <summary>
	/// Creating a user is skipped, with only a message, when the name already exists; nothing in
	/// the store is changed.
	/// </summary>
	private void UserAdd() {
		var cliOptions = new UserAddCliOptions();
		cliOptions.Username = ConsoleHelper.PromptWithDefault("Username", "admin");
		var exists = _userManager.UserExists(cliOptions.Username);
		if (exists)
		{
			Console.WriteLine("User " + cliOptions.Username + " already exists.");
			return;
		}
		var tmpRootDirectory = ConsoleHelper.PromptWithDefault("Root path (keep empty to disable SFTP access)", null);
		// Empty or whitespace input leaves RootDirectory unset, which per the prompt text turns
		// off SFTP access for that user.
		if (!string.IsNullOrWhiteSpace(tmpRootDirectory))
			cliOptions.RootDirectory = tmpRootDirectory;
		cliOptions.WebAdmin = ConsoleHelper.ConfirmPrompt("Grant web administration privileges", false);
		// Passes no validator, so the result of running the add-user options through the command
		// runner is shown as-is.
		ConsoleHelper.RunValidated<IDisposable>("Creating user", () => _handler.Execute(cliOptions), null);
	}

	/// <summary>
	/// Each target file is copied from its matching default file in the config folder only when it
	/// is missing, so edited files survive a rerun. The host key prompt sits inside the first
	/// check, so it appears only when the main config file had to be created.
	/// </summary>
	public static void CreateInitialFiles() {
		if (!File.Exists(ConfigPaths.ConfigPath)) {
			ConsoleHelper.RunWithSpinner("Creating initial server configuration file", () => File.Copy(Path.Join(ConfigPaths.ConfigFolder, "config-default.yaml"), ConfigPaths.ConfigPath));
			if (ConsoleHelper.ConfirmPrompt("Generate SSH keys?", true))
				HostKeys.SaveDefaultHostKeys(ConfigPaths.KeysFolderPath, true);
		}
		if (!File.Exists(ConfigPaths.AliasesPath))
			ConsoleHelper.RunWithSpinner("Creating initial SSH aliases file", () => File.Copy(Path.Join(ConfigPaths.ConfigFolder, "aliases-default"), ConfigPaths.AliasesPath));
		if (!File.Exists(ConfigPaths.WebConfigPath))
			ConsoleHelper.RunWithSpinner("Creating initial webadmin configuration page", () => File.Copy(Path.Join(ConfigPaths.ConfigFolder, "webconfig-default.yaml"), ConfigPaths.WebConfigPath));
	}

	private static (SecurityIdentifier Sid, string Username) AskForValidUser(string promptText) {
		SecurityIdentifier userSid = null;
		string username = "";
		// Repeats until the name resolves to a SID, offering the default service user as the
		// default answer each time.
		while (userSid == null) {
			username = ConsoleHelper.PromptWithDefault(promptText, SvcInstallCliOptionsBase.DefaultSvcUser);
			userSid = ConsoleHelper.RunValidated("Checking user exists", () => ServiceAccounts.ResolveAccountSid(username), (p) => p != null);
			if (userSid == null) ConsoleHelper.WriteLineColored(ConsoleColor.Red, "User " + username + " cannot be found.");
		}
		// The returned name is looked up from the SID rather than taken from the typed text.
		username = AclNativeMethods.GetAccountName(userSid);
		return (userSid, username);
	}

	private void InstallService(ServiceInstaller handler) {
		var serviceExists = ConsoleHelper.RunValidated("Checking existing service", () => handler.ServiceExists(), null);
		// Declining a reinstall returns before anything changes; accepting stops the running
		// service before it is installed again.
		if (serviceExists) {
			if (!ConsoleHelper.ConfirmPrompt("Service already exists - reinstall", true)) return;
			ConsoleHelper.RunWithStatus("Stopping service", () => handler.StopService());
		}
		ConsoleHelper.RunWithStatus("Ensuring access to Event Log", () => LoggingSetup.EnsureEventSource());
		var cliOptions = new SvcInstallCliOptions();
		var userTuple = AskForValidUser("Run the service as user");
		var sid = userTuple.Sid;
		var userName = userTuple.Username;
		// Check user login right
		var hasServiceLogonRight = ConsoleHelper.RunWithFormatter("Checking user can logon as service", () => AclNativeMethods.HasServiceLogonRight(sid), p => p ? (ConsoleColor.Green, "YES") : (ConsoleColor.Yellow, "NO"));
		// The right is granted only when the check reports it missing, so an account that already
		// has it is left alone.
		if (!hasServiceLogonRight) ConsoleHelper.RunWithStatus("Granting " + userName + " logon as service privilege", () => AclNativeMethods.GrantServiceLogonRight(sid));

		// Check user has access
		var hasReadRoleAccess = ConsoleHelper.RunValidated("Checking access to installation folder", () => AclNativeMethods.GetEffectiveAccess(sid, ConfigPaths.AppDirectory).HasFlag(OpenFlags.Read), p => p);
		// Missing access only prints a warning; installation still goes on.
		if (!hasReadRoleAccess) WriteWarning("User " + userName + " does not have read access to " + ConfigPaths.AppDirectory + " - the service will not be able to start. Please grant read permissions.");
		// Counts as access only when both the Read and Write flags are present.
		var hasWriteRoleAccess = ConsoleHelper.RunValidated("Checking access to config folder for " + userName, () => AclNativeMethods.GetEffectiveAccess(sid, ConfigPaths.ConfigFolder).HasFlag(OpenFlags.Read | OpenFlags.Write), p => p);
		if (!hasWriteRoleAccess) WriteWarning("User " + userName + " does not have read/write access to " + ConfigPaths.ConfigFolder + " - the service will not be able to change the config and user database. Please grant read/write permissions.");
		cliOptions.ServiceUser = userName;
		cliOptions.StartMode = ConsoleHelper.ConfirmPrompt("Start automatically when system starts", true) ? ServiceStartMode.Automatic : ServiceStartMode.Manual;

		// Install service
		ConsoleHelper.RunWithSpinner("Installing service", () => handler.Install(cliOptions));

		// Start service
		var startNow = ConsoleHelper.ConfirmPrompt("Start the service immediately", true);
		// Only a start timeout is caught here: it reports the failure, then rethrows the exception
		// after registering it. Other errors pass up unchanged.
		if (startNow)
			try {
				ConsoleHelper.RunWithStatus("Starting service", () => StartService());
			}
			catch (System.ServiceProcess.TimeoutException ex) {
				ServiceInstaller.ReportStartFailure("pritemex.exe run");
				throw ExceptionTracker.Register(ex);
			}
		// Reads the service name from the installer passed in and throws when the service does not
		// report Started, so RunWithStatus sees a failure instead of a silent non-start.
		void StartService() {
			ServiceStatus status = ServiceControl.QueryStartedStatus(handler.ServiceDefinition.ServiceName);
			if (status != ServiceStatus.Started)
				throw new InvalidOperationException("Unable to start service");
		}
	}

	private static void WriteWarning(string message) => ConsoleHelper.WriteLineColored(ConsoleColor.Yellow, message);
}
