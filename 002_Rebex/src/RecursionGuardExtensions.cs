using System;

/// <summary>
/// Wraps node operations so that a repeated operation on the same node path is caught by a breaker
/// instead of recursing.
/// </summary>
static class RecursionGuardExtensions
{
    /// <summary>
    ///     Wraps a (virtual) file system operation in a recursion detection
    ///     mechanism.
    /// </summary>
    /// <remarks>
    ///     An operation is identified by the path of the inspected node
    ///     and the <paramref name="key"/> parameter.
    /// </remarks>
    /// <typeparam name="T">
    ///     The result type of the <paramref name="operation"/> function.
    /// </typeparam>
    /// <param name="operation">
    ///     <para>
    ///         The operation to perform if no recursion is encountered.
    ///     </para>
    ///     <para>
    ///         The parameter of the function denotes an inspected (virtual)
    ///         file system node.
    ///     </para>
    /// </param>
    /// <param name="key">
    ///     A string identification of an operation.
    /// </param>
    /// <param name="buildResult">
    ///     Builds result of the operation in a case of a recursion situation.
    /// </param>
    /// <param name="logger">
    ///     Optional breaker registry. If not assigned, the default one is used.
    /// </param>
    /// <returns>
    ///     The resulting operation wrapped in this recursion detection
    ///     mechanism.
    /// </returns>
    internal static Func<INode,T> Guard<T>(
        this Func<INode,T> operation,
        string key,
        Func<T> buildResult,
        BreakerRegistry logger)
    {
        // Captured once, so every call of the returned function shares one registry; a null
        // registry means the shared default.
        var content = new
        {
            key = key,
            buildResult = buildResult,
            logger = logger ?? DefaultRecursionPolicy,
            operation = operation
        };

        return inspectedNode =>
        {
            // The key joins the node path with the operation key, so one operation on different
            // nodes does not collide.
            string keyString = StringFormatter.Format(
                RecursionKeyFormat,
                new object[] { inspectedNode.FullPath, content.key });

            // The breaker is looked up per call, with buildResult supplying the value returned
            // when recursion is detected.
            var result = content.logger.GetOrCreateBreaker<T>(keyString, content.buildResult);

            return RecursionBreakerExtensions.ToBreakerFunc<T>(
                    () => content.operation(inspectedNode),
                    content.logger, keyString)(result);
        };
    }

    /// <inheritdoc cref="Guard{T}(Func{INode,T},string,Func{T},BreakerRegistry)"/>
    internal static Func<INode,T> GuardByKey<T>(
        this Func<INode,T> operation,
        string key)
        => Guard<T>(operation, key, null, null);

    /// <inheritdoc cref="Guard{T}(Func{INode,T},string,Func{T},BreakerRegistry)"/>
    internal static Func<INode,T> GuardWithFallback<T>(
        this Func<INode,T> operation,
        string key,
        Func<T> buildResult)
        => Guard<T>(operation, key, buildResult, null);

    private const string RecursionKeyFormat = "RecursionKey:{0} - {1}";

    /// <summary>
    /// Shared by every guard created without an explicit registry.
    /// </summary>
    internal readonly static BreakerRegistry DefaultRecursionPolicy = new BreakerRegistry(new RecursionBreakerFactory());
}
