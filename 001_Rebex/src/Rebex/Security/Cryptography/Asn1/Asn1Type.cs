namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// The ASN.1 tag of a value (X.680): a universal tag is its number; a tag of another class is
	/// the class bits of the identifier octet (0x40, 0x80, 0xC0) shifted left by 16, plus the number.
	/// </summary>
	internal enum Asn1Type
	{
		Boolean = 1,
		Integer = 2,
		BitString = 3,
		OctetString = 4,
		Null = 5,
		ObjectIdentifier = 6,
		Utf8String = 12,
		Sequence = 16,
		Set = 17,
		PrintableString = 19,
		T61String = 20,
		IA5String = 22,
		UtcTime = 23,
		GeneralizedTime = 24,
		UniversalString = 28,
		BmpString = 30,
		Context0 = 0x800000,
	}
}
