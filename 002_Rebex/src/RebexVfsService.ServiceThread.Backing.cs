using System;

/// <summary>
/// Holds either a node or an error message, never both; only the two factory methods can create it.
/// </summary>
internal class LookupResult
{
    private INode m_targetNode;

    /// <summary>
    /// Initialize new <see cref="LookupResult"/> instance.
    /// </summary>
    private LookupResult()
    {
        Node = null;
        // ErrorMessage starts empty, so a successful result has an empty message rather than null.
        ErrorMessage = string.Empty;
    }

    /// <summary>
    ///     Gets operation is success or not.
    /// </summary>
    public bool HasNode => Node != null;

    /// <summary>
    ///     Get target node.
    /// </summary>
    /// <value>A target <see cref="INode"/>.</value>
    public INode Node
    {
        get { return m_targetNode; }
        private set { m_targetNode = value; }
    }

    /// <summary>
    ///     Get error message.
    /// </summary>
    /// <remarks>
    ///     To trace the cause of failure, you can read this property.
    /// </remarks>
    /// <value>Gets empty if <see cref="HasNode"/> is true.</value>
    public string ErrorMessage { get; private set; }

    /// <summary>
    ///     Create failed <see cref="LookupResult"/> instance.
    /// </summary>
    public static LookupResult FromError(string errorMessage)
    {
        // An empty message is allowed, which makes that result indistinguishable by its message
        // from a success; HasNode is the test to use.
        if (errorMessage == null) throw new ArgumentNullException(nameof(errorMessage));

        return new LookupResult { ErrorMessage = errorMessage };
    }

    public static LookupResult FromNode(INode targetNode)
    {
        if (targetNode == null) throw new ArgumentNullException(nameof(targetNode));

        return new LookupResult { Node = targetNode };
    }
}

internal abstract class FileSystemNodeBase : IObjectFactory2
{
    /// <summary>
    /// Returns this instance when it implements T; otherwise it returns null.
    /// </summary>
    public virtual T Create3<T>() where T : class => this as T;
}
