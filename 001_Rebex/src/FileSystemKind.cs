/// <summary>
/// How a file system opened over a directory is set up: read-only (shp), read-write (shq), or
/// secured, which puts the extra wrapping layer around the link file system.
/// </summary>
internal enum FileSystemKind
{
	shp = 0,
	shq = 1,
	Secured = 2,
}
