using System;

internal static class KeySizeValidator
{
	/// <summary>
	/// Checks an AES-GCM authentication tag size given in bits: 96 to 128 in steps of 8, the sizes
	/// the platform's AesGcm takes.
	/// </summary>
	public static void Check(int size, string paramName)
	{
		if (size < 96 || size > 128 || size % 8 != 0)
		{
			throw ArgumentChecks.ArgumentOutOfRange(paramName, size, "Unsupported authentication tag size.");
		}
	}

	/// <summary>
	/// Tells whether count bytes at offset and count bytes at otherOffset of one buffer overlap
	/// without coinciding, so that working in place would overwrite input not yet read.
	/// </summary>
	public static bool OverlapsPartially(int offset, int count, int otherOffset)
	{
		return otherOffset != offset && otherOffset < offset + count && offset < otherOffset + count;
	}
}
