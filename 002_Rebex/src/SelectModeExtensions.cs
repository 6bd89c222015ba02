using System.Net.Sockets;

/// <summary>
/// Read mode extensions.
/// </summary>
internal static class SelectModeExtensions
{
	/// <summary>
	/// The mode value is ignored; every read mode maps to SelectRead.
	/// </summary>
	public static SelectMode ReadSelectMode(this PollMode mode)
	{
		return SelectMode.SelectRead;
	}
}
