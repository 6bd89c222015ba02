using System;
using System.Collections.Generic;

/// <summary>
/// The delegates ObservableSource's tracked operations pass to NodeOperation that capture nothing:
/// the wrappers that put a value into change args and take it out again, the selectors that read the
/// result slot of the before and after tuples, the no-op validators and the node callbacks. The
/// static slots are filled on first use, so later calls reuse one delegate.
/// </summary>
internal sealed class FuncCache
{
	/// <summary>
	/// The single target of the instance methods below; its delegates carry no other state.
	/// </summary>
	public static readonly FuncCache Instance = new FuncCache();

	/// <summary>
	/// Null until first assigned; nothing here synchronizes that assignment, so concurrent first
	/// uses may each create a delegate.
	/// </summary>
	public static Func<VfsNode, ChangeArgs<VfsNode>> WrapNodeForward;
	public static Func<ChangeArgs<VfsNode>, VfsNode> UnwrapNodeForward;
	public static Func<VfsNode, ChangeArgs<VfsNode>> WrapNodeBackward;
	public static Func<ChangeArgs<VfsNode>, VfsNode> UnwrapNodeBackward;
	public static Func<VfsNode, ChangeArgs<VfsNode>> WrapNodeFirst;
	public static Func<ChangeArgs<VfsNode>, VfsNode> UnwrapNodeFirst;
	public static Func<VfsNode, ChangeArgs<VfsNode>> WrapNodeSecond;
	public static Func<ChangeArgs<VfsNode>, VfsNode> UnwrapNodeSecond;
	/// <summary>
	/// The A and B variants have identical bodies and differ only in which field holds them.
	/// </summary>
	public static Func<ChangeArgs<Tuple<VfsNode, bool>>, bool> TupleFlagSelectorA;
	public static Func<ChangeArgs<Tuple<VfsNode, bool>>, bool> TupleFlagSelectorB;
	public static Action ActionNoop;
	public static Func<ChangeArgs<Tuple<NodePath, VfsNode>>, VfsNode> TupleNodeFirstA;
	public static Func<ChangeArgs<Tuple<NodePath, VfsNode>>, VfsNode> TupleNodeFirstB;
	public static Func<ChangeArgs<Tuple<VfsNode, long>>, long> TupleLongSelectorA;
	public static Func<ChangeArgs<Tuple<VfsNode, long>>, long> TupleLongSelectorB;
	public static Func<ChangeArgs<Tuple<VfsNode, NodeAttributes>>, NodeAttributes> TupleSizeSelectorA;
	public static Func<ChangeArgs<Tuple<VfsNode, NodeAttributes>>, NodeAttributes> TupleSizeSelectorB;

	/// <summary>
	/// Each wrapper puts the node into a new ChangeArgs and each unwrapper returns Value; the pairs
	/// differ only in name. Unwrappers and selectors assume non-null args and throw
	/// NullReferenceException otherwise.
	/// </summary>
	internal ChangeArgs<VfsNode> WrapNodeValue(VfsNode n) { return new ChangeArgs<VfsNode>(n); }
	internal VfsNode UnwrapNodeValue(ChangeArgs<VfsNode> a) { return a.Value; }
	internal ChangeArgs<VfsNode> WrapNodeValueAlt(VfsNode n) { return new ChangeArgs<VfsNode>(n); }
	internal VfsNode UnwrapNodeValueAlt(ChangeArgs<VfsNode> a) { return a.Value; }
	internal ChangeArgs<VfsNode> WrapNodeValueTwo(VfsNode n) { return new ChangeArgs<VfsNode>(n); }
	internal VfsNode UnwrapNodeValueTwo(ChangeArgs<VfsNode> a) { return a.Value; }
	internal ChangeArgs<VfsNode> WrapNodeValueThree(VfsNode n) { return new ChangeArgs<VfsNode>(n); }
	internal VfsNode UnwrapNodeValueThree(ChangeArgs<VfsNode> a) { return a.Value; }
	internal ChangeArgs<VfsNode> WrapNodeOtherValue(VfsNode n) { return new ChangeArgs<VfsNode>(n); }
	internal VfsNode UnwrapNodeOtherValue(ChangeArgs<VfsNode> a) { return a.Value; }
	internal ChangeArgs<VfsNode> WrapNodeThird(VfsNode n) { return new ChangeArgs<VfsNode>(n); }
	internal VfsNode UnwrapNodeThird(ChangeArgs<VfsNode> a) { return a.Value; }
	internal ChangeArgs<VfsNode> WrapNodeFourth(VfsNode n) { return new ChangeArgs<VfsNode>(n); }
	internal VfsNode UnwrapNodeFourth(ChangeArgs<VfsNode> a) { return a.Value; }
	/// <summary>
	/// Same wrapping for attachments; both unwrappers read Value.
	/// </summary>
	internal ChangeArgs<Attachment> WrapTarget(Attachment a) { return new ChangeArgs<Attachment>(a); }
	internal Attachment UnwrapTarget(ChangeArgs<Attachment> a) { return a.Value; }
	internal Attachment UnwrapTargetAlt(ChangeArgs<Attachment> a) { return a.Value; }
	/// <summary>
	/// Has no unwrapper here; NodeOfNamedTuple reads the node out of such args.
	/// </summary>
	internal ChangeArgs<Tuple<string, VfsNode>> WrapNamedTuple(Tuple<string, VfsNode> t) { return new ChangeArgs<Tuple<string, VfsNode>>(t); }

