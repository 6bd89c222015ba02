/*
 * Provides one shared placeholder node that stands for a node without a parent. Every member of
 * INode, IGroupNode and IEnumerable<INode> throws DetachedNodeException with DetachedMessage,
 * except Instance, which hands out the single object, and CacheValue, which stores and returns a
 * value. Because only one object exists, every holder of a detached node sees the same CacheValue.
 * Any other call fails at once instead of returning an empty or default result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rebex.IO.FileSystem.Internal;

/// <summary>
/// Represents a detached node object.
/// </summary>
internal class DetachedNode : IGroupNode, INode, IEnumerable<INode>
{
    /// <summary>
    /// Every throwing member passes this one text, so a failed operation on the placeholder always
    /// reports the same message.
    /// </summary>
    public const string DetachedMessage = "Operation on detached node is not valid.\r\n                                                  Ensure that node has valid parent";

    /// <summary>
    /// Created once during type initialization; with the private constructor below, this is the
    /// only DetachedNode that can exist.
    /// </summary>
    private static readonly DetachedNode instance = new DetachedNode();

    /// <summary>
    /// The only state of the placeholder. It starts null, and because the object is shared, a value
    /// set by one caller is read back by every other caller.
    /// </summary>
    private object userState;

    private DetachedNode()
    {
    }

    /// <summary>
    /// Gets <see cref="DetachedNode"/> object.
    /// </summary>
    public static DetachedNode Instance
    {
        get { return instance; }
    }

    #region System.Collections.Generic.IEnumerable<INode> implementation

    /// <summary>
    /// Always throws, a detached node has no children.
    /// </summary>
    /// <exception cref="DetachedNodeException">
    /// Thrown because the node is detached.
    /// </exception>
    /// <returns></returns>
    public IEnumerator<INode> GetEnumerator()
    {
        // The method has no yield, so it throws as soon as it is called rather than on the first
        // MoveNext; a foreach over the node fails before the loop body runs.
        throw new DetachedNodeException(DetachedMessage);
    }

    /// <summary>
    /// Non-generic enumeration is blocked the same way, so code that sees the node only as
    /// IEnumerable also gets the exception.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator()
    {
        throw new DetachedNodeException(DetachedMessage);
    }
    #endregion

    /// <summary>
    /// Property getters throw too, so even cheap checks such as IsDirectory or Parent cannot be
    /// used to tell whether a node is attached.
    /// </summary>
    public IDocument Provider
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public string DisplayName
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public string FileName
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public string Alias
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public INodePath FullPath
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public SearchScope Kind
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public INode Parent
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public bool IsDirectory
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public bool IsLoaded
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public bool IsFile
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public bool IsMountPoint
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public long Size
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public NodeAttributes Attributes
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public FileTimes Timestamps
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    public bool IsDirty
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    /// <summary>
    /// Gets or sets any custom data associated to the node.
    /// </summary>
    public object CacheValue
    {
        // Unlike the other members, this getter never throws; it returns whatever was last stored,
        // or null if nothing was.
        get { return userState; }
        set { userState = value; }
    }

    public NodeAttributeStore Extras
    {
        get { throw new DetachedNodeException(DetachedMessage); }
    }

    /// <summary>
    /// Like GetEnumerator, this is not an iterator, so the exception comes from the call itself
    /// rather than from a later enumeration.
    /// </summary>
    public IEnumerable<INode> GetChildren()
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public IEnumerable<INode> GetChildrenOfKind(SearchScope scope)
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public NodeInfo OpenStream(AccessOptions options)
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public INode Create()
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public INode Clone()
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public INode Rename(string name)
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public INode MoveTo(INode targetEntry)
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public INode CopyTo(INode targetEntry)
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public INode CreateFromStream(NodeInfo info)
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public INode SetAttributes(NodeAttributes attributes)
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public INode SetTimestamps(FileTimes times)
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public bool Exists()
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public INode Mount(IGroupNode target)
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public bool Search(Func<INode, bool> predicate)
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public IEnumerable<IGroupNode> GetNodes()
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public IEnumerable<FileHandle> GetLinks()
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public INode ReplaceChild(INode child)
    {
        throw new DetachedNodeException(DetachedMessage);
    }

    public IDocument GetOwnerKind()
    {
        throw new DetachedNodeException(DetachedMessage);
    }
}
