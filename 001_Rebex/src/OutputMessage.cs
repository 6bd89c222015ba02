using System;
using System.Collections.Generic;

/// <summary>
/// Output message definition.
/// </summary>
internal struct OutputMessage<SOURCE, ITEM>
{
    [Sensitive]
    private IEnumerable<ITEM> items;

    [Sensitive]
    private SOURCE source;

    [Sensitive]
    private bool isFinal;

    [Sensitive]
    private bool hasValue;

    [Sensitive]
    private ITEM singleValue;

    /// <summary>
    /// Represents an output message with several outputs.
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="outputs">The outputs.</param>
    public OutputMessage(SOURCE source, IEnumerable<ITEM> outputs)
    {
        // Only the sequence form rejects null; a null single output is accepted.
        if (outputs == null)
        {
            throw new ArgumentNullException(nameof(outputs));
        }

        this.source = source;
        items = outputs;
        isFinal = true;
        hasValue = false;
        singleValue = default(ITEM);
    }

    /// <summary>
    /// Represents an output message with a single output.
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="output">The output.</param>
    public OutputMessage(SOURCE source, ITEM output)
    {
        this.source = source;
        singleValue = output;
        isFinal = true;
        hasValue = true;
        items = null;
    }

    /// <summary>
    /// Gets a value indicating whether the message holds a single output.
    /// </summary>
    public bool HasValue => hasValue;

    /// <summary>
    /// Gets the single output.
    /// </summary>
    public ITEM SingleValue => singleValue;

    /// <summary>
    /// Gets the outputs.
    /// </summary>
    public IEnumerable<ITEM> Items => items;

    /// <summary>
    /// Gets the source.
    /// </summary>
    public SOURCE Source => source;

    /// <summary>
    /// Gets a value indicating whether the message is final.
    /// </summary>
    public bool IsFinal => isFinal;
}
