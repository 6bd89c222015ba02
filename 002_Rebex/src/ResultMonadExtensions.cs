/*
 * Lets TlsResult values be chained like LINQ queries. Each operator checks IsError first; on
 * failure it moves the same TlsAlert into a result of the new type without running any delegate,
 * so the first error reaches the end of a chain unchanged. The casts depend on TlsResult's
 * conversions from plain values and alerts. Delegates are null-checked before the error test, so a
 * null delegate throws even when the input already holds an error.
 */
using System;

internal static class ResultMonadExtensions
{
    /// <summary>
    /// Turns an alert into a failed result of any value type; a null alert throws before the
    /// conversion runs.
    /// </summary>
    public static TlsResult<TValue> AsResult<TValue>(this TlsAlert error)
    {
        if (error == null) throw new ArgumentNullException(nameof(error));

        return (TlsResult<TValue>)error;
    }

    /// <summary>
    /// Wraps a value as a successful result without a null check, so a null value goes into the
    /// conversion as it is.
    /// </summary>
    public static TlsResult<TValue> WrapResult<TValue>(this TValue value) => (TlsResult<TValue>)value;

    /// <summary>
    /// Maps a successful value with a plain function and wraps its return as success, so this step
    /// cannot turn success into failure.
    /// </summary>
    public static TlsResult<TResult> Select<TValue, TResult>(
        this TlsResult<TValue> @this,
        Func<TValue, TResult> selectResultFunc)
    {
        if (selectResultFunc == null) throw new ArgumentNullException(nameof(selectResultFunc));

        return !@this.IsError ? (TlsResult<TResult>)selectResultFunc(@this.Value) : new TlsResult<TResult>(@this.Error);
    }

    /// <summary>
    ///     Projects the current TlsResult&lt;TValue&gt; (including any error inside, if provided) into a new form
    /// </summary>
    public static TlsResult<TResult> SelectOrError<TValue, TResult>(
        this TlsResult<TValue> @this,
        Func<TlsAlert, TlsAlert> selectErrorFunc,
        Func<TValue, TResult> selectResultFunc)
    {
        if (selectErrorFunc == null) throw new ArgumentNullException(nameof(selectErrorFunc));
        if (selectResultFunc == null) throw new ArgumentNullException(nameof(selectResultFunc));

        // Unlike Select, the error branch also passes through a delegate, so an error can be
        // replaced or enriched; the returned alert is cast back to a failed result.
        return !@this.IsError ? (TlsResult<TResult>)selectResultFunc(@this.Value) : (TlsResult<TResult>)selectErrorFunc(@this.Error);
    }

    /// <summary>
    /// Chains a step that may fail by itself: on success the selector's result is returned as it
    /// is, including any error it holds.
    /// </summary>
    public static TlsResult<TResult> SelectMany<TValue, TResult>(
        this TlsResult<TValue> @this,
        Func<TValue, TlsResult<TResult>> selector)
    {
        if (selector == null) throw new ArgumentNullException(nameof(selector));

        return !@this.IsError ? selector(@this.Value) : new TlsResult<TResult>(@this.Error);
    }

    /// <summary>
    /// Behaves the same as SelectMany, under the name commonly used for chaining.
    /// </summary>
    public static TlsResult<TResult> Bind<TValue, TResult>(
        this TlsResult<TValue> @this,
        Func<TValue, TlsResult<TResult>> selector)
        => SelectMany(@this, selector);

    public static TlsResult<TRslt> SelectManyWithResult<TStor, TMit, TRslt>(
        this TlsResult<TStor> @this,
        Func<TStor, TlsResult<TMit>> selector,
        Func<TStor, TMit, TRslt> resultSelector)
    {
        if (selector == null) throw new ArgumentNullException(nameof(selector));
        if (resultSelector == null) throw new ArgumentNullException(nameof(resultSelector));

        if (@this.IsError) return new TlsResult<TRslt>(@this.Error);
        TlsResult<TMit> mit = selector(@this.Value);
        return !mit.IsError ? (TlsResult<TRslt>)resultSelector(@this.Value, mit.Value) : new TlsResult<TRslt>(mit.Error);
    }

    /// <summary>
    /// Passes the extra argument to selector after the value, unchanged; on error it is ignored.
    /// The numbered variants below follow the same pattern with more arguments.
    /// </summary>
    public static TlsResult<TResult> SelectWith<TValue, TArg, TResult>(
        this TlsResult<TValue> @this,
        Func<TValue, TArg, TlsResult<TResult>> selector,
        TArg arg)
    {
        if (selector == null) throw new ArgumentNullException(nameof(selector));

        return @this.IsError ? new TlsResult<TResult>(@this.Error) : selector(@this.Value, arg);
    }

    public static TlsResult<TResult> SelectWithTwo<TValue, TArg1, TArg2, TResult>(
        this TlsResult<TValue> @this,
        Func<TValue, TArg1, TArg2, TlsResult<TResult>> selector,
        TArg1 arg1,
        TArg2 arg2)
    {
        if (selector == null) throw new ArgumentNullException(nameof(selector));

        return @this.IsError ? new TlsResult<TResult>(@this.Error) : selector(@this.Value, arg1, arg2);
    }

    public static TlsResult<TResult> SelectWithThree<TValue, TArg1, TArg2, TArg3, TResult>(
        this TlsResult<TValue> @this,
        Func<TValue, TArg1, TArg2, TArg3, TlsResult<TResult>> selector,
        TArg1 arg1,
        TArg2 arg2,
        TArg3 arg3)
    {
        if (selector == null) throw new ArgumentNullException(nameof(selector));

        return @this.IsError ? new TlsResult<TResult>(@this.Error) : selector(@this.Value, arg1, arg2, arg3);
    }

    public static TlsResult<TResult> SelectWithFour<TValue, TArg1, TArg2, TArg3, TArg4, TResult>(
        this TlsResult<TValue> @this,
        Func<TValue, TArg1, TArg2, TArg3, TArg4, TlsResult<TResult>> selector,
        TArg1 arg1,
        TArg2 arg2,
        TArg3 arg3,
        TArg4 arg4)
    {
        if (selector == null) throw new ArgumentNullException(nameof(selector));

        return @this.IsError ? new TlsResult<TResult>(@this.Error) : selector(@this.Value, arg1, arg2, arg3, arg4);
    }

    public static TlsResult<TResult> SelectWithFive<TValue, TArg1, TArg2, TArg3, TArg4, TArg5, TResult>(
        this TlsResult<TValue> @this,
        Func<TValue, TArg1, TArg2, TArg3, TArg4, TArg5, TlsResult<TResult>> selector,
        TArg1 arg1,
        TArg2 arg2,
        TArg3 arg3,
        TArg4 arg4,
        TArg5 arg5)
    {
        if (selector == null) throw new ArgumentNullException(nameof(selector));

        return @this.IsError ? new TlsResult<TResult>(@this.Error) : selector(@this.Value, arg1, arg2, arg3, arg4, arg5);
    }
}
