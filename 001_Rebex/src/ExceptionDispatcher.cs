using System;
using System.Runtime.ExceptionServices;

/// <summary>
/// Rethrows an exception caught elsewhere (for example the inner exception of an
/// AggregateException) with its original stack trace kept.
/// </summary>
internal static class ExceptionDispatcher
{
	public static void Throw(Exception exception)
	{
		if (exception == null) throw new ArgumentNullException(nameof(exception));
		ExceptionDispatchInfo.Capture(exception).Throw();
	}
}
