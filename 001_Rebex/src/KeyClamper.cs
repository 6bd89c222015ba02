/// <summary>
/// Clamps the Poly1305 key part r (RFC 8439 section 2.5).
/// </summary>
internal static class KeyClamper
{
	/// <summary>
	/// Clears in the words the bits that are clear in the mask.
	/// </summary>
	public static void Clamp(uint[] words, uint[] mask)
	{
		for (int i = 0; i < words.Length; i++)
		{
			words[i] &= mask[i];
		}
	}
}
