using Rebex.CmdParse;

namespace Rebex.SftpServer.Cli
{
    /// <summary>
    /// Options shared by every verb; CliParser binds the properties through their Option
    /// attributes, so renaming an option name changes the command line.
    /// </summary>
    public abstract class VerbOptionsBase
    {
        public const string VerboseOptionLong = "verbose";
        public const string RunAsServiceLong = "run-as-service";

        /// <summary>
        /// These constants are also used for raw argument checks in VerbParser, which run before
        /// full parsing.
        /// </summary>
        public const string WaitForKeyPressUponExitLong = "wait-for-keypress";

        // ReSharper disable once InconsistentNaming, is used by CliParser, don't remove
        [Option(RunAsServiceLong)]
        public bool RunAsService { get; set; } = false;

        // ReSharper disable once InconsistentNaming, is used by CliParser, don't remove
        [Option(WaitForKeyPressUponExitLong)]
        public bool WaitForKeyPressUponExit { get; set; } = false;

        // ReSharper disable once InconsistentNaming, is used by CliParser, don't remove
        [Option(VerboseOptionLong)]
        public virtual bool Verbose { get; set; } = false;

        // ReSharper disable once InconsistentNaming, is used by CliParser, don't remove
        [Option("help")]
        public bool Help { get; set; } = false;

        /// <summary>
        /// Page name without extension; a "buruwa-" or "pritemex-" prefix is mapped to a subfolder of
        /// the docs directory.
        /// </summary>
        public abstract string ManPageFileName { get; }
    }
}
