/// <summary>
/// Reads and writes the extended properties a provider keeps for its nodes.
/// </summary>
internal interface IPropertyStore
{
	T ReadExtendedProperty<T>(object target, string key);

	void WriteExtendedProperty<T>(object target, string key, T value);
}
