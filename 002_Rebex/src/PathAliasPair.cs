/*
 * Holds a real node path together with an alias path, and the constructor throws ArgumentException
 * naming the argument when INodePath.eft returns true for either path.
 */
using Rebex;

internal class PathAliasPair {
    public PathAliasPair(INodePath realPath, INodePath aliasPath) {
        this.RealPath = realPath;
        this.AliasPath = aliasPath;
        if (INodePath.eft(realPath)) {
            throw new System.ArgumentException("realPath");
        }

        if (INodePath.eft(aliasPath)) {
            throw new System.ArgumentException("aliasPath");
        }
    }

    public INodePath RealPath { get; private set; }

    public INodePath AliasPath { get; private set; }

    public override string ToString() => StringFormatter.Format("RealPath: {0}, AliasPath: {1}", this.RealPath, this.AliasPath);
}
