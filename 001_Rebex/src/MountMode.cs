/// <summary>
/// How a provider's tree is mounted: Virtual trees keep their nodes only in memory.
/// </summary>
internal enum MountMode
{
	Default = 0,
	ReadWrite = 1,
	Virtual = 2,
}
