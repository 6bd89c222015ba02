using System;
using System.Collections.Generic;

/// <summary>
/// The delegates ObservableSource hands to its node operations: the wrappers that turn an
/// operation's value into the event argument raised before and after it, the selectors that read
/// the result back from such an argument, and the callbacks that tell nodes of a change. Each
/// delegate is made once (Instance's methods) and kept in a static field on first use.
/// </summary>
internal sealed class FuncCache
{
	public static readonly FuncCache Instance = new FuncCache();

	public static Action ActionNoop;
	public static Func<VfsNode, ChangeArgs<VfsNode>> WrapNodeForward;
	public static Func<ChangeArgs<VfsNode>, VfsNode> UnwrapNodeForward;
	public static Func<VfsNode, ChangeArgs<VfsNode>> WrapNodeBackward;
	public static Func<ChangeArgs<VfsNode>, VfsNode> UnwrapNodeBackward;
	public static Func<VfsNode, ChangeArgs<VfsNode>> WrapNodeFirst;
	public static Func<ChangeArgs<VfsNode>, VfsNode> UnwrapNodeFirst;
	public static Func<VfsNode, ChangeArgs<VfsNode>> WrapNodeSecond;
	public static Func<ChangeArgs<VfsNode>, VfsNode> UnwrapNodeSecond;
	public static Func<ChangeArgs<Tuple<VfsNode, bool>>, bool> TupleFlagSelectorA;
	public static Func<ChangeArgs<Tuple<VfsNode, bool>>, bool> TupleFlagSelectorB;
	public static Func<ChangeArgs<Tuple<NodePath, VfsNode>>, VfsNode> TupleNodeFirstA;
	public static Func<ChangeArgs<Tuple<NodePath, VfsNode>>, VfsNode> TupleNodeFirstB;
	public static Func<ChangeArgs<Tuple<VfsNode, long>>, long> TupleLongSelectorA;
	public static Func<ChangeArgs<Tuple<VfsNode, long>>, long> TupleLongSelectorB;
	public static Func<ChangeArgs<Tuple<VfsNode, NodeAttributes>>, NodeAttributes> TupleSizeSelectorA;
	public static Func<ChangeArgs<Tuple<VfsNode, NodeAttributes>>, NodeAttributes> TupleSizeSelectorB;

	internal void DoNothing() { }
	internal void DoNothingAlt() { }

	internal ChangeArgs<VfsNode> WrapNodeValue(VfsNode node) => new ChangeArgs<VfsNode>(node);
	internal VfsNode UnwrapNodeValue(ChangeArgs<VfsNode> args) => args.lwc;
	internal ChangeArgs<VfsNode> WrapNodeValueAlt(VfsNode node) => new ChangeArgs<VfsNode>(node);
	internal VfsNode UnwrapNodeValueAlt(ChangeArgs<VfsNode> args) => args.lwc;
	internal ChangeArgs<VfsNode> WrapNodeValueTwo(VfsNode node) => new ChangeArgs<VfsNode>(node);
	internal VfsNode UnwrapNodeValueTwo(ChangeArgs<VfsNode> args) => args.lwc;
	internal ChangeArgs<VfsNode> WrapNodeValueThree(VfsNode node) => new ChangeArgs<VfsNode>(node);
	internal VfsNode UnwrapNodeValueThree(ChangeArgs<VfsNode> args) => args.lwc;
	internal ChangeArgs<VfsNode> WrapNodeThird(VfsNode node) => new ChangeArgs<VfsNode>(node);
	internal VfsNode UnwrapNodeThird(ChangeArgs<VfsNode> args) => args.lwc;
	internal ChangeArgs<VfsNode> WrapNodeFourth(VfsNode node) => new ChangeArgs<VfsNode>(node);
	internal VfsNode UnwrapNodeFourth(ChangeArgs<VfsNode> args) => args.lwc;
	internal ChangeArgs<VfsNode> WrapNodeOtherValue(VfsNode node) => new ChangeArgs<VfsNode>(node);
	internal VfsNode UnwrapNodeOtherValue(ChangeArgs<VfsNode> args) => args.lwc;

	internal ChangeArgs<Attachment> WrapTarget(Attachment node) => new ChangeArgs<Attachment>(node);
	internal Attachment UnwrapTarget(ChangeArgs<Attachment> args) => args.lwc;
	internal Attachment UnwrapTargetAlt(ChangeArgs<Attachment> args) => args.lwc;

