/// <summary>
/// Only one member is defined, so default(HostSystemKind) is shq.
/// </summary>
internal enum HostSystemKind : int
{
	shq = 0,
}
