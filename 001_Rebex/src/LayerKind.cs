/// <summary>
/// The kind of a channel layer, as the messages about a missing layer name it.
/// </summary>
internal enum LayerKind
{
	Tls = 0,
}
