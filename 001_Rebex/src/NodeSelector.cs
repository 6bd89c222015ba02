/// <summary>
/// The part of the lazy directory (the rest is linked from the web part's LazyDirectory.cs) that
/// builds one over a directory that already stands.
/// </summary>
internal partial class NodeSelector
{
	public NodeSelector(Attachment directory)
		: this(() => directory, () => directory.Provider)
	{
	}
}
