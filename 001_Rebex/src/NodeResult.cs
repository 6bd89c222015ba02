using System;

/// <summary>
/// Container for Target node or error report indicating failure.
/// </summary>
internal class NodeResult
{
    private VfsNode node;

    private string errorMessage;

    /// <summary>
    /// Private so that a result is only built through CreateError or CreateNode.
    /// </summary>
    private NodeResult()
    {
        Node = null;
        // A node result keeps this empty message, so check HasNode rather than ErrorMessage to
        // detect failure.
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// Is the target node valid?
    /// </summary>
    public bool HasNode => Node != null;

    /// <summary>
    /// Gets the target node.
    /// </summary>
    public VfsNode Node
    {
        get { return node; }
        private set { node = value; }
    }

    /// <summary>
    /// Gets the error message.
    /// </summary>
    public string ErrorMessage
    {
        get { return errorMessage; }
        private set { errorMessage = value; }
    }

    /// <summary>
    /// Instantiates a new failed path resolution
    /// </summary>
    /// <param name="errorMessage">The error message.</param>
    /// <exception cref="ArgumentNullException"><paramref name="errorMessage"/> is null.</exception>
    public static NodeResult CreateError(string errorMessage)
    {
        if (errorMessage == null) throw new ArgumentNullException(nameof(errorMessage));
        // An empty error string is allowed; the result still has no node, so HasNode stays false.
        return new NodeResult { ErrorMessage = errorMessage, };
    }

    /// <summary>
    /// Instantiates successfully resolved path.
    /// </summary>
    /// <param name="targetNode">The target node.</param>
    /// <exception cref="ArgumentNullException"><paramref name="targetNode"/> is null.</exception>
    public static NodeResult CreateNode(VfsNode targetNode)
    {
        // Rejecting null keeps HasNode true for every result built here.
        if (targetNode == null) throw new ArgumentNullException(nameof(targetNode));
        return new NodeResult { Node = targetNode, };
    }
}
