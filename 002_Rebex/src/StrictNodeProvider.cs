/*
 * Wraps another provider and checks what it does: most overrides check their input node, forward
 * the call to the base, then check the returned value and throw FileSystemException with a
 * formatted message on any mismatch. The checks cover node existence, result nodes matching the
 * input's path and kind, unique child names, non-negative sizes, non-null and writable content,
 * written attributes and timestamps reading back, and HasPath agreeing with SelectNode. Reparent
 * wraps the clone host in a new StrictNodeProvider, so the cloned provider is checked the same
 * way.
 */
using System.Collections.Generic;
using System.Linq;
using Rebex.IO.FileSystem;

internal class StrictNodeProvider : FileSystemProxy {
    /// <summary>
    /// Shown in messages in place of a path when the node itself is null.
    /// </summary>
    private const string NullNode = "<NULL node>";
    private const string NodeDoesNotExist = "Strict check failed - node '{0}' does not exist.";
    private const string NodeExistsAfterDelete = "Strict check failed - node '{0}' exists after delete.";
    private const string NegativeLength = "Strict check failed - node '{0}' has negative length ({1}).";
    private const string NullContent = "Strict check failed - node '{0}' returns null content.";
    private const string NullAttributes = "Strict check failed - node '{0}' returns null attributes.";
    /// <summary>
    /// {0} is the operation name and {1} the node path; UnexpectedTimeInfo uses the same order.
    /// </summary>
    private const string UnexpectedAttributes = "Strict check failed {0} - node '{1}' returns unexpected attributes.";
    private const string UnexpectedTimeInfo = "Strict check failed {0} - node '{1}' returns unexpected timeinfo.";
    private const string ReadOnlyContent = "Strict check failed - node '{0}' returns readonly content, but write access is required.";
    private const string ExistsButNodeIsNull = "Strict check failed - Inconsistent provider behavior. Exists for path '{0}' returns true, but resulting node is null.";
    private const string NotExistsButNodeIsNotNull = "Strict check failed - Inconsistent provider behavior. Exists for path '{0}' returns false, but resulting node is not null";
    private const string ExistsButNodeHasOtherPath = "Strict check failed - Inconsistent provider behavior. Exists for path '{0}' returns true, but resulting node has path {1}.";
    private const string DuplicatedNodes = "Strict check failed - node names must be unique in directory. Found duplicated nodes: {0}.";
    private const string UnexpectedName = "Strict check failed - Rename - expected return node with name {0}, but was {1}.";
    private const string UnexpectedPath = "Strict check failed - {0} - expected return node with path '{1}', but was '{2}'.";
    private const string UnexpectedKind = "Strict check failed - {0} - expected return node with path '{1}', but was '{2}'.";
    private const string SetNodeTimeInfoOperation = "SetNodeTimeInfo";
    private const string SetNodeAttributesOperation = "SetNodeAttributes";
    private const string CreateOperation = "Create";
    private const string DeleteOperation = "Delete";

    public StrictNodeProvider(IDocumentEvents baseProvider) : base(baseProvider) { }

    /// <summary>
    /// Both the requested child and the result go through GetPrimaryLinkTarget, so link nodes are
    /// compared by their primary targets.
    /// </summary>
    public override INode Create(INode parentNode, INode childNode) {
        var result = base.Create(parentNode, childNode);
        CheckCreate(parentNode.FullPath, VfsNodeExtensions.GetPrimaryLinkTarget(childNode), VfsNodeExtensions.GetPrimaryLinkTarget(result));
        return result;
    }

    public override INode Create(INodePath parentPath, INode childNode) {
        var result = base.Create(parentPath, childNode);
        CheckCreate(parentPath, VfsNodeExtensions.GetPrimaryLinkTarget(childNode), VfsNodeExtensions.GetPrimaryLinkTarget(result));
        return result;
    }

    /// <summary>
    /// Returns a new wrapper rather than this instance, so the clone keeps strict checking.
    /// </summary>
    public override IDocumentEvents Reparent(IDocumentEvents cloneHost) {
        EnsureNotDisposed();
        return new StrictNodeProvider(cloneHost);
    }

    public override NodeAttributes GetProperty(INode node) {
        CheckNode(node);
        var result = base.GetProperty(node);
        return result ?? throw new FileSystemException(StringFormatter.Format(NullAttributes, node.FullPath));
    }

    /// <summary>
    /// The parent must exist; the returned sequence is enumerated once here for the uniqueness
    /// check before the caller enumerates it.
    /// </summary>
    public override IEnumerable<TNode> GetChildren<TNode>(INode parent, SearchScope nodeType = SearchScope.Default2) {
        CheckNode(parent);
        var result = base.GetChildren<TNode>(parent, nodeType);
        CheckNodeNamesAreUnique(result);
        return result;
    }

