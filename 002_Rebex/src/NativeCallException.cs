using System.Runtime.InteropServices;

/// <summary>
/// Carries the native error code through ExternalException.ErrorCode.
/// </summary>
internal class NativeCallException : ExternalException
{
	/// <summary>
	/// Constructs <see cref="NativeCallException"/> class.
	/// </summary>
	/// <param name="message">Exception message.</param>
	/// <param name="code">Native exception code.</param>
	internal NativeCallException(string message, int code)
		: base(message, code)
	{
	}
}
