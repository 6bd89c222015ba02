/*
 * Wraps another node provider and checks what it returns, so that a provider which misbehaves
 * fails at once with a FileSystemException instead of passing bad data on. Most overrides first
 * make sure the input node exists, then call the base provider, then check the result: non-null
 * attributes and content, non-negative length, unique child names, and a returned node that
 * matches the input. Existence answers are checked against the node found by ExtractNode for the
 * same path. After a delete, the returned node must no longer exist. WrapProvider puts the same
 * checks around nested containers, and no state is kept beyond the base wrapper.
 */
using Rebex.IO.FileSystem;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Provider wrapper which strictly checks results returned by the underlying provider.
/// </summary>
internal class StrictNodeProvider : ProviderWrapper
{
    /// <summary>
    /// Placeholder shown in messages in place of a path when the node in question is null.
    /// </summary>
    const string WrongNodeMessage = "<NULL node>";

    /// <summary>
    /// Composite format strings for StringFormatter.Format; the {n} slots are filled from the
    /// object array at each throw site.
    /// </summary>
    const string NonExistingPath = "Strict check failed - node '{0}' does not exist.";
    const string NonDeletedPath = "Strict check failed - node '{0}' exists after delete.";
    const string NegativeLength = "Strict check failed - node '{0}' has negative length ({1}).";
    const string NullContentReturned = "Strict check failed - node '{0}' returns null content.";
    const string NullAttributeReturned = "Strict check failed - node '{0}' returns null attributes.";
    const string UnexpectedAttributesErrorReturned = "Strict check failed {0} - node '{1}' returns unexpected attributes.";
    const string UnexpectedTimeInfoReturned = "Strict check failed {0} - node '{1}' returns unexpected timeinfo.";
    const string ReadOnlyContentReturned = "Strict check failed - node '{0}' returns readonly content, but write access is required.";
    const string InconsistentExistNull = "Strict check failed - Inconsistent provider behavior. Exists for path '{0}' returns true, but resulting node is null.";
    const string InconsistentNotExistNotNull = "Strict check failed - Inconsistent provider behavior. Exists for path '{0}' returns false, but resulting node is not null";
    const string InconsistentExistDifferentNode = "Strict check failed - Inconsistent provider behavior. Exists for path '{0}' returns true, but resulting node has path {1}.";
    const string DuplicatedNodes = "Strict check failed - node names must be unique in directory. Found duplicated nodes: {0}.";

    const string RenameWrongNewName = "Strict check failed - Rename - expected return node with name {0}, but was {1}.";
    const string ExpectedNullButWas = "Strict check failed - {0} - expected return node with path '{1}', but was '{2}'.";
    const string ExpectedButWasNull = "Strict check failed - {0} - expected return node with path '{1}', but was '{2}'.";

    /// <summary>
    /// Operation labels put into the {0} slot of the "unexpected" and "expected return node"
    /// messages, so the error names the failing call.
    /// </summary>
    const string SetNodeTimeInfo = "SetNodeTimeInfo";
    const string SetNodeAttributes = "SetNodeAttributes";
    const string CreateOperation = "Create";
    const string DeleteOperation = "Delete";

    public StrictNodeProvider(INodeContainer node) : base(node) {}

    #region Change operations
    /// <summary>
    /// Creates a node under a given parent node and verifies the returned node.
    /// </summary>
    /// <param name="parentNode">Parent node.</param>
    /// <param name="childNode">Information about the source node.</param>
    public override VfsNode Create(VfsNode parentNode, VfsNode childNode)
    {
        var result = base.Create(parentNode, childNode);
        // Runs after base.Create: the created node must exist and must match the mount source of
        // the requested child in path and Kind, unless it is a link.
        VerifyBeforeCreate(parentNode.Path, VfsNodeExtensions.GetMountSource(childNode), VfsNodeExtensions.GetMountSource(result));

        return result;
    }

    /// <summary>
    /// Creates a node under the node at a given path and verifies the returned node.
    /// </summary>
    public override VfsNode Create(NodePath parentPath, VfsNode childNode)
    {
        var result = base.Create(parentPath, childNode);
        VerifyBeforeCreate(parentPath, VfsNodeExtensions.GetMountSource(childNode), VfsNodeExtensions.GetMountSource(result));

        return result;
    }

    /// <summary>
    /// Each wrapped container gets its own strict wrapper, so nested providers are checked the same
    /// way.
    /// </summary>
    public override INodeContainer WrapProvider(INodeContainer node)
    {
        EnsureNotDisposed();
        return new StrictNodeProvider(node);
    }
    #endregion

    #region Get operations
    public override NodeAttributes GetAttributes(VfsNode node)
    {
        EnsureExistsCheck(node);

        var result = base.GetAttributes(node);

        if (result == null)
            throw new FileSystemException(StringFormatter.Format(NullAttributeReturned, new object[] { node.Path }));

        return result;
    }

