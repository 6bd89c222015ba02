/*
 * Bundles a failed session's context with the exception and its type for failure handlers. Every
 * value is fixed by the internal constructor, since all setters are private.
 */
using System;

/// <summary>
/// Event arguments describing a failure within a session.
/// </summary>
internal class FailureEventArgs : EventArgs
{
	private SessionContext request;
	private int errorCode;
	private Type exceptionType;
	private Exception error;

	public SessionContext Request
	{
		get { return request; }
		private set { request = value; }
	}

	public int ErrorCode
	{
		get { return errorCode; }
		private set { errorCode = value; }
	}

	public Type ExceptionType
	{
		get { return exceptionType; }
		private set { exceptionType = value; }
	}

	public Exception Error
	{
		get { return error; }
		private set { error = value; }
	}

	/// <summary>
	/// The request must not be null, as its Timeout is read during construction.
	/// </summary>
	internal FailureEventArgs(SessionContext request, Type exceptionType, Exception error)
	{
		Request = request;
		ErrorCode = request.Timeout;
		ExceptionType = exceptionType;
		Error = error;
	}
}
