using System;

/// <summary>
/// Wipes buffers that held secrets or plaintext once they are no longer needed.
/// </summary>
internal static class SecureMemory
{
	public static void Clear(Segment<byte> data)
	{
		if (data.Array == null)
		{
			return;
		}

		Array.Clear(data.Array, data.Offset, data.Count);
	}

	/// <summary>Gives up a buffer that held received plaintext: it is wiped.</summary>
	public static void Release(Segment<byte> data) => Clear(data);
}
