/// <summary>
/// The layer of a connection an error message names when that layer is missing.
/// </summary>
internal enum LayerKind
{
	Tls = 0,
}
