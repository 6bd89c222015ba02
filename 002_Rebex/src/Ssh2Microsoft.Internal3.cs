using System;
using System.Runtime.Serialization;

/// <summary>
/// Base for protocol failures. Status and server codes live in Exception.Data, so they travel with
/// the exception without extra fields.
/// </summary>
public abstract class ProtocolException
	: Exception
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ProtocolException"/> class.
	/// </summary>
	/// <param name="message">The error message for the exception.</param>
	public ProtocolException(string message)
		: this(message, null)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ProtocolException"/> class.
	/// </summary>
	/// <param name="message">The error message for the exception.</param>
	/// <param name="innerException">The exception that has been caught a resulted in this exception.</param>
	public ProtocolException(string message, Exception innerException)
		: base(message, innerException)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ProtocolException"/> class.
	/// </summary>
	/// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
	/// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
	protected ProtocolException(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
	}

	/// <summary>
	/// Transport-layer status code for the failed operation.
	/// </summary>
	public SocketOption ErrorStatus
	{
		// With no status stored, or a value of another type under that key, ConnectionLost is
		// reported.
		get { return Data["Status"] is SocketOption ? (SocketOption)Data["Status"] : SocketOption.ConnectionLost; }
		protected set { Data["Status"] = value; }
	}

	/// <summary>
	/// Transport-layer protocol code returned by the server.
	/// </summary>
	public string ProtocolCode
	{
		// Null when the server gave no code.
		get { return Data["ProtocolCode"] as string; }
		protected set { Data["ProtocolCode"] = value; }
	}

	/// <summary>
	/// Transport-layer protocol human-readable message returned by the server.
	/// </summary>
	public string ProtocolMessage
	{
		get { return Data["ProtocolMessage"] as string; }
		protected set { Data["ProtocolMessage"] = value; }
	}
}
