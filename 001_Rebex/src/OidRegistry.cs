using System.Formats.Asn1;

/// <summary>
/// Reads the values of distinguished name attributes.
/// </summary>
internal static class OidRegistry
{
	/// <summary>
	/// Decodes a DER-encoded directory string (X.520 DirectoryString, IA5String or another
	/// character string); the result holds null when the value is no character string.
	/// </summary>
	public static DirectoryString ExtractString(byte[] encoded)
	{
		try
		{
			Asn1Tag tag = Asn1Tag.Decode(encoded, out _);
			if (tag.TagClass == TagClass.Universal && !tag.IsConstructed)
			{
				switch ((UniversalTagNumber)tag.TagValue)
				{
					case UniversalTagNumber.UTF8String:
					case UniversalTagNumber.PrintableString:
					case UniversalTagNumber.T61String:
					case UniversalTagNumber.IA5String:
					case UniversalTagNumber.VisibleString:
					case UniversalTagNumber.NumericString:
					case UniversalTagNumber.BMPString:
						return new DirectoryString(AsnDecoder.ReadCharacterString(encoded, AsnEncodingRules.BER, (UniversalTagNumber)tag.TagValue, out _));
				}
			}
		}
		catch (AsnContentException)
		{
		}
		return new DirectoryString(null);
	}

	/// <summary>
	/// The text of a directory string, or null.
	/// </summary>
	internal sealed class DirectoryString
	{
		public DirectoryString(string value)
		{
			Value = value;
		}

		public string Value { get; }

		public override string ToString() => Value;
	}
}
