using System;

/// <summary>
/// Protocol name generator which passes the call to another generator.
/// </summary>
internal class ProtocolNameGenerator : ITextFormatter2
{
    /// <summary>
    /// Every call is forwarded unchanged; this class adds no state of its own.
    /// </summary>
    private readonly ITextFormatter2 _generator;

    /// <summary>
    /// Initializes a new instance of the <see cref="ProtocolNameGenerator"/> class.
    /// </summary>
    public ProtocolNameGenerator() : this(VfsProviderRegistry.Settings) { }


    /// <summary>
    /// Initializes a new instance of the <see cref="ProtocolNameGenerator"/> class.
    /// </summary>
    /// <param name="generator"><see cref="ITextFormatter2"/> to use as a delegate.</param>
    /// <exception cref="ArgumentNullException"><paramref name="generator"/> is <b>null</b>.</exception>
    public ProtocolNameGenerator(ITextFormatter2 generator)
    {
        // The exception names globalProtocolNameGenerator rather than the parameter.
        if (generator == null) { throw new ArgumentNullException("globalProtocolNameGenerator"); }
        this._generator = generator;
    }

    /// <inherited/>
    public string GenerateName<T>(T value) => _generator.GenerateName(value);
}
