/*
 * Pairs an input with the call options it travels with, and rejects null for either. IsValid is
 * true only for instances built by this constructor, because a default value leaves it false.
 */
using System;

internal struct DataFlowInput<AG>
{
    private readonly CallOptions dataFlowContext;

    private readonly AG input;

    private readonly bool isValid;

    public DataFlowInput(CallOptions dataFlowContext, AG input)
    {
        if (dataFlowContext == null)
        {
            throw new ArgumentNullException(nameof(dataFlowContext));
        }

        if (input == null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        this.dataFlowContext = dataFlowContext;
        this.input = input;
        isValid = true;
    }

    public bool IsValid => isValid;

    public CallOptions Context => dataFlowContext;

    public AG Input => input;
}
