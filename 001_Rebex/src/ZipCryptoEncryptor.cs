/// <summary>
/// Encrypts byte by byte and advances the keys on each ciphertext byte it produces, so the
/// decryptor, which does the same, stays in step.
/// </summary>
internal class ZipCryptoEncryptor : ZipCryptoTransform
{
	public ZipCryptoEncryptor(byte[] password)
		: base(password)
	{
	}

	public override int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
	{
		for (int remaining = inputCount; remaining > 0; remaining--)
		{
			byte value = (byte)(inputBuffer[inputOffset++] ^ GetKeyStreamByte());
			UpdateKeys(value);
			outputBuffer[outputOffset++] = value;
		}
		return inputCount;
	}
}
