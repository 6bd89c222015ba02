/*
 * Holds a mounted node together with its link path, both taken from a node/path tuple. The node is
 * exposed as its cached VfsNode, and the path as a NodePath, or null when absent. Setting LinkNode
 * marks the object dirty, and CreateSnapshot rebuilds the tuple from the original node and the
 * current link path.
 */
using System;

internal class MountedNodeSource : DirtyEventArgs
{
	#region Fields

	private readonly Tuple<INode, INodePath> _original;
	private NodePath _linkNode;
	private VfsNode _targetNode;

	#endregion

	#region Constructors

	internal MountedNodeSource( Tuple<INode, INodePath> original )
	{
		if( original == null ) throw new ArgumentNullException( "original" );

		_original = original;
		TargetNode = VfsNodeExtensions.GetProviderCache<VfsNode>( original.Item1 );
		_linkNode = original.Item2 == null ? null : original.Item2.ToNodePath();
	}

	#endregion

	#region Properties

	public VfsNode TargetNode
	{
		get { return _targetNode; }
		private set { _targetNode = value; }
	}

	public NodePath LinkNode
	{
		get { return _linkNode; }
		set
		{
			_linkNode = value;
			MarkDirty();
		}
	}

	#endregion

	#region Methods

	internal override DirtyEventArgs.ValueBox CreateSnapshot()
	{
		return DirtyEventArgs.ValueBox.Create<Tuple<INode, INodePath>>( Tuple.Create<INode, INodePath>( _original.Item1, LinkNode == null ? (INodePath)null : LinkNode.GetNode() ) );
	}

	#endregion
}
