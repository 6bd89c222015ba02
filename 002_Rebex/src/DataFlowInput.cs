/*
 * Pairs an input value with the flow context it travels with; the constructor rejects a null
 * context or a null input.
 */
using System;


internal struct DataFlowInput<T>
{
    
    private readonly IFlowContext context;
    
    private readonly T input;
    
    /// <summary>
    /// True only for values built through the constructor. A default(DataFlowInput&lt;T&gt;) has
    /// false here and a null Context.
    /// </summary>
    private readonly bool isValid;
    
    public DataFlowInput(IFlowContext dataFlowContext, T input)
    {
        if ((dataFlowContext == null))
        {
            throw new System.ArgumentNullException("dataFlowContext");
        }
        // For a value-type T this check never fails; it only rejects null references and null
        // nullable values.
        if ((input == null))
        {
            throw new System.ArgumentNullException("input");
        }
        this.context = dataFlowContext;
        this.input = input;
        this.isValid = true;
    }
    
    public bool IsValid
    {
        get
        {
            return this.isValid;
        }
    }
    
    public IFlowContext Context
    {
        get
        {
            return this.context;
        }
    }
    
    public T Input
    {
        get
        {
            return this.input;
        }
    }
}
