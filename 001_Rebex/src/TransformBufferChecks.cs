/// <summary>
/// Checks a CNG cipher transform makes on its buffers before a native call.
/// </summary>
internal static class TransformBufferChecks
{
	/// <summary>
	/// True when both the input and the output are empty, so there is nothing to transform.
	/// </summary>
	public static bool NothingToTransform(byte[] input, byte[] output)
	{
		return input.Length == 0 && output.Length == 0;
	}
}
