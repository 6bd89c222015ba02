/// <summary>
/// Told by its provider when it is closed, reset, bound to a provider or invalidated, so that a
/// node can drop what it has cached.
/// </summary>
internal interface IChangeNotifiable
{
	void OnClose();

	void OnReset();

	void OnSetProvider(IVfsProvider provider);

	void OnInvalidate();
}
