using System;

/// <summary>
/// The result of a step of the TLS engine: a value, or the error (<see cref="ErrorFactory"/>) that
/// ended the step. A value or an error converts to a result that holds it.
/// </summary>
internal sealed class AsyncResult<T>
{
	private readonly T value;
	private readonly ErrorFactory error;

	public AsyncResult(T value)
	{
		this.value = value;
	}

	public AsyncResult(ErrorFactory error)
	{
		if (error == null) throw new ArgumentNullException(nameof(error));
		this.error = error;
	}

	public bool IsSuccess => error == null;

	public bool IsFailure => error != null;

	public bool IsError => IsFailure;

	public bool HasValue => IsSuccess;

	/// <summary>An error ends the flow of the item it stands for.</summary>
	public bool IsEnd => IsFailure;

	/// <summary>A value has reached the end of its step.</summary>
	public bool IsTerminal => IsSuccess;

	/// <summary>The value; asking a failed result for it is an error.</summary>
	public T Value
	{
		get
		{
			if (error != null)
				throw new InvalidOperationException("The result holds an error: " + error.Message);
			return value;
		}
	}

	public T Result => Value;

	/// <summary>The error; asking a successful result for it is an error.</summary>
	public ErrorFactory Error
	{
		get
		{
			if (error == null)
				throw new InvalidOperationException("The result holds a value.");
			return error;
		}
	}

	public TResult Match<TResult>(Func<ErrorFactory, TResult> onError, Func<T, TResult> onValue)
	{
		if (onError == null) throw new ArgumentNullException(nameof(onError));
		if (onValue == null) throw new ArgumentNullException(nameof(onValue));
		return error != null ? onError(error) : onValue(value);
	}

	public override string ToString() => error != null ? "Error: " + error : "Value: " + value;

	public static implicit operator AsyncResult<T>(T value) => new AsyncResult<T>(value);

	public static implicit operator AsyncResult<T>(ErrorFactory error) => new AsyncResult<T>(error);
}