	/// <summary>
	/// These serve as the no-op validators and do nothing on any call.
	/// </summary>
	internal void DoNothing() { }
	internal void DoNothingAlt() { }

	// The tuples carry the operation's input first and its result last; the selectors read the result.
	internal bool FlagOfFirstTuple(ChangeArgs<Tuple<VfsNode, bool>> t) { return t.Value.Item2; }
	internal bool FlagOfSecondTuple(ChangeArgs<Tuple<VfsNode, bool>> t) { return t.Value.Item2; }
	internal VfsNode NodeOfFirstPair(ChangeArgs<Tuple<NodePath, VfsNode>> t) { return t.Value.Item2; }
	internal VfsNode NodeOfSecondPair(ChangeArgs<Tuple<NodePath, VfsNode>> t) { return t.Value.Item2; }
	internal long LongOfFirstTuple(ChangeArgs<Tuple<VfsNode, long>> t) { return t.Value.Item2; }
	internal long LongOfSecondTuple(ChangeArgs<Tuple<VfsNode, long>> t) { return t.Value.Item2; }
	internal NodeAttributes SizeOfFirstTuple(ChangeArgs<Tuple<VfsNode, NodeAttributes>> t) { return t.Value.Item2; }
	internal NodeAttributes SizeOfSecondTuple(ChangeArgs<Tuple<VfsNode, NodeAttributes>> t) { return t.Value.Item2; }
	internal FileTimes TimeOfFirstTuple(ChangeArgs<Tuple<VfsNode, FileTimes>> t) { return t.Value.Item2; }
	internal FileTimes TimeOfSecondTuple(ChangeArgs<Tuple<VfsNode, FileTimes>> t) { return t.Value.Item2; }
	internal IEnumerable<VfsNode> EnumerableOfFirstTuple(ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>> t) { return t.Value.Item2; }
	internal IEnumerable<VfsNode> EnumerableOfSecondTuple(ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>> t) { return t.Value.Item2; }
	/// <summary>
	/// For the three-item tuple the result is Item3, the last slot.
	/// </summary>
	internal FileContent FieldOfFirstTriple(ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>> t) { return t.Value.Item3; }
	internal FileContent FieldOfSecondTriple(ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>> t) { return t.Value.Item3; }
	internal NodePath KindOfFirstPair(ChangeArgs<Tuple<VfsNode, NodePath>> t) { return t.Value.Item2; }
	internal NodePath KindOfSecondPair(ChangeArgs<Tuple<VfsNode, NodePath>> t) { return t.Value.Item2; }
	internal VfsNode NodeOfNamedTuple(ChangeArgs<Tuple<string, VfsNode>> t) { return t.Value.Item2; }
	/// <summary>
	/// Reads Item2, the first node after the path; the third item is not read here.
	/// </summary>
	internal VfsNode NodeSecondOfTriple(ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>> t) { return t.Value.Item2; }

	// The pairs below carry the result first (the after-args put the new node before the input).
	internal VfsNode NodeSecondOfPair(ChangeArgs<Tuple<VfsNode, VfsNode>> t) { return t.Value.Item2; }
	internal VfsNode NodeFirstOfPair(ChangeArgs<Tuple<VfsNode, VfsNode>> t) { return t.Value.Item1; }
	internal VfsNode NodeFirstOfPairAlt(ChangeArgs<Tuple<VfsNode, VfsNode>> t) { return t.Value.Item1; }
	internal VfsNode NodeFirstOfPairTwo(ChangeArgs<Tuple<VfsNode, VfsNode>> t) { return t.Value.Item1; }
	/// <summary>
	/// In size, time and content pairs the node is Item1, whereas the selectors above read the
	/// value in Item2 of the same tuple shapes.
	/// </summary>
	internal VfsNode NodeFirstOfSizePair(ChangeArgs<Tuple<VfsNode, NodeAttributes>> t) { return t.Value.Item1; }
	internal VfsNode NodeFirstOfTimePair(ChangeArgs<Tuple<VfsNode, FileTimes>> t) { return t.Value.Item1; }
	internal VfsNode NodeFirstOfFieldPair(ChangeArgs<Tuple<VfsNode, FileContent>> t) { return t.Value.Item1; }

	// A registered node switches to the provider's store; a node the operator changed refreshes.
	internal void CloseCallback(IChangeNotifiable n) { n.OnClose(); }
	/// <summary>
	/// The as cast skips a null node or one that does not implement IChangeNotifiable, without
	/// error.
	/// </summary>
	internal void CloseNodeCallback(VfsNode n) { (n as IChangeNotifiable)?.OnClose(); }
	/// <summary>
	/// Calls OnReset, unlike the two close callbacks above.
	/// </summary>
	internal void ReleaseCallback(IChangeNotifiable n) { n.OnReset(); }
}