    public override IEnumerable<T> GetChildren<T>(VfsNode node, NodeKind options = NodeKind.All)
    {
        EnsureExistsCheck(node);
        IEnumerable<T> result = base.GetChildren<T>(node, options);

        // Groups the returned sequence by name before handing it on, so the caller enumerates it a
        // second time.
        CheckNoDuplicateNodesNames(result);

        return result;
    }

    /// <summary>
    /// No existence check here because only a path is given; only name uniqueness is checked.
    /// </summary>
    public override IEnumerable<T> GetChildrenByPath<T>(NodePath path, NodeKind options = NodeKind.All)
    {
        IEnumerable<T> result = base.GetChildrenByPath<T>(path, options);
        CheckNoDuplicateNodesNames(result);
        return result;
    }

    public override long GetLength(VfsNode node)
    {
        EnsureExistsCheck(node);
        long result = base.GetLength(node);

        // Zero is accepted as a valid length; only values below zero are rejected, and the bad
        // value is shown in the message.
        if (result < 0)
            throw new FileSystemException(StringFormatter.Format(NegativeLength, new object[] { node.Path, result }));

        return result;
    }

    /// <summary>
    /// Opens node content and verifies the returned content.
    /// </summary>
    public override FileContent Lookup(VfsNode node, AccessOptions options)
    {
        EnsureExistsCheck(node);

        FileContent result = base.Lookup(node, options);

        if (result == null)
            throw new FileSystemException(StringFormatter.Format(NullContentReturned, new object[] { node.Path }));
        //content requested for write access must not be read-only
        if (CheckWriteAccess(options) && result.IsReadOnly)
            throw new FileSystemException(StringFormatter.Format(ReadOnlyContentReturned, new object[] { node.Path }));

        return result;
    }

    public override FileTimes Resolve(VfsNode node)
    {
        EnsureExistsCheck(node);
        return base.Resolve(node);
    }
    #endregion

    #region Set operations
    public override VfsNode Insert(VfsNode node, NodeAttributes attributes)
    {
        EnsureExistsCheck(node);
        var result = base.Insert(node, attributes);

        // The returned node must be the same instance or match path and Kind, unless IsLink is set on
        // it.
        CompareReturnedNodeWithWriteable(SetNodeAttributes, node, result);
        // Checks the attributes of the node passed in, not of the returned node, against the
        // requested attributes; null attributes also fail.
        VerifyAttributes(node, attributes);

        return result;
    }

    public override VfsNode Attach(VfsNode node, FileTimes timeInfo)
    {
        EnsureExistsCheck(node);
        var result = base.Attach(node, timeInfo);

        CompareReturnedNodeWithWriteable(SetNodeTimeInfo, node, result);
        // Like Insert, compares the timestamps of the input node with the requested ones using
        // Equals.
        CheckNodeTimeInfo(node, timeInfo);

        return result;
    }

    public override VfsNode SetContent(VfsNode node, FileContent content)
    {
        EnsureExistsCheck(node);
        var result = base.SetContent(node, content);

        // Only the returned node is checked here; the content itself is not verified.
        CompareReturnedNodeWithWriteable(SetNodeTimeInfo, node, result);

        return result;
    }
    #endregion

    void CheckNodeTimeInfo(VfsNode node, FileTimes expected)
    {
        if (!node.Timestamps.Equals(expected))
            throw new FileSystemException(StringFormatter.Format(UnexpectedTimeInfoReturned, new object[] { SetNodeTimeInfo, node.Path.FullPath }));
    }

    void VerifyAttributes(VfsNode node, NodeAttributes expected)
    {
        var attributes = node.Attributes;

        if (attributes == null || !attributes.Equals(expected))
            throw new FileSystemException(StringFormatter.Format(UnexpectedAttributesErrorReturned, new object[] { SetNodeAttributes, node.Path.FullPath }));
    }

    #region Rename
    /// <summary>
    /// Renames a given node to a new name. Returned node must have the new name.
    /// </summary>
    public override VfsNode Child(VfsNode node, string newName)
    {
        EnsureExistsCheck(node);

        var result = base.Child(node, newName);

        // A null or missing result fails here with the "does not exist" message before its name is
        // read.
        EnsureExistsCheck(result);
        // Ordinal string comparison: a result whose name differs only in case from newName is
        // rejected.
        if (result.Name != newName)
            throw new FileSystemException(StringFormatter.Format(RenameWrongNewName, new object[] { newName, result.Name }));

        return result;
    }
    #endregion

    #region Verify Exist
    public override bool CanAdoptPath(NodePath path)
    {
        bool result = base.CanAdoptPath(path);
        VerifyExistsConsistency(path, result);
        return result;
    }

    /// <summary>
    /// Goes through CanAdoptPath so the consistency check also applies to node-based calls.
    /// </summary>
    public override bool CanAdoptNode(VfsNode node) => CanAdoptPath(node.Path);
    #endregion

    #region Delete
    public override VfsNode DetachNode(VfsNode node)
    {
        EnsureExistsCheck(node);
        var result = base.DetachNode(node);

        return ApplyPostOperationCheck(node, result);
    }

