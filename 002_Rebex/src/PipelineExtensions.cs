/*
 * Extension that wraps a Unit-producing block in a CompletionGuardNode, together with finally and
 * exception callbacks and a completion flag.
 */
using System;
using System.Threading.Tasks;

internal static class PipelineExtensions {
    public static CompletionGuardNode<TIn> ToResilient<TIn>(this FlowBlock<TIn, Unit> step, Func<Task> finallyFunc,
        Func<Exception, Task> exceptionFunc, AtomicFlag completionFlag) =>
        new CompletionGuardNode<TIn>(step, finallyFunc, exceptionFunc, completionFlag);
}
