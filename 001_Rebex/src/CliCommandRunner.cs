/*
 * Routes a parsed command-line verb to the code that carries it out, using services resolved from
 * the Castle kernel passed to the constructor. Execute is the entry point: the run verb starts the
 * server host and returns its handle, and every other verb goes through a dynamic call to the
 * Handle overload for its runtime type. The handlers mostly resolve a service and hand it the
 * options object, adding argument checks or console and log output where needed. CliOptionTypes
 * lists the option classes for the argument parser.
 */
using System;
using Castle.MicroKernel;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.Users;
using Rebex.SftpServer.Licensing;

public class CliCommandRunner
{
	private readonly IKernel sp;

	public CliCommandRunner(IKernel sp) {
		if(sp == null) {
			throw new ArgumentNullException(nameof(sp));
		}
		this.sp = sp;
	}

	public static Type[] CliOptionTypes { get; } = new Type[]{
		typeof(InstallCliOptions),
		typeof(UninstallCliOptions),
		typeof(InitCliOptions),
		typeof(RunCliOptions),
		typeof(UserAddCliOptions),
		typeof(UserDeleteCliOptions),
		typeof(UserListCliOptions),
		typeof(UserUnlockCliOptions),
		typeof(UserUpdateCliOptions),

		typeof(PathDeleteCliOptions),
		typeof(PathListCliOptions),
		typeof(PathCliOptions),

		typeof(GenerateKeyCliOptions),

		typeof(SvcInstallCliOptions),
		typeof(SvcStartCliOptions),
		typeof(SvcStopCliOptions),
		typeof(SvcUninstallCliOptions),

		typeof(ShowLicenseCliOptions),
		typeof(ShowVersionCliOptions),

		typeof(IssueFreeCliOptions),
		typeof(IssueProCliOptions),
		typeof(IssueTrialCliOptions),

		typeof(FilezillaUserImportCliOptions)
	};

	/// <summary>
	/// Only the run verb returns a value: the server handle from StartAsync, which the caller must
	/// keep and dispose to stop the server. Every other verb runs to completion here and returns
	/// null.
	/// </summary>
	public IDisposable Execute(VerbOptionsBase verbOpts)
	{
		bool runServer = verbOpts is RunCliOptions;
		if(runServer) {
			// The crash handler is attached only when the server runs, so fatal errors in a
			// long-running process reach the Serilog log.
			AppDomain.CurrentDomain.UnhandledException += (e, f) => {
				Serilog.Log.Logger.Fatal((Exception)f.ExceptionObject, "Unhandled exception crashed the application");
			};

			var host = sp.ResolveService<ServerHost>();
			// Reading Result blocks until the host has started and rethrows startup failures
			// wrapped in an AggregateException.
			return host.StartAsync().Result;
		}
		// The dynamic cast makes the overload choice happen at run time, so each options type
		// needs a matching Handle overload. The Svc and issue verbs land on overloads that take
		// their base types.
		Handle((dynamic)verbOpts);
		return default(IDisposable);
	}

	void Handle(InstallCliOptions opts)
	{
		// The license is checked before elevation, so an invalid license stops the process before
		// any administrator prompt.
		var licenseLoader = sp.ResolveService<LicenseLoader>();
		licenseLoader.ValidateLicense();
		// Relaunching passes the wait flag to the elevated process. Files are created only after
		// that call returns.
		AdminElevation.RelaunchAsAdministrator("--wait-for-keypress");
		Console.WriteLine("Rebex Pritemex SFTP Server installation");
		Console.WriteLine();
		PritemexInstaller.CreateInitialFiles();
		var si = sp.ResolveService<PritemexInstaller>();
		si.Install();
	}

	void Handle(UninstallCliOptions opts)
	{
		AdminElevation.RelaunchAsAdministrator("--wait-for-keypress");
		var si = sp.ResolveService<ServiceUninstaller>();
		si.Run();
	}