    /// <summary>
    /// Unlike GetChildren, the parent is not checked for existence here; only name uniqueness is
    /// checked.
    /// </summary>
    public override IEnumerable<TNode> GetChildrenByPath<TNode>(INodePath parentPath, SearchScope nodeType = SearchScope.Default2) {
        var result = base.GetChildrenByPath<TNode>(parentPath, nodeType);
        CheckNodeNamesAreUnique(result);
        return result;
    }

    /// <summary>
    /// Zero is a valid size; a result of -1 throws with the path and -1 in the message.
    /// </summary>
    public override long GetSize(INode node) {
        CheckNode(node);
        var result = base.GetSize(node);
        if (result < 0L) {
            throw new FileSystemException(StringFormatter.Format(NegativeLength, node.FullPath, result));
        }

        return result;
    }

    /// <summary>
    /// Null content always throws, but the read-only flag akt only matters when RequiresWriteAccess
    /// says the request needs write access.
    /// </summary>
    public override NodeInfo GetNodeEntry(INode node, AccessOptions request) {
        CheckNode(node);
        var result = base.GetNodeEntry(node, request);
        if (result == null) {
            throw new FileSystemException(StringFormatter.Format(NullContent, node.FullPath));
        }

        if (!RequiresWriteAccess(request)) {
            return result;
        }

        if (result.akt) {
            throw new FileSystemException(StringFormatter.Format(ReadOnlyContent, node.FullPath));
        }

        return result;
    }

    /// <summary>
    /// A null or non-existing result fails in CheckNode; the name test uses string inequality, so a
    /// child returned as "A" for a request of "a" throws.
    /// </summary>
    public override INode FindChild(INode node, string childName) {
        CheckNode(node);
        var result = base.FindChild(node, childName);
        CheckNode(result);
        if (result.FileName != childName) {
            throw new FileSystemException(StringFormatter.Format(UnexpectedName, childName, result.FileName));
        }

        return result;
    }

    public override FileTimes GetAttribute(INode node) {
        CheckNode(node);
        return base.GetAttribute(node);
    }

    /// <summary>
    /// The result must match the input node's path and kind, and the input node's Attributes read
    /// back afterwards must equal the requested attributes.
    /// </summary>
    public override INode SetProperty(INode node, NodeAttributes attributes) {
        CheckNode(node);
        var result = base.SetProperty(node, attributes);
        CheckResultNode(SetNodeAttributesOperation, node, result);
        CheckWriteAttributes(node, attributes);
        return result;
    }

    /// <summary>
    /// Same order as SetProperty: check the result node first, then compare the input node's
    /// Timestamps with the requested ones.
    /// </summary>
    public override INode SetAttribute(INode node, FileTimes timeInfo) {
        CheckNode(node);
        var result = base.SetAttribute(node, timeInfo);
        CheckResultNode(SetNodeTimeInfoOperation, node, result);
        CheckWriteTimeInfo(node, timeInfo);
        return result;
    }

    private void CheckWriteTimeInfo(INode node, FileTimes timeInfo) {
        if (!node.Timestamps.Equals(timeInfo)) {
            throw new FileSystemException(StringFormatter.Format(UnexpectedTimeInfo, SetNodeTimeInfoOperation, node.FullPath.vca));
        }
    }

    /// <summary>
    /// Only the returned node is checked against the input's path and kind; the written info itself
    /// is not read back.
    /// </summary>
    public override INode SetNodeEntry(INode node, NodeInfo info) {
        CheckNode(node);
        var result = base.SetNodeEntry(node, info);
        CheckResultNode(SetNodeTimeInfoOperation, node, result);
        return result;
    }

    /// <summary>
    /// The answer from the base is cross-checked against SelectNode before it is returned.
    /// </summary>
    public override bool HasPath(INodePath path) {
        var result = base.HasPath(path);
        CheckExists(path, result);
        return result;
    }

    /// <summary>
    /// Goes through HasPath so node lookups get the same consistency check.
    /// </summary>
    public override bool HasNode(INode node) => this.HasPath(node.FullPath);

    public override INode RemoveNode(INode node) {
        CheckNode(node);
        var result = base.RemoveNode(node);
        return CheckDelete(node, result);
    }

    /// <summary>
    /// Resolves the node and then calls RemoveNode, so existence and post-delete checks apply here
    /// too.
    /// </summary>
    public override INode RemoveNodePath(INodePath path) {
        var node = SelectNode(path);
        return this.RemoveNode(node);
    }

