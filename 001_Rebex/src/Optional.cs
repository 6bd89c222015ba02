using System;
using System.Collections.Generic;

/// <summary>
/// A value that may be absent. <see cref="None"/> (also a new instance) holds nothing; a value
/// converts to an instance that holds it.
/// </summary>
internal sealed class Optional<T> : IEquatable<Optional<T>>
{
    public static readonly Optional<T> None = new Optional<T>();

    private readonly bool hasValue;
    private readonly T value;

    public Optional()
    {
    }

    public Optional(T value)
    {
        this.value = value;
        hasValue = true;
    }

    public static Optional<T> Empty => None;

    public static Optional<T> Some(T value) => new Optional<T>(value);

    public bool HasValue => hasValue;

    public bool IsSome => hasValue;

    public bool IsNone => !hasValue;

    public bool IsEmpty => !hasValue;

    public bool HasNoValue => !hasValue;

    public T Value => GetValue();

    /// <summary>The value; asking an empty instance for it is an error.</summary>
    public T GetValue()
    {
        if (!hasValue)
            throw new InvalidOperationException("The optional value is empty.");
        return value;
    }

    public T ValueOr(T fallback) => hasValue ? value : fallback;

    public T GetValueOrDefault(T fallback) => ValueOr(fallback);

    public T Accept(T fallback) => ValueOr(fallback);

    public T ValueOr(Func<T> fallback) => hasValue ? value : fallback();

    /// <summary>The value, or an exception naming <paramref name="what"/> when there is none.</summary>
    public T ValueOrThrow(object what)
    {
        if (!hasValue)
            throw new InvalidOperationException(string.Format("No {0} is available.", what));
        return value;
    }

    public Optional<T> OrElse(Optional<T> other) => hasValue ? this : other;

    public TResult Match<TResult>(Func<T, TResult> some, Func<TResult> none) => hasValue ? some(value) : none();

    public void Match(Action<T> some, Action none)
    {
        if (hasValue)
            some(value);
        else
            none();
    }

    public void Do(Action<T> some, Action none) => Match(some, none);

    /// <summary>Runs <paramref name="some"/> when there is a value; <paramref name="none"/> (if given) otherwise.</summary>
    public void Switch(Action<T> some, Action none = null)
    {
        if (hasValue)
            some(value);
        else if (none != null)
            none();
    }

    public bool Equals(Optional<T> other)
    {
        if (ReferenceEquals(other, null))
            return !hasValue;
        if (hasValue != other.hasValue)
            return false;
        return !hasValue || EqualityComparer<T>.Default.Equals(value, other.value);
    }

    public override bool Equals(object obj) => Equals(obj as Optional<T>);

    public override int GetHashCode() => hasValue ? EqualityComparer<T>.Default.GetHashCode(value) : 0;

    public override string ToString() => hasValue ? Convert.ToString(value) : "None";

    public static implicit operator Optional<T>(T value) => new Optional<T>(value);
}