	internal ChangeArgs<Tuple<string, VfsNode>> WrapNamedTuple(Tuple<string, VfsNode> value) => new ChangeArgs<Tuple<string, VfsNode>>(value);
	internal VfsNode NodeOfNamedTuple(ChangeArgs<Tuple<string, VfsNode>> args) => args.lwc.Item2;

	internal bool FlagOfFirstTuple(ChangeArgs<Tuple<VfsNode, bool>> args) => args.lwc.Item2;
	internal bool FlagOfSecondTuple(ChangeArgs<Tuple<VfsNode, bool>> args) => args.lwc.Item2;
	internal VfsNode NodeOfFirstPair(ChangeArgs<Tuple<NodePath, VfsNode>> args) => args.lwc.Item2;
	internal VfsNode NodeOfSecondPair(ChangeArgs<Tuple<NodePath, VfsNode>> args) => args.lwc.Item2;
	internal long LongOfFirstTuple(ChangeArgs<Tuple<VfsNode, long>> args) => args.lwc.Item2;
	internal long LongOfSecondTuple(ChangeArgs<Tuple<VfsNode, long>> args) => args.lwc.Item2;
	internal NodeAttributes SizeOfFirstTuple(ChangeArgs<Tuple<VfsNode, NodeAttributes>> args) => args.lwc.Item2;
	internal NodeAttributes SizeOfSecondTuple(ChangeArgs<Tuple<VfsNode, NodeAttributes>> args) => args.lwc.Item2;
	internal FileTimes TimeOfFirstTuple(ChangeArgs<Tuple<VfsNode, FileTimes>> args) => args.lwc.Item2;
	internal FileTimes TimeOfSecondTuple(ChangeArgs<Tuple<VfsNode, FileTimes>> args) => args.lwc.Item2;
	internal IEnumerable<VfsNode> EnumerableOfFirstTuple(ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>> args) => args.lwc.Item2;
	internal IEnumerable<VfsNode> EnumerableOfSecondTuple(ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>> args) => args.lwc.Item2;
	internal FileContent FieldOfFirstTriple(ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>> args) => args.lwc.Item3;
	internal FileContent FieldOfSecondTriple(ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>> args) => args.lwc.Item3;
	internal NodePath KindOfFirstPair(ChangeArgs<Tuple<VfsNode, NodePath>> args) => args.lwc.Item2;
	internal NodePath KindOfSecondPair(ChangeArgs<Tuple<VfsNode, NodePath>> args) => args.lwc.Item2;
	internal VfsNode NodeFirstOfPair(ChangeArgs<Tuple<VfsNode, VfsNode>> args) => args.lwc.Item1;
	internal VfsNode NodeFirstOfPairAlt(ChangeArgs<Tuple<VfsNode, VfsNode>> args) => args.lwc.Item1;
	internal VfsNode NodeFirstOfPairTwo(ChangeArgs<Tuple<VfsNode, VfsNode>> args) => args.lwc.Item1;
	internal VfsNode NodeSecondOfPair(ChangeArgs<Tuple<VfsNode, VfsNode>> args) => args.lwc.Item2;
	internal VfsNode NodeSecondOfTriple(ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>> args) => args.lwc.Item2;
	internal VfsNode NodeFirstOfFieldPair(ChangeArgs<Tuple<VfsNode, FileContent>> args) => args.lwc.Item1;
	internal VfsNode NodeFirstOfSizePair(ChangeArgs<Tuple<VfsNode, NodeAttributes>> args) => args.lwc.Item1;
	internal VfsNode NodeFirstOfTimePair(ChangeArgs<Tuple<VfsNode, FileTimes>> args) => args.lwc.Item1;

	/// <summary>
	/// Nodes that a provider now holds read their state from it.
	/// </summary>
	internal void CloseCallback(IChangeNotifiable node) => node.OnClose();

	internal void CloseNodeCallback(VfsNode node)
	{
		if (node is IChangeNotifiable notifiable)
			notifiable.OnClose();
	}

	/// <summary>
	/// Nodes that an operation changed drop what they have cached.
	/// </summary>
	internal void ReleaseCallback(IChangeNotifiable node) => node.OnReset();
}
