/*
 * Creates OutputMessage values through generic methods, so ITEM and SOURCE are inferred from the
 * arguments; CreateMany rejects a null sequence.
 */
using System.Collections.Generic;

internal static class OutputBuilder
{
    public static OutputMessage<SOURCE, ITEM> CreateMany<ITEM, SOURCE>(SOURCE source, IEnumerable<ITEM> outputs)
    {
        return new OutputMessage<SOURCE, ITEM>(source, outputs);
    }

    public static OutputMessage<SOURCE, ITEM> CreateSingle<ITEM, SOURCE>(SOURCE source, ITEM output)
    {
        return new OutputMessage<SOURCE, ITEM>(source, output);
    }
}
