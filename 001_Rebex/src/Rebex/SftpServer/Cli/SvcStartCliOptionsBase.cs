using System.Diagnostics.CodeAnalysis;
using Rebex.CmdParse;

namespace Rebex.SftpServer.Cli
{
	/// <summary>
	/// A base for `svc start` CLI arguments.
	/// </summary>
	[Verb("svc")]
	[Verb("start", Index = 1)]
	public abstract class SvcStartCliOptionsBase : VerbOptionsBase
	{
	}
}
