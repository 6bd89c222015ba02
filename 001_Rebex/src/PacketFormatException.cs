using System;

/// <summary>
/// A packet is shorter than its fields or holds an invalid value.
/// </summary>
internal class PacketFormatException : Exception
{
	public PacketFormatException(string message) : base(message)
	{
	}

	public PacketFormatException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
