/// <summary>
/// A node that keeps its own path and a property store (its attributes and times while it is not
/// in a provider's tree), and that can stand for another node (a link or a mount).
/// </summary>
internal interface ExtendedNode
{
	NodePath GetResolvedPath();

	IPropertyStore CacheStore { get; }

	VfsNode GetNode();

	VfsNode GetTarget();
}
