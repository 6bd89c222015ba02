/// <summary>
/// Length in bytes of a record protection IV (12 for the AEAD ciphers of RFC 8446 section 5.3).
/// </summary>
internal sealed class IvLength : AesKeyLengthDescriptor
{
	public IvLength(int numberOfBytes)
		: base(numberOfBytes)
	{
	}

	public static explicit operator int(IvLength ivLength) => ivLength.NumberOfBytes;
}
