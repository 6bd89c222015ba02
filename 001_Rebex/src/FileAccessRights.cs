using System;
using Rebex.SftpServer.Config;

/// <summary>
/// Rights a path mapping gives on the items under it. Each right has a one-letter alias used by
/// the command line (--fset rw) and the stored configuration.
/// </summary>
[Flags]
public enum FileAccessRights : int
{
	None = 0,
	Inherited = 0,
	[Alias('r')]
	Read = 1,
	[Alias('w')]
	Write = 2,
	[Alias('d')]
	Delete = 4,
	[Alias('*')]
	All = Read | Write | Delete,
}
