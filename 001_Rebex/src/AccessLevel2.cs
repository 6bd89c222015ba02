/// <summary>
/// Shell kind of a user. Zero is the default: VirtualPathHost.Shell reports it as FullShell when the
/// user has a virtual root, and as LimitedShell when it has none.
/// </summary>
public enum AccessLevel2
{
	Default = 0,
	All = 0,
	LimitedShell = 1,
	FullShell = 2,
}
