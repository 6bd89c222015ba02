/// <summary>
/// How a data flow node runs: ordered nodes process one item after another in the order they
/// came; unordered nodes start each item as it comes.
/// </summary>
internal class NodeSettings
{
	public NodeSettings(bool isOrdered)
	{
		IsOrdered = isOrdered;
	}

	public bool IsOrdered { get; }
}
