/// <summary>
/// A property store of nodes whose write to a node returns the node as it stands afterwards.
/// </summary>
internal interface PropertyStore2 : IPropertyStore
{
	VfsNode WriteExtendedProperty<T>(VfsNode node, string key, T value);
}
