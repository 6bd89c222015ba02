/*
 * Holds what was produced from one source value, in one of two forms. The sequence form keeps an
 * IEnumerable of outputs with IsDone false and Item left at its default. The single form keeps one
 * item with IsDone true and Outputs null. A default(OutputBatch) matches neither form: Outputs is
 * null and IsSingle and IsDone are both false.
 */
using System;
using System.Collections.Generic;


internal struct OutputBatch<TSource, TOutput>
{
    
    [Persisted]
    private IEnumerable<TOutput> outputs;
    
    [Persisted]
    private TSource source;
    
    [Persisted]
    private bool isSingle;
    
    [Persisted]
    private bool isDone;
    
    [Persisted]
    private TOutput item;
    
    public OutputBatch(TSource source, IEnumerable<TOutput> outputs)
    {
        // Only a null sequence is rejected; an empty sequence is accepted and stored as given.
        if ((outputs == null))
        {
            throw new System.ArgumentNullException("outputs");
        }
        this.source = source;
        // False for the sequence form, so IsSingle tells the two forms apart; Outputs
        // being null also can.
        this.isSingle = false;
        this.outputs = outputs;
        this.isDone = false;
        this.item = default(TOutput);
    }
    
    /// <summary>
    /// No null check here, so a null item is allowed. The batch is marked done as soon as it is
    /// built.
    /// </summary>
    public OutputBatch(TSource source, TOutput item)
    {
        this.source = source;
        this.isSingle = true;
        this.item = item;
        this.isDone = true;
        this.outputs = null;
    }
    
    public bool IsDone
    {
        get
        {
            return this.isDone;
        }
    }
    
    public TOutput Item
    {
        get
        {
            return this.item;
        }
    }
    
    public IEnumerable<TOutput> Outputs
    {
        get
        {
            return this.outputs;
        }
    }
    
    public TSource Source
    {
        get
        {
            return this.source;
        }
    }
    
    public bool IsSingle
    {
        get
        {
            return this.isSingle;
        }
    }
}
