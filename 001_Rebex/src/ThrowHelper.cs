using System;
using System.Runtime.ExceptionServices;
using System.Threading;

/// <summary>
/// Throws the exceptions that the TLS and crypto classes raise for uninitialized (default) values,
/// disposed objects and impossible states, so the callers stay one line long.
/// </summary>
internal static partial class ThrowHelper
{
	public static void ThrowNotInitialized<T>()
		=> throw new InvalidOperationException(StringFormatter.Format("Detected use of the uninitialized instance of the {0}.", typeof(T).Name));

	public static void ThrowUninitialized<T>() => ThrowNotInitialized<T>();

	public static void ThrowInvalidOperationException<T>() => ThrowNotInitialized<T>();

	public static void ThrowValidationException<T>()
		=> throw new ArgumentException(StringFormatter.Format("The value of the {0} is not valid.", typeof(T).Name));

	public static void NeverExecutedAssertionFail<T>()
		=> throw new InvalidOperationException(StringFormatter.Format("Unexpected state of the {0}.", typeof(T).Name));

	public static void NotSupported<T>()
		=> throw new NotSupportedException(StringFormatter.Format("The operation is not supported by the {0}.", typeof(T).Name));

	public static void ThrowObjectDisposed(Type type) => throw new ObjectDisposedException(type.Name);

	public static void ThrowObjectDisposedException(Type type) => ThrowObjectDisposed(type);

	public static void ObjectDisposed(Type type) => ThrowObjectDisposed(type);

	public static void ThrowDisposed(Type type) => ThrowObjectDisposed(type);

	/// <summary>Rethrows, with its original stack, an exception that no handler may swallow.</summary>
	public static void RethrowIfCritical(Exception exception)
	{
		if (exception is OutOfMemoryException || exception is StackOverflowException
			|| exception is ThreadAbortException || exception is AccessViolationException)
			ExceptionDispatchInfo.Capture(exception).Throw();
	}

	public static void Trace(string message, Exception exception)
		=> System.Diagnostics.Trace.TraceError("{0}: {1}", message, exception);
}
