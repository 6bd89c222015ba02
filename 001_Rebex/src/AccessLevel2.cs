/// <summary>
/// Shell kind of a user. Zero is the default: VirtualPathHost.Shell reports it as ngz when the
/// user has a virtual root, and as ngy when it has none.
/// </summary>
public enum AccessLevel2
{
	ngx = 0,
	Default = 0,
	All = 0,
	ngy = 1,
	ngz = 2,
}
