using System;

/// <summary>
/// Represents a pair of a real path and its alias path.
/// </summary>
internal class PathAlias
{
    public PathAlias(NodePath realPath, NodePath aliasPath)
    {
        // Both paths are checked the same way, and each failure names the argument that caused it.
        if (NodePath.IsRootOrNull(realPath))
        {
            throw new ArgumentException(nameof(realPath));
        }

        if (NodePath.IsRootOrNull(aliasPath))
        {
            throw new ArgumentException(nameof(aliasPath));
        }

        RealPath = realPath;
        AliasPath = aliasPath;
    }

    /// <summary>
    /// Private setters keep the pair fixed once the constructor has validated it.
    /// </summary>
    public NodePath RealPath { get; private set; }

    public NodePath AliasPath { get; private set; }

    /// <summary>
    /// Gets a string representing this instance.
    /// </summary>
    public override string ToString()
    {
        return StringFormatter.Format("RealPath: {0}, AliasPath: {1}", new object[] { RealPath, AliasPath });
    }
}
