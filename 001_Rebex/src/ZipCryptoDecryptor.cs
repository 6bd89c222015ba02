/// <summary>
/// Decrypts byte by byte: each input byte is XORed with the next keystream byte, and then the keys
/// advance on that ciphertext byte.
/// </summary>
internal class ZipCryptoDecryptor : ZipCryptoTransform
{
	public ZipCryptoDecryptor(byte[] password)
		: base(password)
	{
	}

	public override int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
	{
		for (int remaining = inputCount; remaining > 0; remaining--)
		{
			byte value = inputBuffer[inputOffset++];
			outputBuffer[outputOffset++] = (byte)(value ^ GetKeyStreamByte());
			UpdateKeys(value);
		}
		return inputCount;
	}
}
