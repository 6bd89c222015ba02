using System.ServiceProcess;
using DasMulli.Win32.ServiceUtils;
using Rebex.CmdParse;

namespace Rebex.SftpServer.Cli
{
    // ReSharper disable once ClassNeverInstantiated.Global, is used by CliParser, don't remove
    [Verb("svc", HelpText = "Install as Windows service.")]
    [Verb("install", Index = 1)]
    public abstract class SvcInstallCliOptionsBase : VerbOptionsBase
    {
        // ReSharper disable once InconsistentNaming, is used by CliParser, don't remove
        [Option("su")]
        public string ServiceUser { get; set; }

        // ReSharper disable once InconsistentNaming, is used by CliParser, don't remove
        [Option("sp")]
        public string ServicePassword { get; set; }

        // ReSharper disable once InconsistentNaming, is used by CliParser, don't remove
        [Option("startup")]
        public ServiceStartMode StartMode { get; set; } = ServiceStartMode.Automatic;

        /// <summary>
        /// Install commands use this account when no service user is supplied.
        /// </summary>
        public static readonly string DefaultSvcUser = Win32ServiceCredentials.NetworkService.UserName;
    }

    // ReSharper disable once ClassNeverInstantiated.Global, is used by CliParser, don't remove
    [Verb("svc")]
    [Verb("start", Index = 1)]
    public abstract class SvcStartCliOptionsBase : VerbOptionsBase
    { }

    // ReSharper disable once ClassNeverInstantiated.Global, is used by CliParser, don't remove
    [Verb("svc")]
    [Verb("stop", Index = 1)]
    public abstract class SvcStopCliOptionsBase : VerbOptionsBase
    { }

    // ReSharper disable once ClassNeverInstantiated.Global, is used by CliParser, don't remove
    [Verb("svc")]
    [Verb("uninstall", Index = 1)]
    public abstract class SvcUninstallCliOptionsBase : VerbOptionsBase
    { }
}
