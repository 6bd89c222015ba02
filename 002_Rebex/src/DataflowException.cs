/*
 * Defines the exception type for dataflow failures, with the standard message, inner-exception and
 * serialization constructors that pass straight to Exception.
 */
using System;

/// <summary>
/// Exception thrown by the dataflow.
/// </summary>
internal class DataflowException : Exception
{
	public DataflowException() { }
	public DataflowException(string message) : base(message) { }
	public DataflowException(string message, Exception innerException) : base(message, innerException) { }
	protected DataflowException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
}
