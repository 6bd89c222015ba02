/*
 * Holds either a value or a TlsAlert error, with isError choosing which side is in use. Value and
 * Error throw InvalidOperationException when read in the wrong state, so callers branch with Match
 * or Switch instead. Implicit conversions turn a TlsAlert, a T or a why<TlsAlert, T> into a result
 * and a result back into a why. Equality checks the state first and then compares only the side in
 * use.
 */
using System;

internal struct TlsResult<T> : IEquatable<TlsResult<T>>
{
    [Persisted]
    private T value;
    [Persisted]
    private TlsAlert error;
    [Persisted]
    private bool isError;

    private const string ErrorFormat = "Error - {0}";
    private const string ValueFormat = "Value - {0}";
    private const string UninitializedMessage = "Detected use of the uninitialized instance of the Tls13result.";
    private const string NoValueMessage = "Tls13Result does not have value.";
    private const string NoErrorMessage = "Tls13Result does not have error.";

    /// <summary>
    /// this() zeroes every field first, so value stays default(T); a null error is rejected because
    /// an error result must carry an alert.
    /// </summary>
    public TlsResult(TlsAlert error)
        : this()
    {
        if (error == null) throw new System.ArgumentNullException("error");

        this.error = error;
        this.isError = true;
    }

    public TlsResult(T value)
    {
        // Clearing the whole struct leaves error null for value results.
        this = default(TlsResult<T>);
        this.value = value;
        this.isError = false;
    }

    public T Value
    {
        get
        {
            if (!this.HasValue) throw new System.InvalidOperationException(NoValueMessage);
            return this.value;
        }
    }

    public TlsAlert Error
    {
        get
        {
            if (!this.IsError) throw new InvalidOperationException(NoErrorMessage);
            return this.error;
        }
    }

    /// <summary>
    /// A default(TlsResult&lt;T&gt;) has isError false, so it counts as a value result holding
    /// default(T).
    /// </summary>
    public bool IsError => this.isError;

    public bool HasValue => !this.isError;

    public TResult Match<TResult>(Func<TlsAlert, TResult> errorFunc, Func<T, TResult> valueFunc)
    {
        if (errorFunc == null) throw new System.ArgumentNullException("errorFunc");
        if (valueFunc == null) throw new System.ArgumentNullException("valueFunc");
        // The value branch reads Value, which cannot throw here because IsError is already known
        // to be false.
        if (this.IsError) return errorFunc.Invoke(this.error);

        return valueFunc.Invoke(this.Value);
    }

    public void Switch(Action<TlsAlert> errorAction, Action<T> valueAction)
    {
        if (errorAction == null) throw new System.ArgumentNullException("errorAction");
        if (valueAction == null) throw new System.ArgumentNullException("valueAction");
        // Error passes its own check here, since IsError was just tested.
        if (this.IsError) { errorAction(this.Error); return; }

        valueAction(this.Value);
    }

    public static implicit operator TlsResult<T>(TlsAlert error)
        => new TlsResult<T>(error);

    public static implicit operator TlsResult<T>(T result)
        => new TlsResult<T>(result);

    public static implicit operator TlsResult<T>(why<TlsAlert, T> either)
    {
        if (either == null) throw new ArgumentNullException("either");

        // The value lambda relies on the implicit conversion from T to TlsResult<T> declared
        // above.
        return either.cvn<TlsResult<T>>(error => new TlsResult<T>(error), value => value);
    }

    /// <summary>
    /// The value branch relies on an implicit T-to-why conversion to produce the return type.
    /// </summary>
    public static implicit operator why<TlsAlert, T>(TlsResult<T> tls13Result)
        => tls13Result.Match<why<TlsAlert, T>>(error => new why<TlsAlert, T>(error), value => value);

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (obj.GetType() != this.GetType()) return false;
        return this.Equals((TlsResult<T>)obj);
    }

    public bool Equals(TlsResult<T> other)
    {
        // Results in different states are unequal; two error results compare their errors and
        // two value results compare their values.
        if (this.isError != other.isError) return false;
        // Both sides are in the same state here, so testing other alone decides which fields to
        // compare.
        if (!other.HasValue)
            return object.Equals(this.error, other.error);

        return System.Collections.Generic.EqualityComparer<T>.Default.Equals(this.value, other.value);
    }

    /// <summary>
    /// Both fields are hashed whatever the state; in a value result error is null and adds 0, so
    /// two value results with equal values hash alike.
    /// </summary>
    public override int GetHashCode()
        => System.Collections.Generic.EqualityComparer<T>.Default.GetHashCode(this.value) * 397
            ^ (this.error != null ? this.error.GetHashCode() : 0);

    /// <summary>
    /// object.Equals boxes both structs and reaches Equals(object), whose type check passes for any
    /// two TlsResult&lt;T&gt;.
    /// </summary>
    public static bool operator ==(TlsResult<T> left, TlsResult<T> right)
        => object.Equals(left, right);

    public static bool operator !=(TlsResult<T> left, TlsResult<T> right)
        => !object.Equals(left, right);

    /// <summary>
    /// An error prints as "Error - " followed by the alert's own ToString text; a value prints as
    /// "Value - " followed by the value.
    /// </summary>
    public override string ToString()
        => Match(error => StringFormatter.Format(ErrorFormat, error), value => StringFormatter.Format(ValueFormat, value));
}
