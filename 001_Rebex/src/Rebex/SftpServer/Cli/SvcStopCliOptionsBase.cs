using Rebex.CmdParse;

namespace Rebex.SftpServer.Cli
{
	/// <summary>
	/// A base for `svc stop` CLI arguments.
	/// </summary>
	[Verb("svc")]
	[Verb("stop", Index = 1)]
	public abstract class SvcStopCliOptionsBase : VerbOptionsBase
	{
	}
}
