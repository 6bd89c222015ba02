/// <summary>
/// The protocol layers of a channel stack, as the errors about a missing layer name them.
/// </summary>
internal enum LayerKind
{
	Tls,
}
