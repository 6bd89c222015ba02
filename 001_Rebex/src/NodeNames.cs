internal static class NodeNames
{
	/// <summary>The node's name for messages; "null" for no node.</summary>
	public static string GetName(IDataFlowNode node) => node == null ? "null" : node.Name;
}
