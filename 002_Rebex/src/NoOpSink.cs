/// <summary>
/// A pipeline that does nothing.
/// </summary>
internal class NoOpSink : IPipeline
{
    /// <summary>
    /// One shared instance; the type holds no state, so sharing it needs no locking.
    /// </summary>
    private static readonly NoOpSink instance = new NoOpSink();

    /// <summary>
    /// Gets the shared <see cref="NoOpSink"/> object.
    /// </summary>
    public static NoOpSink Instance
    {
        get { return instance; }
    }

    /// <summary>
    /// Every member of this pipeline discards its input and returns at once; it never throws.
    /// </summary>
    public void Flush()
    {
    }

    public void Reset()
    {
    }

    public void Apply(IDocument document)
    {
    }

    public void Commit()
    {
    }
}