    /// <summary>
    /// The result must exist and match the child's path and kind; parentPath is not consulted.
    /// </summary>
    private void CheckCreate(INodePath parentPath, INode childNode, INode result) {
        CheckNode(result);
        CheckResultNode(CreateOperation, childNode, result);
    }

    /// <summary>
    /// Null attributes fail as well as unequal ones.
    /// </summary>
    private void CheckWriteAttributes(INode node, NodeAttributes expectedAttributes) {
        var attributes = node.Attributes;
        if (attributes != null && attributes.Equals(expectedAttributes)) {
            return;
        }

        throw new FileSystemException(StringFormatter.Format(UnexpectedAttributes, SetNodeAttributesOperation, node.FullPath.vca));
    }

    /// <summary>
    /// A node counts as missing when SelectNode returns null or throws MissingNodeException.
    /// Example: HasPath("/a") returns true while SelectNode finds nothing, so the first check
    /// throws; if SelectNode instead returns a node whose path is "/b", the last check throws.
    /// </summary>
    private void CheckExists(INodePath path, bool exists) {
        INode node = null;
        bool missing;
        try {
            node = SelectNode(path);
            missing = node == null;
        } catch (MissingNodeException) {
            missing = true;
        }

        if (missing && exists) {
            throw new FileSystemException(StringFormatter.Format(ExistsButNodeIsNull, path));
        }

        if (!missing && !exists) {
            throw new FileSystemException(StringFormatter.Format(NotExistsButNodeIsNotNull, path));
        }

        // Reached with a null node only when HasPath returned false and nothing was found, which
        // agree.
        if (node == null) {
            return;
        }

        if (node.FullPath != path) {
            throw new FileSystemException(StringFormatter.Format(ExistsButNodeHasOtherPath, path, node.FullPath));
        }
    }

    /// <summary>
    /// Any value of vhb other than AuthMethods.ReadOnly2 counts as needing write access.
    /// </summary>
    private static bool RequiresWriteAccess(AccessOptions om) => !om.vhb.Equals(AuthMethods.ReadOnly2);

    /// <summary>
    /// The parameter named path is the node that was deleted and node is what the base returned.
    /// </summary>
    private INode CheckDelete(INode path, INode node) {
        // Runs first, so a null result throws here before Exists is called on it.
        CheckResultNode(DeleteOperation, path, node);
        // Throws when Exists() is true for the returned node, the same state that CheckNode
        // accepts.
        if (node.Exists()) {
            throw new FileSystemException(StringFormatter.Format(NodeExistsAfterDelete, node.FullPath));
        }

        return node;
    }

    /// <summary>
    /// Compares a result node with the node the operation was given, identified in messages by op.
    /// </summary>
    private void CheckResultNode(string op, INode path, INode node) {
        // The same reference, including both null, needs no further comparison.
        if (path == node) {
            // for null pointer checks etc.
            return;
        }

        if (node == null) {
            throw new FileSystemException(StringFormatter.Format(UnexpectedPath, op, path.FullPath.vca, NullNode));
        }

        // Mount-point results are exempt from both the path and the kind comparison.
        if (path.FullPath != node.FullPath && !node.IsMountPoint) {
            throw new FileSystemException(StringFormatter.Format(UnexpectedPath, op, path.FullPath.vca, node.FullPath.vca));
        }

        if (path.Kind != node.Kind && !node.IsMountPoint) {
            throw new FileSystemException(StringFormatter.Format(UnexpectedKind, op, path.FullPath, node.FullPath));
        }
    }

    private void CheckNode(INode node) {
        // Passes only a non-null node for which Exists() returns true; anything else is reported
        // as missing.
        if (node != null && node.Exists()) {
            return;
        }

        // A null node is reported with the NullNode text instead of a path.
        throw new FileSystemException(StringFormatter.Format(NodeDoesNotExist, node == null ? NullNode : node.FullPath.vca));
    }

    /// <summary>
    /// Groups the children by FileName with default string equality, so "A" and "a" are distinct.
    /// For children "a", "b", "a", the group "a" has a count of 2 and the message names "a". Only
    /// the first duplicated name is reported.
    /// </summary>
    private void CheckNodeNamesAreUnique<TNode>(IEnumerable<TNode> result) where TNode : class, INode {
        var multiple = from node in result
            group node by node.FileName
            into g
            where g.Count() > 1
            select g;

        if (multiple.Any()) {
            throw new FileSystemException(StringFormatter.Format(DuplicatedNodes, multiple.First().Key));
        }
    }
}
