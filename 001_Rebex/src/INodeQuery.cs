using System;

/// <summary>
/// Looks up nodes of a provider's tree by path.
/// </summary>
internal interface INodeQuery
{
	/// <summary>
	/// Whether a node stands at the path.
	/// </summary>
	bool uyf(NodePath path);
}
