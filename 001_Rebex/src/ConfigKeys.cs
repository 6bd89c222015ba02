/// <summary>
/// Keys of the settings a subsystem reads from its server. Each value has the name the server
/// stores it under and the name the shell reads it under. Keys start at 1, so
/// default(ConfigKeys), which is 0, matches no named key.
/// </summary>
internal enum ConfigKeys
{
	ShellPath = 1,
	Realm = 2,
	HostName = 2,
	ServerBanner = 3,
	ShellName = 3,
	Greeting = 4,
	RootDirectory = 5,
	FullShellWelcome = 5,
	HomeDirectory = 6,
	PromptFormat = 6,
	BannerWhenCaseSensitive = 7,
	LimitedShellWelcome = 7,
	ReadOnly = 8,
	Chroot = 8,
}