    public override VfsNode DetachByPath(NodePath path)
    {
        var node = ExtractNode(path);
        // Calls this class's DetachNode, not the base one, so existence and post-delete checks
        // run; a null node from ExtractNode fails in EnsureExistsCheck with the placeholder name.
        return this.DetachNode(node);
    }
    #endregion

    #region Check methods
    void VerifyBeforeCreate(NodePath path, VfsNode originalNode, VfsNode newNode)
    {
        EnsureExistsCheck(newNode);
        CompareReturnedNodeWithWriteable(CreateOperation, originalNode, newNode);
    }

    /// <summary>
    /// Checks that the existence result is consistent with the node found for the path.
    /// </summary>
    void VerifyExistsConsistency(NodePath path, bool exists)
    {
        // Missing means either a null result or a MissingNodeException from ExtractNode; both
        // count the same.
        bool nodeIsMissing;
        VfsNode resultNode = null;

        try
        {
            resultNode = ExtractNode(path);
            nodeIsMissing = resultNode == null;
        }
        catch (MissingNodeException)
        {
            nodeIsMissing = true;
        }

        // The two checks cover every mismatch between the provider's answer and the lookup, for
        // example true with a null node, or false with a node found.
        if (nodeIsMissing && exists)
            throw new FileSystemException(StringFormatter.Format(InconsistentExistNull, new object[] { path }));
        if (!nodeIsMissing && !exists)
            throw new FileSystemException(StringFormatter.Format(InconsistentNotExistNotNull, new object[] { path }));

        if (resultNode == null)
            return;

        // When both agree that the node exists, the node found must carry the requested path; a
        // lookup for "/a/b" that yields "/a/c" fails here.
        if (resultNode.Path != path)
            throw new FileSystemException(StringFormatter.Format(InconsistentExistDifferentNode, new object[] { path, resultNode.Path }));
    }

    /// <summary>
    /// Checks whether write access is requested by given options.
    /// </summary>
    static bool CheckWriteAccess(AccessOptions options)
    {
        return options != AccessOptions.Read;
    }

    /// <summary>
    /// Checks whether Delete method removes the node properly and returns the expected node.
    /// </summary>
    VfsNode ApplyPostOperationCheck(VfsNode node, VfsNode resultNode)
    {
        // DetachNode has already rejected a null input, so a null result throws here and
        // resultNode is never null by the time Exists is called.
        CompareReturnedNodeWithWriteable(DeleteOperation, node, resultNode);

        if (resultNode.Exists())
            throw new FileSystemException(StringFormatter.Format(NonDeletedPath, new object[] { resultNode.Path }));

        return resultNode;
    }

    void CompareReturnedNodeWithWriteable(string opName, VfsNode nodeWritable, VfsNode nodeSealed)
    {
        // The same instance is accepted without further checks, since path and Kind trivially
        // match.
        if (ReferenceEquals(nodeWritable, nodeSealed))
            return;

        // The message shows the expected path of the input node and the placeholder for the
        // missing result.
        if (nodeSealed == null)
            throw new FileSystemException(StringFormatter.Format(ExpectedNullButWas, new object[] { opName, nodeWritable.Path.FullPath, WrongNodeMessage }));

        // A differing path or Kind is tolerated only when the returned node has IsLink set.
        if (nodeWritable.Path != nodeSealed.Path && !nodeSealed.IsLink)
            throw new FileSystemException(StringFormatter.Format(ExpectedButWasNull, new object[] { opName, nodeWritable.Path.FullPath, nodeSealed.Path.FullPath }));

        if (nodeWritable.Kind != nodeSealed.Kind && !nodeSealed.IsLink)
            throw new FileSystemException(StringFormatter.Format(ExpectedButWasNull, new object[] { opName, nodeWritable.Path, nodeSealed.Path }));
    }

    void EnsureExistsCheck(VfsNode node)
    {
        // Both null and non-existing nodes fail with the same message; only the name shown
        // differs.
        if (node != null && node.Exists())
            return;

        var nodeName = node == null ? WrongNodeMessage : node.Path.FullPath;
        throw new FileSystemException(StringFormatter.Format(NonExistingPath, new object[] { nodeName }));
    }

    #endregion

    /// <summary>
    /// Checks if there are duplicate nodes name in the list of the nodes.
    /// </summary>
    private void CheckNoDuplicateNodesNames<TNode>(IEnumerable<TNode> nodes) where TNode : class, VfsNode
    {
        // Grouping is by Name with default string equality, so names differing only in case are not
        // treated as duplicates.
        var duplicateNode = nodes.GroupBy(x => x.Name).Where(g => g.Count() > 1);

        // Any stops at the first group with more than one member; First then evaluates the
        // deferred query again to get that name. For children "a", "b", "a", the message names
        // "a", and only the first duplicated name is reported even if there are more.
        if (duplicateNode.Any())
        {
            throw new FileSystemException(StringFormatter.Format(DuplicatedNodes, new object[] { duplicateNode.First().Key }));
        }
    }
}
