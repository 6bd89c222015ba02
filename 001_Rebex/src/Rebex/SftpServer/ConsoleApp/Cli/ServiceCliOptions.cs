/*
 * Binds the options of the install, start, stop and uninstall service commands to their man page
 * file names; everything else comes from the matching base classes in Rebex.SftpServer.Cli.
 */
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	public class SvcInstallCliOptions : SvcInstallCliOptionsBase
	{
		public override string ManPageFileName => "pritemex-svc-install";
	}

	public class SvcStartCliOptions : SvcStartCliOptionsBase
	{
		public override string ManPageFileName => "pritemex-svc-start";
	}

	public class SvcStopCliOptions : SvcStopCliOptionsBase
	{
		public override string ManPageFileName => "pritemex-svc-stop";
	}

	public class SvcUninstallCliOptions : SvcUninstallCliOptionsBase
	{
		public override string ManPageFileName => "pritemex-svc-uninstall";
	}
}
