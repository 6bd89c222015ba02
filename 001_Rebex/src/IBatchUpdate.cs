/// <summary>
/// Attaches a provider to the container that hosts it.
/// </summary>
internal interface IBatchUpdate
{
	void Attach(INodeContainer container);
}
