/*
 * Chooses the OutputBatch constructor by method name: CreateOutputs builds the sequence form and
 * CreateSingleOutput the single-item form. Both take their type arguments in the order TOutput,
 * then TSource.
 */
using System.Collections.Generic;


internal static class OutputFactory
{
    
    public static OutputBatch<TSource, TOutput> CreateOutputs<TOutput, TSource>(TSource source, IEnumerable<TOutput> outputs)
    {
        return new OutputBatch<TSource, TOutput>(source, outputs);
    }
    
    public static OutputBatch<TSource, TOutput> CreateSingleOutput<TOutput, TSource>(TSource source, TOutput item)
    {
        return new OutputBatch<TSource, TOutput>(source, item);
    }
}
