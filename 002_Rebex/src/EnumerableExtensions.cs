/*
 * Extension methods for sequences: a lazy element cast, Peek to run an action on each element as
 * it is pulled, Trace logging built on Peek, and an eager ForEach. Each public method checks its
 * arguments and then hands the work to a separate core method.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Rebex;

internal static class EnumerableExtensions
{
    public static IEnumerable<TResult> Cast<TResult>(this IEnumerable source)
    {
        if (source == null) { throw new ArgumentNullException(nameof(source)); }

        foreach (var item in source)
        {
            // Unboxing needs the exact boxed type, so a boxed int read as long throws
            // InvalidCastException, and it throws only when that element is reached.
            yield return (TResult)item;
        }
    }

    public static IEnumerable<TSource> Trace<TSource>(this IEnumerable<TSource> source, ILogWriter logWriter)
    { return TraceWithPrefix<TSource>(source, logWriter, string.Empty); }

    public static IEnumerable<TSource> TraceWithPrefix<TSource>(this IEnumerable<TSource> source, ILogWriter logWriter, string prefix)
    {
        if (source == null) { throw new ArgumentNullException(nameof(source)); }
        if (logWriter == null) { throw new ArgumentNullException(nameof(logWriter)); }
        if (prefix == null) { prefix = string.Empty; }

        // Items are logged only while the result is enumerated, once for each pass; with prefix
        // "a: ", item 5 logs "a: 5", and a null item logs the prefix alone.
        return source.Peek(x => logWriter.Write(LogLevel.Info, typeof(EnumerableExtensions), -1, "LINQEXTENSIONS", prefix + (x != null ? x.ToString() : null)));
    }

    public static void ForEach<TSource>(this IEnumerable<TSource> source, Action<TSource> action)
    {
        if (source == null) { throw new ArgumentNullException(nameof(source)); }
        if (action == null) { throw new ArgumentNullException(nameof(action)); }

        ForEachCore(source, action);
    }

    public static IEnumerable<TSource> Peek<TSource>(this IEnumerable<TSource> source, Action<TSource> action)
    {
        if (source == null) { throw new ArgumentNullException(nameof(source)); }
        if (action == null) { throw new ArgumentNullException(nameof(action)); }

        // The checks sit here and the yield loop sits in CoreDo, so null arguments throw when Peek
        // is called instead of at the first MoveNext.
        return CoreDo(source, action);
    }

    static IEnumerable<TSource> CoreDo<TSource>(IEnumerable<TSource> source, Action<TSource> action)
    {
        foreach (var item in source)
        {
            action(item);
            yield return item;
        }
    }

    static void ForEachCore<TSource>(IEnumerable<TSource> source, Action<TSource> action)
    {
        foreach (var item in source)
        {
            action(item);
        }
    }
}
