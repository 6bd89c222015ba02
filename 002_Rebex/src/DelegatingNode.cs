/*
 * Builds a node provider whose behaviour comes entirely from caller-set delegates: each protected
 * override of EventSourceBase forwards its arguments to one FunctionMapping property and returns
 * what that delegate returns. The mapping is stored at construction and kept for the object's
 * lifetime, so changing a delegate on it later changes how the provider behaves. Only two
 * delegates have fallbacks: MergeNodes defers to the base move when null, and OnDispose is
 * replaced by a no-op when null so disposal can invoke it directly.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The DelegatingNode class represents provider whose operations are supplied by a function mapping.
/// </summary>
internal class DelegatingNode : EventSourceBase
{
    /// <summary>
    /// The caller's own FunctionMapping instance, held by reference.
    /// </summary>
    private readonly DelegatingNode.FunctionMapping functionMapping;

    /// <summary>
    /// Main constructor; the other three delegate here, filling in null options or an empty node
    /// array.
    /// </summary>
    public DelegatingNode(string name, ProcessingOptions options, FunctionMapping functionMapping, params INode[] nodes)
        : base(name, options, nodes)
    {
        this.functionMapping = functionMapping;
        // A null mapping throws ArgumentNullException; by this point the base constructor has
        // already run with the name, options and nodes.
        if (functionMapping == null)
            throw new ArgumentNullException("functionMapping");
        // Filling in a no-op lets Dispose call OnDispose without a null check; an OnDispose the
        // caller already set is kept as is.
        functionMapping.OnDispose = functionMapping.OnDispose ?? (() => { });
    }

    /// <summary>
    /// Options are passed on as null, leaving their handling to the base constructor.
    /// </summary>
    public DelegatingNode(string name, FunctionMapping functionMapping, params INode[] nodes)
        : this(name, (ProcessingOptions)null, functionMapping, nodes)
    { }

    /// <summary>
    /// With no nodes given, an empty array is passed rather than null.
    /// </summary>
    public DelegatingNode(string name, FunctionMapping functionMapping)
        : this(name, (ProcessingOptions)null, functionMapping, new INode[0])
    { }

    public DelegatingNode(string name, ProcessingOptions options, FunctionMapping functionMapping)
        : this(name, options, functionMapping, new INode[0])
    { }

    /// <summary>
    /// Each override from here down hands its arguments unchanged to the matching mapping delegate
    /// and returns its result; a delegate left unset makes that call throw NullReferenceException.
    /// </summary>
    protected override NodeAttributes GetNodeKind(INode node) => this.functionMapping.GetKind(node);
    protected override FileTimes GetNodeAttributes(INode node) => this.functionMapping.GetValue(node);
    protected override INode JoinPaths(IGroupNode parent, IGroupNode child) => this.functionMapping.AddChild(parent, child);
    protected override INode CreateNode(IGroupNode parent, FileHandle file) => this.functionMapping.AddAttribute(parent, file);
    protected override INode CreateLink(IGroupNode parent, IParentNode link) => this.functionMapping.AddTextNode(parent, link);
    protected override INode CreateNodeFromName(string name, IGroupNode parent) => this.functionMapping.FindChildByName(name, parent);
    protected override IEnumerable<INode> EnumerateChildren(IGroupNode parent, SearchScope scope) => this.functionMapping.SelectChildren(parent, scope);
    protected override INode GetParent(INode node) => this.functionMapping.UnwrapNode(node);
    protected override bool IsDirectory(INode node) => this.functionMapping.IsEmpty(node);
    protected override long GetSize2(INode node) => this.functionMapping.GetLength(node);
    protected override NodeInfo GetProperty(INode node, AccessOptions options) => this.functionMapping.GetProperty(node, options);
    protected override IGroupNode GetRootPath() => this.functionMapping.CreateRoot();
    protected override INode GetChild(INode parent, string name) => this.functionMapping.SelectByName(parent, name);
    protected override INode SetProperty(INode node, NodeInfo info) => this.functionMapping.ApplyProperty(node, info);
    protected override INode ApplyNameKey(INode node, NodeAttributes attributes) => this.functionMapping.ApplyKind(node, attributes);
    protected override INode ApplyPropertyKey(INode node, FileTimes times) => this.functionMapping.ApplyValue(node, times);
    protected override IGroupNode CreateElement(string name, IGroupNode parent, NodeAttributeStore store) => this.functionMapping.CreateElementFactory(name, parent, store);
    protected override FileHandle CreateAttribute(string name, IGroupNode parent, NodeAttributeStore store) => this.functionMapping.CreateAttributeFactory(name, parent, store);
    protected override IParentNode CreateTextNode2(string name, IGroupNode parent, NodeAttributeStore store) => this.functionMapping.CreateTextFactory(name, parent, store);

    /// <summary>
    /// MergeNodes is optional: when set it fully replaces the base move for this source and target,
    /// otherwise the base implementation handles it.
    /// </summary>
    protected override INode MoveNode2(INode source, INode target)
    {
        if (this.functionMapping.MergeNodes != null)
            return this.functionMapping.MergeNodes(source, target);
        return base.MoveNode2(source, target);
    }

    /// <summary>
    /// The mapping's OnDispose runs only on an explicit dispose (disposing true), and before
    /// base.Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            this.functionMapping.OnDispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// A plain bag of settable delegates, one per forwarded operation; apart from the constructor's
    /// null check on the bag and its OnDispose default, nothing validates them.
    /// </summary>
    public class FunctionMapping
    {
        public Func<INode, NodeAttributes> GetKind { get; set; }
        public Func<INode, FileTimes> GetValue { get; set; }
        public Func<IGroupNode, INode, INode> AddChild { get; set; }
        public Func<IGroupNode, INode, INode> AddAttribute { get; set; }
        public Func<IGroupNode, INode, INode> AddTextNode { get; set; }
        public Func<string, IGroupNode, INode> FindChildByName { get; set; }
        public Func<IGroupNode, SearchScope, IEnumerable<INode>> SelectChildren { get; set; }
        public Func<INode, INode> UnwrapNode { get; set; }
        public Func<INode, bool> IsEmpty { get; set; }
        public Func<INode, long> GetLength { get; set; }
        public Func<INode, AccessOptions, NodeInfo> GetProperty { get; set; }
        public Func<IGroupNode> CreateRoot { get; set; }
        public Func<INode, string, INode> SelectByName { get; set; }
        public Func<INode, NodeInfo, INode> ApplyProperty { get; set; }
        public Func<INode, NodeAttributes, INode> ApplyKind { get; set; }
        public Func<INode, FileTimes, INode> ApplyValue { get; set; }
        public Func<string, IGroupNode, NodeAttributeStore, FileHandle> CreateAttributeFactory { get; set; }
        public Func<string, IGroupNode, NodeAttributeStore, IGroupNode> CreateElementFactory { get; set; }
        public Func<string, IGroupNode, NodeAttributeStore, IParentNode> CreateTextFactory { get; set; }
        public Func<INode, INode, INode> MergeNodes { get; set; }
        public Action OnDispose { get; set; }
    }
}
