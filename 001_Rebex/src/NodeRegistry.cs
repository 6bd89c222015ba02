using System;

/// <summary>
/// Name generator which passes the call to another generator.
/// </summary>
internal class NodeRegistry : IVfsFactory
{
    /// <summary>
    /// Every call is forwarded unchanged; this class adds no state of its own.
    /// </summary>
    private readonly IVfsFactory _generator;

    public NodeRegistry() : this(ProviderRegistry.Factory) { }

    /// <param name="generator"><see cref="IVfsFactory"/> to use as a delegate.</param>
    /// <exception cref="ArgumentNullException"><paramref name="generator"/> is <b>null</b>.</exception>
    public NodeRegistry(IVfsFactory generator)
    {
        // The exception names globalProtocolNameGenerator rather than the parameter.
        if (generator == null) { throw new ArgumentNullException("globalProtocolNameGenerator"); }
        this._generator = generator;
    }

    public string GetUniqueName<T>(T value) => _generator.GetUniqueName(value);
}