	void Handle(InitCliOptions opts)
	{
		ConfigBootstrap.EnsureDefaultFiles();
	}

	void Handle(PathCliOptions opts)
	{
		var pm = sp.ResolveService<PathMappingManager>();
		pm.SetPathMapping(opts.Username, opts.VirtualPath, opts.PhysicalPath, opts.SetFileAccess, opts.Force);
	}

	void Handle(PathDeleteCliOptions opts)
	{
		var pm = sp.ResolveService<PathMappingManager>();
		pm.RemovePathMapping(opts.Username, opts.VirtualPath);
	}

	void Handle(PathListCliOptions opts)
	{
		var pm = sp.ResolveService<PathMappingManager>();
		pm.ShowPathMappings(opts.Username);
	}

	protected void Handle(UserAddCliOptions auo)
	{
		// Without a root directory, the ReadOnly and SetFileAccessString options are checked as a
		// pair. With a root directory, setting both read-only and explicit access rights is
		// rejected.
		if(string.IsNullOrWhiteSpace(auo.RootDirectory)) {
			ParameterValidation.RequireParameterPair(auo, a => a.ReadOnly, a => a.SetFileAccessString);
		} else if(auo.ReadOnly && auo.SetFileAccess.HasValue) {
			throw ExceptionTracker.LogErrorFormat(new ArgumentException(), "Readonly flag and file access rights options are mutually exclusive.");
		}
		var um = sp.ResolveService<UserCommands>();
		um.AddUser(auo);
	}

	protected void Handle(UserDeleteCliOptions ruo)
	{
		var um = sp.ResolveService<UserCommands>();
		um.DeleteUser(ruo);
	}

	protected void Handle(UserListCliOptions ulo)
	{
		var um = sp.ResolveService<UserCommands>();
		um.ListUsers(ulo);
	}

	protected void Handle(UserUnlockCliOptions opts)
	{
		// The existence check comes first, so an unknown user name is logged and never reaches the
		// login history store.
		if(!sp.Resolve<IUserLocator>().UserExists(opts.Username)) {
			Serilog.Log.Error("User {user:l} does not exist.", opts.Username);
			return;
		}
		// GetModifySave passes the stored history to the lambda and saves what it returns. The log
		// shows the old failure count, and the returned copy has the count set to 0.
		sp.Resolve<ILoginHistoryStore>().GetModifySave(opts.Username, (u) => {
			Serilog.Log.Information("User {user:l} with {count} failed logins is now unlocked.", u.Username, u.FailedLoginCount);
			return new UserLoginHistory((u)) { FailedLoginCount = 0 } /* unlock = 0 failed login count */;
		});
	}

	protected void Handle(UserUpdateCliOptions opts)
	{
		var um = sp.ResolveService<UserCommands>();
		um.UpdateUser(opts);
	}

	protected void Handle(GenerateKeyCliOptions gko)
	{
		// With All set, Path is optional and defaults to the keys folder; without it, Path is the
		// key file and is required.
		if(gko.All) {
			// generates default keys.
			var keysPath = gko.Path ?? ConfigPaths.KeysFolderPath;
			HostKeys.SaveDefaultHostKeys(keysPath, true);
			return;
		}

		if(string.IsNullOrWhiteSpace(gko.Path))
			throw ExceptionTracker.LogErrorFormat(
				new ArgumentException("Filename is required."),
				"Filename is requied. See {cmd:l} for more information.", "pritemex keygen --help");

		var pk = HostKeys.CreateKey(gko.Algorithm, gko.KeySize);
		pk.Save(gko.Path, null, KeyFormat.OpenSsh);
		Serilog.Log.Information("Generated {KeySize}-bit {KeyAlgorithm} private SSH key and saved to {KeyFile}", pk.KeySize, pk.KeyAlgorithm, gko.Path);
	}

