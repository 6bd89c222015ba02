using Rebex.CmdParse;

namespace Rebex.SftpServer.Cli
{
	/// <summary>
	/// A base for `svc uninstall` CLI arguments.
	/// </summary>
	[Verb("svc")]
	[Verb("uninstall", Index = 1)]
	public abstract class SvcUninstallCliOptionsBase : VerbOptionsBase
	{
	}
}
