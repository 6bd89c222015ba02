/// <summary>
/// A node together with the alias path it is to stand under.
/// </summary>
internal sealed class NodeAliasPair<TNode, TPath>
{
	public NodeAliasPair(TNode node, TPath aliasPath)
	{
		Node = node;
		AliasPath = aliasPath;
	}

	public TNode Node { get; }

	public TPath AliasPath { get; }
}