	protected void Handle(SvcInstallCliOptionsBase ico)
	{
		// Install, uninstall, start and stop all resolve the same named ServiceInstaller
		// registration.
		var sc = sp.ResolveNamedService<ServiceInstaller>("PritemexSftpServer");
		sc.Install(ico);
		LoggingSetup.EnsureEventSource();
	}

	protected void Handle(SvcUninstallCliOptionsBase opts)
	{
		var sc = sp.ResolveNamedService<ServiceInstaller>("PritemexSftpServer");
		sc.Uninstall();
	}

	protected void Handle(SvcStartCliOptionsBase opts)
	{
		try {
			var sc = sp.ResolveNamedService<ServiceInstaller>("PritemexSftpServer");
			sc.StartService();
		} catch (System.ServiceProcess.TimeoutException tx) {
			ServiceInstaller.ReportStartFailure("pritemex.exe run");
			ExceptionTracker.Register(tx);
			throw;
		}
	}

	protected void Handle(SvcStopCliOptionsBase opts)
	{
		var sc = sp.ResolveNamedService<ServiceInstaller>("PritemexSftpServer");
		sc.StopService();
	}

	void Handle(ShowVersionCliOptions opts)
	{
		Console.WriteLine(ProductConstants.AssemblyFileVersion);
	}

	void Handle(ShowLicenseCliOptions opts)
	{
		string eulaTextFile = ConfigPaths.ResolveInAppDirectory("eula.txt");
		// ReadAllText throws if eula.txt is absent from the application directory, so the license
		// state is then never shown.
		string eulaText = System.IO.File.ReadAllText(eulaTextFile);
		Console.WriteLine(eulaText);
		var license = sp.ResolveService<LicenseLoader>().LoadedLicense;
		if((license == null)) {
			Serilog.Log.Error("This product is unlicensed");
		} else {
			Serilog.Log.Information("{License:l}", license.ToString());
		}
	}

	void Handle(IssueLicenseCliOptions opts)
	{
		LicenseData licdata;
		// The shared options give the issue date, master key file and output path, and the
		// concrete type picks the license kind. For example, a pro license with no end-of-support
		// date gets one year from the current local time.
		switch (opts) {
			case IssueFreeCliOptions fo:
				licdata = Rebex.SftpServer.Licensing.FreeLicense.Create(
					fo.Version, fo.Company, fo.Email, fo.FirstName, fo.LastName);
				break;
			case IssueProCliOptions po:
				var endOfSupport = po.EndOfSupport ?? System.DateTime.Now.AddYears(1);
				licdata = Rebex.SftpServer.Licensing.ProLicense.Create(
					po.Version, po.Company, po.Email, opts.FirstName, opts.LastName, po.Machines, endOfSupport);
				break;
			case IssueTrialCliOptions to:
				licdata = Rebex.SftpServer.Licensing.TrialLicense.Create(to.Version, to.ValidUntil);
				break;
			default:
				throw new NotSupportedException();
		}
		licdata.Issued = opts.Issued ?? System.DateTime.Now;
		var output = licdata.Issue(opts.MasterKeyFile);

		// The license text is printed before the output check, so it is still shown when the file
		// cannot be written.
		System.Console.WriteLine(output);

		var file_exists = System.IO.File.Exists(opts.Output);

		// An existing file is never overwritten: the error goes to standard error and the method
		// returns normally.
		if(file_exists) {
			System.Console.Error.WriteLine("Unable to write license to " + opts.Output + " - file already exists.");
			return;
		}

		System.IO.File.WriteAllText(opts.Output, output);

		System.Console.WriteLine("License written to " + opts.Output + ".");
	}

	void Handle(FilezillaUserImportCliOptions opts)
	{
		string fzdata = FileZillaUserImporter.ResolveConfigPath(opts.ConfigPath);
		IUserStore usc = sp.ResolveService<IUserStore>();
		new FileZillaUserImporter(fzdata, usc).ImportUsers();
	}
}
